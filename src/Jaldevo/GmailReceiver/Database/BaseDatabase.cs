using System;
using System.Collections.Generic;
using SQLite;

namespace Jaldevo.GmailReceiver.Database
{
    // Base class for derived class that implements one of specific databases.
    // One derived class = one database.
    public abstract partial class BaseDatabase
    {
        private readonly DatabaseConnector connector;

        public bool Loaded { get; private set; } = false;
        public string DataFilePath { get; private set; }

        // Just initialize the connection information.
        // Do not open/create database file until you call Load().
        //
        // dataFilePath: Filepath of SQLite database. File may not exist; then Load() will create it.
        //               Specify ":memory:" to use memory database instead of using a file.
        //               Specify "" to use TEMP database; data will not be stored in storage.
        // cacheSize: Size for cache. null = Do not change DB cache size, nonzero = cache size; in KiB.
        public BaseDatabase(string dataFilePath, int? cacheSize = null)
        {
            this.DataFilePath = dataFilePath;
            this.connector = DatabaseConnector.Get(this.DataFilePath, cacheSize);
        }

        // Opens and creates .sqlite file and tables if needed.
        //
        // createIfNotExists: Create new file and clean empty database tables when .sqlite file doesn't exist.
        //                    If false, throws exception.
        public void Load(bool createIfNotExists = true)
        {
            // Existence is checked before any connection opens, because opening a connection
            // creates the file.
            bool exists = System.IO.File.Exists(this.DataFilePath);
            if (!exists && !createIfNotExists)
            {
                throw new DatabaseFileNotExistsException();
            }

            // SQLite creates the file but not its folder, so the folder must exist before
            // connecting.
            EnsureDirectoryExists(this.DataFilePath);

            this.ExecuteConnection(this.LoadAfter);
        }

        // Old version for database structure; maybe data format from old version.
        // If true and this class is normal (not derived) instance, you have to clean data and recreate database with latest.
        // If false and Load() have never been called, it is same as Load(); it is no reason to use this function.
        public bool IsLowerVersion()
        {
            try
            {
                // A missing file counts as "not lower", so a fresh Load() creates it at the
                // current version.
                if (!System.IO.File.Exists(this.DataFilePath)) return false;

                //fileVersionを取得.
                int? fileVersion = null;
                using (var con = this.connector.WaitForConnection())
                {
                    fileVersion = this.GetFileVersion(con);
                }

                // fileVersionが取得できないとき、ファイルが存在しないか壊れているので、ファイル書き換えによるバージョン変更はない.
                if (fileVersion == null) return false;

                return fileVersion.Value < this.GetVersion();
            }
            catch (Exception ex)
            {
                // Any failure while reading the version is logged and reported as "not lower"
                // instead of being thrown.
                Logger.Error(ex, "Database", "IsLowerVersion");
                return false;
            }
        }

        // Initialize/Alter tables. Called by Load().
        // After this function called, the version stored in the file is updated to GetVersion().
        //
        // con: Connection that can write database.
        // fileVersion: null=Not initialized(first time), obtained = version number in the file.
        protected abstract void Initialize(SQLite.SQLiteConnection con, int? fileVersion);

        protected void CreateDeleteTrigger(SQLiteConnection con, string parentTableName, string parentTablePrimaryKey, string childTableName, string childTableForeignKey)
        {
            // OLD refers to the parent row being deleted. Every child row whose foreign key
            // matches its primary key is removed with it.
            string query = $"    DELETE FROM {childTableName} WHERE {childTableForeignKey} = OLD.{parentTablePrimaryKey};";

            this.CreateDeleteTriggerWithQueries(con, parentTableName, childTableName, query);
        }

        protected void CreateDeleteTriggerWithQueries(SQLiteConnection con, string parentTableName, string childTableName, params string[] queries)
        {
            // The trigger name is built from the parent and child table names, so there is at most
            // one trigger per pair. IF NOT EXISTS lets Initialize() call this again on every load
            // without error.
            string query = $@"CREATE TRIGGER IF NOT EXISTS delete_{parentTableName}_{childTableName}
AFTER DELETE ON {parentTableName} FOR EACH ROW
BEGIN
{string.Join("\r\n", queries)}
END";

            con.Execute(query);
        }

        // Releases the connections and shrinks the database file.
        public virtual void Unload()
        {
            // The connector is unloaded first, and VACUUM then runs on its own write connection
            // outside any transaction, which SQLite requires for VACUUM.
            this.connector.DisconnectReadConnections();

            using (var con = this.connector.AcquireWriteConnection())
            {
                // Shrink database; SQLite will not shrink database size when you delete a lot records.
                con.ExecuteScalar<string>("VACUUM");
            }

            this.Loaded = false;
        }

