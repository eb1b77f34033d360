/*
 * Keeps one GmailDatabase per account in a static dictionary. Each entry is keyed by the account
 * key that AccountUtils builds from the email and jaldevoId, and every static method locks that
 * dictionary. CreateDatabase opens a new file under the app data directory and throws if the
 * account already has an instance. GetDatabase opens the account's stored DataFilePath on first
 * use and returns the cached instance after that. RemoveDatabase unloads the instance and drops it
 * from the cache. Each instance creates the folder, message and property tables, upgrades older
 * files to version 7, and offers reads, inserts and a folder sync that reconciles stored folders
 * with a downloaded list.
 */
using Jaldevo.GmailReceiver.App;
using Jaldevo.GmailReceiver.Record;
using Jaldevo.GmailReceiver.Types;
using Jaldevo.GmailReceiver.Utils;
using SQLite;

namespace Jaldevo.GmailReceiver.Database;

public class GmailDatabase : BaseDatabase
{
    /// <summary>
    /// Shared by all callers in the process and guarded by locking this dictionary itself.
    /// </summary>
    private static readonly Dictionary<string, GmailDatabase> _databases = new();

    public static GmailDatabase CreateDatabase(string email, string jaldevoId)
    {
        var accountKey = AccountUtils.GetAccountKey(email, jaldevoId);

        // The cache is keyed by the account key, not by the built path. A second
        // create for the same account throws even when its file was removed.
        lock (_databases)
        {
            if (_databases.TryGetValue(accountKey, out var database))
            {
                throw new ReceiverException("database already exists");
            }

            // BuildDatabasePath runs while the lock is held, so two concurrent creates cannot both
            // pick the same free file name.
            database = new GmailDatabase(BuildDatabasePath());
            _databases[accountKey] = database;
            database.LogForDebug(true);
            database.Load();
            return database;
        }

        string BuildDatabasePath()
        {
            var extension = "";
            var fileName = string.Concat(email, "", extension);
            var path = Path.Combine(FileUtils.GetJaldevoAppDataDirectory(), fileName);
            var index = 1;

            // If the first name is taken, index 1, then 2 and so on is appended until no file
            // exists at the combined path.
            while (File.Exists(path))
            {
                fileName = email + "" + index + "" + extension;
                path = Path.Combine(FileUtils.GetJaldevoAppDataDirectory(), fileName);
                index++;
            }

            return path;
        }
    }

    public static GmailDatabase GetDatabase(MailAccount mailAccount)
    {
        var email = mailAccount.Email;
        var jaldevoId = mailAccount.JaldevoId;
        var accountKey = AccountUtils.GetAccountKey(email, jaldevoId);

        lock (_databases)
        {
            if (!_databases.TryGetValue(accountKey, out var database))
            {
                // Uses the path stored on the account instead of probing the directory for a free
                // name.
                database = new GmailDatabase(mailAccount.DataFilePath);
                _databases[accountKey] = database;
                database.LogForDebug(true);
                database.Load();
            }

            return database;
        }
    }

    public static void RemoveDatabase(string email, string jaldevoId)
    {
        var accountKey = AccountUtils.GetAccountKey(email, jaldevoId);

        lock (_databases)
        {
            // The entry is removed even if Unload throws, so the next GetDatabase opens a fresh
            // instance.
            if (_databases.TryGetValue(accountKey, out var database))
            {
                try
                {
                    database.Unload(); // to close db connection.
                }
                finally
                {
                    _databases.Remove(accountKey);
                }
            }
        }
    }

    private GmailDatabase(string dataFilePath) : base(dataFilePath)
    {
    }

    protected override int GetVersion()
    {
        // Initialize compares this value with the file's stored version, so raising it needs a
        // matching branch in OnUpdateVersion.
        return 7;
    }

    protected override void Initialize(SQLiteConnection connection, int? fileVersion)
    {
        connection.CreateTable<GmailFolderRecord>();
        connection.CreateTable<GmailMessageRecord>();
        connection.CreateTable<GmailPropertyRecord>();

        // With no stored version, no upgrade step runs and only the CreateTable calls above apply.
        if (fileVersion != null)
        {
            var version = fileVersion.Value;

            if (version < GetVersion())
            {
                OnUpdateVersion(connection, version);
            }
        }
    }

