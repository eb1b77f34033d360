/*
 * Exercises GmailDatabase, the per-account SQLite store, through its public calls. It covers
 * caching one instance per account, replacing folder rows with the server's folder list, storing
 * each message once per server id, and refusing or upgrading files by their stored version. Each
 * account file sits in the app data folder, named by the bare address, beside the main database's
 * file. VersionedFile writes a raw SQLite file with a Version table, so loading can be fed a file
 * of any chosen version. One test reaches a non-public constructor by reflection to load a path
 * without creating it.
 */
using Jaldevo.GmailReceiver.App;
using Jaldevo.GmailReceiver.Database;
using Jaldevo.GmailReceiver.Record;
using Jaldevo.GmailReceiver.Types;
using SQLite;
using Xunit;

namespace Jaldevo.GmailReceiver.Tests;

public class GmailDatabaseTests
{
    // A database file in the data folder whose stored version is the given one.
    private static string VersionedFile(string email, int version, params string[] statements)
    {
        // The path is the one CreateDatabase gives the same address, so GetDatabase later opens
        // this file as that account's database.
        var path = Path.Combine(FileUtils.GetJaldevoAppDataDirectory(), email);
        // The using declaration closes the connection when the method returns, releasing the file
        // before the database under test opens it.
        using var con = new SQLiteConnection(path);
        // Only the Version table is made here; any other tables come from the extra statements, so
        // the loaded file has the chosen version and only the schema the caller writes.
        con.Execute("CREATE TABLE Version (version INTEGER PRIMARY KEY)");
        con.Execute("INSERT INTO Version (version) VALUES (?)", version);
        foreach (var statement in statements)
            con.Execute(statement);
        return path;
    }

    /// <summary>
    /// Every test folder is a user folder with an empty page token; only the server id and name
    /// vary.
    /// </summary>
    private static GmailFolderRecord Folder(string id, string name) => new() { ServerSid = id, Name = name, Type = "user", PageToken = "" };

    [Fact]
    public void CreatedDatabaseIsLoadedAndFetchedUnderItsAccount()
    {
        var created = GmailDatabase.CreateDatabase("fetch@example.com", "u1");
        Assert.True(created.Loaded);
        Assert.Equal(Path.Combine(FileUtils.GetJaldevoAppDataDirectory(), "fetch@example.com"), created.DataFilePath);

        var fetched = GmailDatabase.GetDatabase(new MailAccount { Email = "fetch@example.com", JaldevoId = "u1", DataFilePath = created.DataFilePath });
        // GetDatabase hands back the instance CreateDatabase cached for this account instead of
        // opening the file again, and a second CreateDatabase for the same account throws.
        Assert.Same(created, fetched);
        Assert.Throws<ReceiverException>(() => GmailDatabase.CreateDatabase("fetch@example.com", "u1"));

        // After RemoveDatabase, GetDatabase builds and loads a new instance rather than returning
        // the cached one.
        GmailDatabase.RemoveDatabase("fetch@example.com", "u1");
        var reopened = GmailDatabase.GetDatabase(new MailAccount { Email = "fetch@example.com", JaldevoId = "u1", DataFilePath = created.DataFilePath });
        Assert.NotSame(created, reopened);
        Assert.True(reopened.Loaded);
    }

    [Fact]
    public void FoldersAreInsertedSyncedAndUpdated()
    {
        var db = GmailDatabase.CreateDatabase("folders@example.com", "u1");
        db.InsertFolders(new List<GmailFolderRecord> { Folder("INBOX", "INBOX"), Folder("L1", "work"), Folder("L2", "gone") });

        // "work" renamed in case only, "gone" vanished, "new" added.
        db.SyncFolders(new List<GmailFolderRecord> { Folder("INBOX", "INBOX"), Folder("L1", "Work"), Folder("L3", "new") });

        // ToDictionary would throw if sync had left two rows with one server id. This shows
        // folders are matched by server id, so the case-only rename updates L1's Name instead of
        // adding a row.
        var folders = db.GetFolderRecords().ToDictionary(f => f.ServerSid);
        Assert.Equal(new[] { "INBOX", "L1", "L3" }, folders.Keys.Order());
        Assert.Equal("Work", folders["L1"].Name);

        var inbox = folders["INBOX"];
        inbox.Receivable = true;
        // UpdateFolders rewrites existing rows; the count staying at three shows it adds none.
        db.UpdateFolders(new List<GmailFolderRecord> { inbox });
        Assert.True(db.GetFolderRecords().Single(f => f.ServerSid == "INBOX").Receivable);
        Assert.Equal(3, db.GetFolderRecords().Count);
    }

