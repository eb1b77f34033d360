using System.IO;
using SQLite;

namespace Jaldevo.GmailReceiver.Database
{
    public static class BackupDB
    {
        /// <summary>
        /// Copies the database to a file beside it named with the version it had, e.g. "Main.v2.bak".
        /// </summary>
        public static void StartFileBackup(BaseDatabase database, SQLiteConnection con, int version)
        {
            con.Backup(Path.ChangeExtension(database.DataFilePath, null) + $".v{version}.bak");
        }
    }
}
