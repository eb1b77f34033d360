/*
 * Runs QueryBuilder and the SQLiteConnection helpers against an in-memory database that xUnit
 * rebuilds for each test through the constructor and Dispose. The four Item rows are chosen so
 * LIKE patterns can be told apart: "100%" against "100 percent", and "file_1" against "fileX1".
 * AutoItem adds an autoincrement key and a unique name for duplicate handling, and Unmapped gets
 * no table.
 */
using Jaldevo.GmailReceiver.Database;
using SQLite;
using Xunit;

namespace Jaldevo.GmailReceiver.Tests;

public class QueryBuilderTests : IDisposable
{
    public class Item
    {
        [PrimaryKey]
        public int Id { get; set; }

        public string? Name { get; set; }

        public int Score { get; set; }
    }

    public class AutoItem
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        [Unique]
        public string? Name { get; set; }
    }

    public class Unmapped
    {
        public int Id { get; set; }
    }

    /// <summary>
    /// ":memory:" gives this connection its own empty database, which is gone after Dispose.
    /// </summary>
    private readonly SQLiteConnection con = new(":memory:");

    public QueryBuilderTests()
    {
        con.CreateTable<Item>();
        con.CreateTable<AutoItem>();
        con.InsertAll(new[]
        {
            new Item { Id = 1, Name = "100%", Score = 5 },
            new Item { Id = 2, Name = "100 percent", Score = 7 },
            new Item { Id = 3, Name = "file_1", Score = 3 },
            new Item { Id = 4, Name = "fileX1", Score = 9 },
        });
    }

    public void Dispose() => con.Dispose();

    /// <summary>
    /// Runs a builder and returns the matching Ids in result order.
    /// </summary>
    private List<int> Ids(QueryBuilder query) => con.Query<Item>(query).Select(i => i.Id).ToList();

    [Fact]
    public void SelectWithWhereOrderAndLimit()
    {
        var query = new QueryBuilder();
        query.SetFrom(nameof(Item));
        // The Add methods return whether they added a condition; a whitespace-only value is
        // skipped and gives false.
        Assert.True(query.AddMinCondition("Score", 5));
        Assert.False(query.AddEqualCondition("Name", "  "));
        query.SetOrder("Score", "desc");
        // Scores of at least 5 are Ids 1, 2 and 4 (5, 7, 9). Descending gives 4, 2, 1, and page 1
        // of size 2 keeps 4 and 2.
        query.SetLimitAsPage(1, 2);

        Assert.Equal(new[] { 4, 2 }, Ids(query));

        var count = new QueryBuilder();
        count.SetSelectField("count(*)");
        count.SetFrom(nameof(Item));
        count.AddMinCondition("Score", 5);
        // The same filter under count(*) counts those three rows.
        Assert.Equal(3, con.ExecuteScalar<int>(count));
    }

    [Fact]
    public void InConditionBindsEveryValue()
    {
        var query = new QueryBuilder();
        query.SetFrom(nameof(Item));
        query.AddInCondition("Id", new List<int> { 1, 3, 4 });
        query.SetOrder("Id", "asc");

        Assert.Equal(new[] { 1, 3, 4 }, Ids(query));
    }

    [Fact]
    public void LikeEscapesPercentAndUnderscoreAndSkipsABlankValue()
    {
        var percent = new QueryBuilder();
        percent.SetFrom(nameof(Item));
        // The "%" in the value is escaped and matches literally, so "100%" matches and "100
        // percent" does not.
        percent.AddLikeCondition("Name", "100%", "", "");
        Assert.Equal(new[] { 1 }, Ids(percent));

        var underscore = new QueryBuilder();
        underscore.SetFrom(nameof(Item));
        // With "%" appended after the value, the escaped "_" matches only a real underscore:
        // "file_1" matches, "fileX1" does not.
        underscore.AddLikeCondition("Name", "file_", "", "%");
        Assert.Equal(new[] { 3 }, Ids(underscore));

        var blank = new QueryBuilder();
        blank.SetFrom(nameof(Item));
        // A null value adds no condition, so all four rows come back.
        Assert.False(blank.AddNotLikeCondition("Name", null));
        Assert.Equal(4, Ids(blank).Count);
    }

    [Fact]
    public void UpdateAndDeleteBuildersChangeOnlyMatchingRows()
    {
        var update = new UpdateQueryBuilder(nameof(Item), "Score", 0);
        update.AddEqualCondition("Id", 2);
        // The result is the affected row count. Setting Id 2's score to 0 changes one row, and
        // Score at most 3 then catches Id 3 (3) and Id 2 (0), deleting two.
        Assert.Equal(1, con.ExecuteQueryBuilder(update));

        var delete = new DeleteQueryBuilder(nameof(Item));
        delete.AddMaxCondition("Score", 3);
        Assert.Equal(2, con.ExecuteQueryBuilder(delete));

        Assert.Equal(new[] { 1, 4 }, con.Table<Item>().OrderBy(i => i.Id).Select(i => i.Id));
    }

    [Fact]
    public void InsertOrUpdateAndInsertOrIgnoreDuplication()
    {
        // For an existing key the row is replaced, and for a new key it is inserted; either way
        // one row is affected.
        Assert.Equal(1, con.InsertOrUpdate(new Item { Id = 1, Name = "replaced" }));
        Assert.Equal(1, con.InsertOrUpdate(new Item { Id = 5, Name = "new" }));
        Assert.Equal("replaced", con.Find<Item>(1).Name);
        Assert.Equal(5, con.Table<Item>().Count());

        Assert.Equal(1, con.InsertOrIgnoreDuplication(new AutoItem { Name = "a" }));
        // A second "a" conflicts with the unique Name and is ignored, returning 0 instead of
        // throwing.
        Assert.Equal(0, con.InsertOrIgnoreDuplication(new AutoItem { Name = "a" }));
        Assert.Equal(0, con.InsertOrIgnoreDuplication(new Item { Id = 1 }, typeof(Item)));
        // Not every failure is ignored: a type with no table and a trigger raising ABORT still
        // throw SQLiteException.
        Assert.Throws<SQLiteException>(() => con.InsertOrIgnoreDuplication(new Unmapped()));
        con.Execute("CREATE TRIGGER NoEmptyName BEFORE INSERT ON AutoItem WHEN NEW.Name = '' BEGIN SELECT RAISE(ABORT, 'empty name'); END");
        Assert.Throws<SQLiteException>(() => con.InsertOrIgnoreDuplication(new AutoItem { Name = "" }));
    }

    [Fact]
    public void InConditionHelpersWorkAcrossBatches()
    {
        // Ids 10 to 1209 do not overlap the four fixture rows, so the counts below separate bulk
        // rows from the originals.
        con.InsertAll(Enumerable.Range(10, 1200).Select(i => new Item { Id = i, Name = "bulk", Score = 1 }));
        var ids = Enumerable.Range(10, 1200).ToList();

        con.UpdateByInCondition(nameof(Item), "Score", 2, "Id", ids);
        Assert.Equal(1200, con.Table<Item>().Count(i => i.Score == 2));

        // The SET expression adds 1 once to each matched row, taking every bulk score from 2 to 3.
        con.UpdateByInCondition(nameof(Item), "Score = Score + 1", "Id", ids, q => q.AddEqualCondition("Name", "bulk"));
        Assert.Equal(1200, con.Table<Item>().Count(i => i.Name == "bulk" && i.Score == 3));

        // Id 1 is in the list but its name is not "bulk", so the extra condition spares it and
        // only the four fixture rows remain.
        con.DeleteByInCondition(nameof(Item), "Id", ids.Append(1).ToList(), q => q.AddEqualCondition("Name", "bulk"));
        Assert.Equal(4, con.Table<Item>().Count());
    }
}
