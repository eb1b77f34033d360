/*
 * Keeps Gmail account rows, completed-task rows and Google OAuth token entries in one SQLite file
 * in the app data folder, reached through a single shared instance. Writes go through the base
 * class's ExecuteAsync and reads through ExecuteAsReadOnlyConnection. Account status is stored as
 * the enum member name and parsed back with Enum.Parse, so the names written and the names read
 * must match. The IDataStore members let the Google API client keep its tokens here as JSON
 * strings looked up by key.
 */
using Google.Apis.Util.Store;
using Jaldevo.GmailReceiver.App;
using Jaldevo.GmailReceiver.OAuth;
using Jaldevo.GmailReceiver.Record;
using Jaldevo.GmailReceiver.Types;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

#nullable enable

namespace Jaldevo.GmailReceiver.Database
{
    public class MainDatabase : BaseDatabase, IDataStore
    {
        // ===================================================================================
        #region Singleton

        private static MainDatabase? _instance;
        protected override int GetVersion() => 2;

        // Name of the main database, also its file name in the data folder.
        private const string MainDatabaseString = "Main";

        /// <summary>
        /// The file has no extension, since the path is the app data folder joined with the plain
        /// name "Main".
        /// </summary>
        private static string DatabaseFilePath => System.IO.Path.Combine(FileUtils.GetJaldevoAppDataDirectory(), MainDatabaseString);

        /// <summary>
        /// Created on the first call; every later call returns that same instance, so all callers
        /// share one database object.
        /// </summary>
        public static MainDatabase GetInstance()
        {
            _instance ??= new MainDatabase();
            return _instance;
        }

        private MainDatabase()
            : base(DatabaseFilePath)
        {
        }

        /// <summary>
        /// Creates the three record tables and then runs a generated script for two of them. A file
        /// backup starts only when a file version is passed in.
        /// </summary>
        protected override void Initialize(SQLiteConnection con, int? fileVersion)
        {
            con.CreateTable<GmailOAuthRecord>();
            con.CreateTable<GmailAccountInfoRecord>();
            con.CreateTable<CompletedTaskRecord>();

            // The OAuth table is left out, so only the account and task tables get the generated
            // script.
            string[] tableNames = new[] { nameof(GmailAccountInfoRecord), nameof(CompletedTaskRecord) };
            string script = SQLScript.GetCreateTableScript(MainDatabaseString, tableNames);
            SQLDatabaseUtility.ExecuteScript(con, script, MainDatabaseString, tableNames);

            if (fileVersion != null)
                BackupDB.StartFileBackup(this, con, fileVersion.Value);
        }
        #endregion
        // ===================================================================================
        #region GFM DB Function