    private void OnUpdateVersion(SQLiteConnection conn, int version)
    {
        // For example, a file at version 5 gets its message table dropped and recreated empty, so
        // its stored messages are lost while folder and property rows are kept.
        if (version < 7)
        {
            // Drops only the message table and creates it anew at the current layout, since
            // CreateTable has already run above.
            conn.Execute("drop table GmailMessageRecord", typeof(GmailMessageRecord).Name);
            conn.CreateTable<GmailMessageRecord>();
        }
    }

    public List<GmailFolderRecord> GetFolderRecords()
    {
        return ExecuteAsReadOnlyConnection(connection => connection.Table<GmailFolderRecord>()).ToList();
    }

    public void UpdateFolders(List<GmailFolderRecord> folderRecords)
    {
        // OR REPLACE overwrites a row whose key already exists instead of failing, unlike
        // InsertFolders.
        RunInTransaction(connection => connection.InsertAll(folderRecords, "OR REPLACE"));
    }

    public List<GmailMessageRecord> GetAllMessages()
    {
        return ExecuteAsReadOnlyConnection(connection => connection.Table<GmailMessageRecord>()).ToList();
    }

    public void InsertFolders(List<GmailFolderRecord> folderRecords)
    {
        // This is a plain insert, so a row that conflicts with an existing key makes InsertAll
        // throw rather than overwrite it.
        RunInTransaction(connection => connection.InsertAll(folderRecords));
    }

    /// <summary>
    /// This is used when MailBoxes sync.
    /// </summary>
    /// <param name="downloadedFolderRecords"></param>
    public void SyncFolders(List<GmailFolderRecord> downloadedFolderRecords)
    {
        RunInTransaction(connection =>
        {
            var dbFolderRecords = connection.Table<GmailFolderRecord>().ToList();

            // この段階でdownloadedFolderRecords重複チェックしていない。
            // ネットワーク障害でないので不整合のない情報が通る前提。
            var notInDownloadedFolderRecords = dbFolderRecords.Where(
                // ReSharper disable once SimplifyLinqExpressionUseAll
                d => !downloadedFolderRecords.Any(dl => string.Equals(dl.ServerSid, d.ServerSid, StringComparison.OrdinalIgnoreCase)));
            var newFolderRecords = downloadedFolderRecords.Where(
                // ReSharper disable once SimplifyLinqExpressionUseAll
                dl => !dbFolderRecords.Any(d => string.Equals(d.ServerSid, dl.ServerSid, StringComparison.OrdinalIgnoreCase)));
            var currentDatabaseFolderRecords = new List<GmailFolderRecord>();

            foreach (var dbRecord in dbFolderRecords)
            {
                // Updating uses a stricter match: ServerSid must be exactly equal and
                // PathUtil.IsSame must accept the two names. A stored record without such a match
                // is neither renamed nor rewritten.
                var downloadedRecord = downloadedFolderRecords.FirstOrDefault(fr => IsEqualFolder(fr, dbRecord));

                if (downloadedRecord != null)
                {
                    dbRecord.Name = downloadedRecord.Name;
                    currentDatabaseFolderRecords.Add(dbRecord);
                }
            }

            // Matched records are replaced, then missing ones are deleted, then new ones are
            // inserted, all inside the one RunInTransaction callback.
            connection.InsertAll(currentDatabaseFolderRecords, "OR REPLACE");

            foreach (var d in notInDownloadedFolderRecords)
            {
                connection.Delete(d);
            }

            connection.InsertAll(newFolderRecords);

            static bool IsEqualFolder(GmailFolderRecord a, GmailFolderRecord b)
            {
                if (a.ServerSid == b.ServerSid)
                {
                    return PathUtil.IsSame(a.Name, b.Name);
                }

                return false;
            }
        });
    }
}
