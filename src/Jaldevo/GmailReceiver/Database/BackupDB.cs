using System.IO;
using SQLite;

namespace Jaldevo.GmailReceiver.Database
{
    public static class BackupDB
    {
        /// <summary>
        /// Copies the database into the "Backup" folder beside it, named with the version it had,
        /// e.g. "Backup/Main.v2.bak".
        /// </summary>
        public static void StartFileBackup(BaseDatabase database, SQLiteConnection con, int version)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(database.DataFilePath)!, "Backup"));
            con.Backup(Path.Combine(folder.FullName, Path.GetFileNameWithoutExtension(database.DataFilePath) + $".v{version}.bak"));
        }
    }
}