        // Enters transaction and run action(), then exits transaction.
        // - You can open multiple connections; this can be called multiple times, in parallel.
        // - Can write when action is executed.
        // - When there are stacked connections(like transaction in transaction), do block time work in one transaction.
        public void RunInTransaction(Action<SQLiteConnection> action)
        {
            this.ExecuteConnection(con =>
            {
                // foreign_keys is a per-connection setting that SQLite ignores inside a
                // transaction, so it is set before entering one.
                con.Execute("PRAGMA foreign_keys=1");
                con.RunInTransaction(() =>
                {
                    action(con);
                });
                // The foreign key check runs after the commit, on the same connection.
                con.ExecuteScalar<string>("PRAGMA foreign_key_check;");
            });
        }

        // Get connection to be writable and run action(), then close the connection.
        private void ExecuteConnection(Action<SQLiteConnection> action)
        {
            using (var con = this.connector.AcquireWriteConnection())
            {
                action(con);
            }
        }

        // Convert relational data into object list for applications.
        // - You can open multiple connections; this can be called multiple times, in parallel.
        // - If you specify T as SqliteReadOnly<...>, return nested table.
        //   - SQLite table: ID, Name, AddressID; AddressID points another SQLite table.
        //   - C# result: ID, Name, SqliteReadOnly<Address> Address { get; set; }
        // - If you specify T as SqliteReadModifiable<...>, return non-nested table.
        //   - SQLite table: ID, Name, AddressID; AddressID points another SQLite table.
        //   - C# result: ID, Name, { AddressID...}; it will not prepare Address objects.
        public List<T> QueryAsReadOnly<T>(string query, params object[] args) where T : new()
          => this.ExecuteAsReadOnlyConnection(con => con.Query<T>(query, args));

        public List<T> QueryAsReadOnly<T>(QueryBuilder queryBuilder) where T : new()
          => this.ExecuteAsReadOnlyConnection(con => con.Query<T>(queryBuilder));

        // Returns connection that can only read.
        public SQLiteConnection GetReadConnection() => this.connector.WaitForConnection();
        // Returns connection that can only read.
        //
        // Returns: Return false if loaded database is writable; in that case connection set to null.
        //          Otherwise return true; then connection is always not null.
        public bool TryGetReadConnection(out SQLiteConnection con) => this.connector.TryGetConnection(out con);

        // - You can open multiple connections; this can be called multiple times, in parallel.
        // - IMPORTANT: Can not write data.
        // - If you want to get objects, use QueryAsReadOnly().
        public void ExecuteAsReadOnlyConnection(Action<SQLiteConnection> execute)
          => this.ExecuteAsReadOnlyConnection<object>(con => { execute(con); return null; });

        private void LoadAfter(SQLiteConnection con)
        {
            con.Execute("CREATE TABLE IF NOT EXISTS Version ("
                + "version INTEGER PRIMARY KEY)");

            int? fileVersion = GetFileVersion(con);
            int currentVersion = this.GetVersion();

            // A file written by a newer schema is refused before Initialize() runs, so it is never
            // altered. The exception carries the file's version number.
            if (fileVersion.HasValue && fileVersion.Value > currentVersion)
            {
                throw new UpperVersionDatabaseException(fileVersion.Value);
            }

            Initialize(con, fileVersion);

            // The stored version is written only after Initialize() returns, so a failed upgrade
            // keeps the old number and is retried on the next Load(). A new file gets its row here.
            con.Execute("INSERT INTO Version (version) SELECT ? WHERE NOT EXISTS (SELECT 1 FROM Version)", currentVersion);
            con.Execute("UPDATE Version SET version=" + this.GetVersion());
            this.connector.PrepareReadConnections();
            // Loaded becomes true only after table setup, the version write and the read pool
            // have all succeeded.
            this.Loaded = true;
        }

        private int? GetFileVersion(SQLiteConnection con)
        {
            // ExecuteScalar<int> gives 0 when the Version table has no row, so a freshly created
            // table reads as version 0 and becomes null below.
            int version = con.ExecuteScalar<int>("SELECT version FROM Version");

            // version が 0 以下のとき、fileVersion は null(存在しない)とされる.
            if (version <= 0) return null;

            return version;
        }

        // Override this and return version.
        // Read comments of IsLowerVersion() for note.
        protected abstract int GetVersion();

        // Creates the directory of the database file when the file doesn't exist yet.
        internal static void EnsureDirectoryExists(string path)
        {
            // An existing file already has a folder, so the directory step is skipped for it.
            if (!System.IO.File.Exists(path))
            {
                var dir = System.IO.Path.GetDirectoryName(path);
                // For ":memory:" or an empty path, GetDirectoryName gives an empty string or null,
                // so no folder is created.
                if (!string.IsNullOrWhiteSpace(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                }
            }
        }
    }
}