    [Fact]
    public void MessagesAreStoredOncePerServerId()
    {
        var db = GmailDatabase.CreateDatabase("messages@example.com", "u1");
        var record = new GmailMessageRecord { ServerSid = "m1", Subject = "s", PlainText = "p", Raw = new byte[] { 1, 2 } };

        // Both inserts share one connection and transaction, so the duplicate is detected against
        // the uncommitted first row.
        db.RunInTransaction(con =>
        {
            // The return value is the number of rows inserted: 1 for the first m1 and 0 for the
            // second, so the stored subject stays "s".
            Assert.Equal(1, con.InsertOrIgnoreDuplication(record));
            Assert.Equal(0, con.InsertOrIgnoreDuplication(new GmailMessageRecord { ServerSid = "m1", Subject = "again", PlainText = "" }));
        });

        var stored = Assert.Single(db.GetAllMessages());
        Assert.Equal("s", stored.Subject);
        Assert.Equal(new byte[] { 1, 2 }, stored.Raw);
    }

    [Fact]
    public void MainAndAccountDatabasesInOneFolderKeepSeparateFiles()
    {
        var main = MainDatabase.GetInstance();
        if (!main.Loaded) main.Load();
        var account = GmailDatabase.CreateDatabase("separate@example.com", "u1");

        Assert.Equal(Path.GetDirectoryName(main.DataFilePath), Path.GetDirectoryName(account.DataFilePath));
        // sqlite_master in each file is searched for the account table, which only the main file
        // has, so the two databases keep separate files in one folder. The row type only serves to
        // count matches.
        Assert.Empty(account.QueryAsReadOnly<GmailFolderRecord>("SELECT * FROM sqlite_master WHERE name = ?", "GmailAccountInfoRecord"));
        Assert.NotEmpty(main.QueryAsReadOnly<GmailFolderRecord>("SELECT * FROM sqlite_master WHERE name = ?", "GmailAccountInfoRecord"));
    }

    [Fact]
    public void LoadRefusesANewerFileAndAMissingFileWhenNotCreating()
    {
        // The stored version 99 is above what GmailDatabase accepts, so GetDatabase throws and
        // reports the version it read.
        var path = VersionedFile("newer@example.com", 99);
        var newer = Assert.Throws<UpperVersionDatabaseException>(() => GmailDatabase.GetDatabase(new MailAccount { Email = "newer@example.com", JaldevoId = "u1", DataFilePath = path }));
        Assert.Equal(99, newer.DatabaseVersion);

        var missing = Path.Combine(FileUtils.GetJaldevoAppDataDirectory(), "missing@example.com");
        // The first non-public instance constructor takes the path; it lets Load be called with
        // false, which GetDatabase would not do.
        var database = typeof(GmailDatabase).GetConstructors(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)[0].Invoke(new object[] { missing });
        Assert.Throws<DatabaseFileNotExistsException>(() => ((BaseDatabase)database).Load(false));
        // The failed load must not create the file as a side effect.
        Assert.False(File.Exists(missing));
    }

    [Fact]
    public void AnOlderFileGetsItsMessageTableRecreated()
    {
        // A version 6 file with a two-column message table; opening it must rebuild
        // GmailMessageRecord with the current columns, which the HTML insert below needs.
        var path = VersionedFile("older@example.com", 6, "CREATE TABLE GmailMessageRecord (RecordId INTEGER PRIMARY KEY, ServerSid TEXT)");

        var db = GmailDatabase.GetDatabase(new MailAccount { Email = "older@example.com", JaldevoId = "u1", DataFilePath = path });

        db.RunInTransaction(con => con.Insert(new GmailMessageRecord { ServerSid = "m1", Subject = "s", PlainText = "p", HTML = "<p>p</p>" }));
        Assert.Equal("<p>p</p>", Assert.Single(db.GetAllMessages()).HTML);
        // After the rebuild the file carries the current version, so IsLowerVersion is false.
        Assert.False(db.IsLowerVersion());
    }
}
