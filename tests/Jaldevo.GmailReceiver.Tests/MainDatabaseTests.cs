/*
 * Checks the process-wide MainDatabase, which holds account records, account status and completed
 * tasks. Loaded fetches the singleton and loads it only once, so all tests share one file and keep
 * apart by using distinct addresses and task ids. Writes go through a queue, and each test reads
 * right after writing, expecting earlier queued writes to be visible by then.
 */
using Google.Apis.Auth.OAuth2.Responses;
using Jaldevo.GmailReceiver.Database;
using Jaldevo.GmailReceiver.Record;
using Jaldevo.GmailReceiver.Types;
using Xunit;

namespace Jaldevo.GmailReceiver.Tests;

public class MainDatabaseTests
{
    private static MainDatabase Loaded()
    {
        var db = MainDatabase.GetInstance();
        if (!db.Loaded) db.Load();
        return db;
    }

    /// <summary>
    /// ToRecord copies DataFilePath into DbFilePath; the path is only compared, never opened.
    /// </summary>
    private static GmailAccountInfoRecord NewRecord(string email, string jaldevoId) =>
        new MailAccount { Email = email, JaldevoId = jaldevoId, DataFilePath = "/tmp/" + email }.ToRecord();

    [Fact]
    public void AccountRecordsAreInsertedReadUpdatedAndDeletedThroughTheWriteQueue()
    {
        var db = Loaded();
        db.InsertAccountRecord(NewRecord("life@example.com", "u1"));

        var stored = db.GetAccountRecord("life@example.com", "u1");
        Assert.Equal("/tmp/life@example.com", stored.DbFilePath);
        Assert.Equal("life@example.com", stored.ToMailAccount()!.Email);

        var changed = NewRecord("life@example.com", "u1");
        // Copying RecordId makes the update target the stored row instead of a new one.
        changed.RecordId = stored.RecordId;
        changed.DbFilePath = "/tmp/moved";
        db.UpdateAccountRecord(changed);
        db.UpdateAccountStatus("life@example.com", "u1", AccountStatus.Receiving);
        Assert.Equal("/tmp/moved", db.GetAccountRecord("life@example.com", "u1").DbFilePath);
        Assert.Equal(AccountStatus.Receiving, db.GetAccountStatus("life@example.com", "u1"));
        Assert.Contains(db.GetAllAccounts(), a => a.Email == "life@example.com");

        // InitAllAccountStatus puts every account back to Idle.
        db.InitAllAccountStatus();
        Assert.Equal(AccountStatus.Idle, db.GetAccountStatus("life@example.com", "u1"));

        db.DeleteAccount("life@example.com", "u1");
        Assert.Null(db.GetAccountRecord("life@example.com", "u1"));
        // Status for an unknown account reads as Error instead of throwing.
        Assert.Equal(AccountStatus.Error, db.GetAccountStatus("life@example.com", "u1"));
    }

    [Fact]
    public void ASecondStartBacksTheFileUpIntoTheBackupFolder()
    {
        var db = Loaded();
        // A second instance made through the non-public constructor acts as a second start on the
        // same file. Loading it writes "Main.v2.bak" into a Backup folder beside that file.
        var secondStart = (MainDatabase)typeof(MainDatabase).GetConstructors(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)[0].Invoke(null);

        secondStart.Load();

        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(db.DataFilePath)!, "Backup", "Main.v2.bak")));
    }

    [Fact]
    public void FillJaldevoIdSetsTheIdOfEveryListedAddressOnly()
    {
        var db = Loaded();
        db.InsertAccountRecord(NewRecord("fill1@example.com", ""));
        db.InsertAccountRecord(NewRecord("fill2@example.com", ""));
        db.InsertAccountRecord(NewRecord("fill3@example.com", ""));

        // Only the two listed addresses take the new id; the unlisted one keeps its empty id and
        // stays findable under "".
        db.FillJaldevoId(new[] { "fill1@example.com", "fill2@example.com" }, "filled");

        Assert.NotNull(db.GetAccountRecord("fill1@example.com", "filled"));
        Assert.NotNull(db.GetAccountRecord("fill2@example.com", "filled"));
        Assert.Equal("filled", db.GetAccountRecord("fill1@example.com", "filled").ToMailAccount()!.JaldevoId);
        Assert.NotNull(db.GetAccountRecord("fill3@example.com", ""));
    }

    [Fact]
    public void CompletedTasksAreKeptForADayThenPurged()
    {
        var db = Loaded();
        db.InsertCompletedTask("task-new", "a@example.com", "done", "");
        // ExecuteAsync inserts directly so Created can be set two days back, which
        // InsertCompletedTask's parameters do not allow.
        db.ExecuteAsync(con => con.Insert(new CompletedTaskRecord { TaskId = "task-old", Email = "a@example.com", Result = "error", Message = "x", Created = DateTime.UtcNow.AddDays(-2) }));

        // The purge removes the two-day-old task and keeps the one just made.
        db.DeleteOverDateTask();

        var ids = db.QueryAsReadOnly<CompletedTaskRecord>("SELECT * FROM CompletedTaskRecord").Select(t => t.TaskId).ToList();
        Assert.Contains("task-new", ids);
        Assert.DoesNotContain("task-old", ids);
    }

    [Fact]
    public async Task ATokenNeedsAKey()
    {
        var db = Loaded();
        // An empty key is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => db.GetAsync<TokenResponse>(""));
    }

    [Fact]
    public void AFailedQueuedWriteDoesNotStopTheWritesAfterIt()
    {
        var db = Loaded();
        db.InsertCompletedTask("task-twice", "a@example.com", "done", "");
        // The repeated task id makes this queued insert fail; the write queued after it must still
        // run, and only one "task-twice" row remains.
        db.InsertCompletedTask("task-twice", "a@example.com", "done", "");
        db.InsertCompletedTask("task-after", "a@example.com", "done", "");

        var ids = db.QueryAsReadOnly<CompletedTaskRecord>("SELECT * FROM CompletedTaskRecord").Select(t => t.TaskId).ToList();
        Assert.Single(ids, "task-twice");
        Assert.Contains("task-after", ids);
    }
}