        public void InitAllAccountStatus()
        {
            // Any account left as Receiving, for example after the program stopped mid-job, is
            // reset to Idle. Statuses are stored as the enum member names.
            ExecuteAsync(con =>
                con.Execute(
                    // 주의사항 : 여기서는 "="의 왼쪽은 DB의 PROPERTY 오른쪽은 ENUM의 VALUE의 STRING을 넣는다.
                    $"UPDATE {nameof(GmailAccountInfoRecord)} " +
                     "     SET Status = ? " +
                     "   WHERE Status = ?", nameof(AccountStatus.Idle), nameof(AccountStatus.Receiving)));
        }
        /// <summary>
        /// Returns every account row in no set order, since the query has no ORDER BY.
        /// </summary>
        public List<GmailAccountInfoRecord> GetAllAccounts()
        {
            return ExecuteAsReadOnlyConnection(con =>
                    con.Table<GmailAccountInfoRecord>()
                ).ToList();
        }
        /// <summary>
        /// Returns the first row that matches both email and JaldevoId, or the default value when
        /// no row matches, through FirstOrDefault.
        /// </summary>
        public GmailAccountInfoRecord GetAccountRecord(string email, string jaldevoId)
        {
            return ExecuteAsReadOnlyConnection(con =>
                    con.Query<GmailAccountInfoRecord>(
                        $" SELECT * " + 
                        $"   FROM {nameof(GmailAccountInfoRecord)} " +
                         "  WHERE Email = ? " +
                         "    AND JaldevoId = ? ", email, jaldevoId)
                    .FirstOrDefault()
                );
        }
        /// <summary>
        /// Only the row matching both keys is removed, so the same email under another JaldevoId
        /// stays.
        /// </summary>
        public void DeleteAccount(string email, string jaldevoId)
        {
            ExecuteAsync(con =>
                con.Execute(
                    $"DELETE FROM {nameof(GmailAccountInfoRecord)} " +
                     " WHERE Email = ? " +
                     "   AND JaldevoId = ? ", email, jaldevoId)
            );
        }
        /// <summary>
        /// Stores status.ToString(), which is the member name, so AccountStatus.Receiving is
        /// written as "Receiving" and GetAccountStatus can parse it back.
        /// </summary>
        public void UpdateAccountStatus(string email, string jaldevoId, AccountStatus status, string statusDetail = "")
        {
            ExecuteAsync(con =>
                con.Execute(
                    // 주의사항 : 여기서는 "="의 왼쪽은 DB의 PROPERTY 오른쪽은 ENUM의 VALUE의 STRING을 넣는다.
                    $"UPDATE {nameof(GmailAccountInfoRecord)} " +
                     "   SET Status = ? " +
                     " WHERE Email = ? " +
                     "   AND JaldevoId = ? ", status.ToString(), email, jaldevoId));
        }
        /// <summary>
        /// Falls back to Error in two cases: no row exists, so reading .Status on the missing
        /// record throws, or the stored text is not a member name. Enum.Parse is case-sensitive
        /// here, so "idle" also gives Error.
        /// </summary>
        public AccountStatus GetAccountStatus(string email, string jaldevoId)
        {
            try
            {
                var statusString = GetAccountRecord(email, jaldevoId).Status;
                return (AccountStatus)Enum.Parse(typeof(AccountStatus), statusString);
            }
            catch
            {
                return AccountStatus.Error;
            }
        }
        public void InsertAccountRecord(GmailAccountInfoRecord record)
        {
            ExecuteAsync(con => con.Insert(record));
        }
        public void UpdateAccountRecord(GmailAccountInfoRecord record)
        {
            ExecuteAsync(con => con.Update(record));
        }
        /// <summary>
        /// Created is set in UTC, and DeleteOverDateTask builds its cutoff in UTC to match.
        /// </summary>
        public void InsertCompletedTask(string taskId, string email, string result, string message)
        {
            ExecuteAsync(con =>
                con.Insert(new CompletedTaskRecord
                {
                    TaskId = taskId,
                    Email = email,
                    Result = result,
                    Message = message,
                    Created = DateTime.UtcNow
                })
            );
        }
        public void DeleteOverDateTask()
        {
            // Task rows are kept for one day, compared in UTC because Created is written with
            // DateTime.UtcNow.
            var cutoff = DateTime.UtcNow.AddDays(-1);
            // The comparison is strict, so a row created exactly at the cutoff stays until a later
            // call.
            ExecuteAsync(con =>
                con.Execute(
                    $" DELETE FROM {nameof(CompletedTaskRecord)} " +
                     "  WHERE Created < ? ", cutoff)
            );
        }
        public void FillJaldevoId(string[] emails, string jaldevoId)
        {
            void FillJaldevoIdAction(SQLiteConnection con)
            {
                // jaldevoId comes first because the SET placeholder comes before the IN list. For
                // example, emails a and b give "IN (?,?)" with parameters [jaldevoId, a, b].
                var parameters = new List<object> { jaldevoId };
                parameters.AddRange(emails);
                con.Execute($"UPDATE {nameof(GmailAccountInfoRecord)} SET JaldevoId = ? WHERE Email in ({string.Join(',', emails.Select(x => "?"))})", parameters.ToArray());
            }

            try
            {
                ExecuteAsync(FillJaldevoIdAction);
            }
            catch
            {
                // NothingtodoBecauseOfAsync
            }
        }
        #endregion
        // ===================================================================================
        #region IDataStore
        public Task ClearAsync()
        {
            // Only OAuth token rows are cleared; account and task rows stay. The returned task is
            // already complete.
            ExecuteAsync(con => con.DeleteAll<GmailOAuthRecord>());
            return Task.CompletedTask;
        }

        public Task DeleteAsync<T>(string key)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key MUST have a value");
            // T is not used here; the key alone picks the OAuth row to delete, by its primary key.
            ExecuteAsync(con => con.Delete<GmailOAuthRecord>(key));

            return Task.CompletedTask;
        }

        public Task<T?> GetAsync<T>(string key)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key MUST have a value");

            // This read goes through the read-only connection after the writes queued before it,
            // so a StoreAsync or DeleteAsync queued just before is visible.
            var record = ExecuteAsReadOnlyConnection(con => con.Find<GmailOAuthRecord>(key));
            // A missing key gives default(T) and no exception; otherwise the stored JSON is
            // deserialized to T.
            return Task.FromResult(record == null ? default : JsonHelper.DeserializeFromString<T>(record.Value));
        }

        public Task StoreAsync<T>(string key, T value)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key MUST have a value");

            // The value is kept as a JSON string, so GetAsync can read it back as whatever T
            // JsonHelper can handle.
            var record = new GmailOAuthRecord
            {
                Key = key,
                Value = JsonHelper.SerializeToString(value)
            };

            // InsertOrReplace overwrites any row with the same key, so storing a key twice keeps
            // only the latest value.
            ExecuteAsync(con => con.InsertOrReplace(record));
            return Task.CompletedTask;
        }
        #endregion
    }
}
