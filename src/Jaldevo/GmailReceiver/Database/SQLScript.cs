/*
 * Builds the index script for a list of tables from a map keyed by table name; each statement ends
 * in ';', so a runner that splits on ';' can take them apart.
 */
using System.Collections.Generic;
using System.Linq;
using Jaldevo.GmailReceiver.Record;

namespace Jaldevo.GmailReceiver.Database
{
    /// <summary>
    /// Statements that sqlite-net's CreateTable doesn't make: the lookup indexes of the tables.
    /// </summary>
    public static class SQLScript
    {
        private static readonly Dictionary<string, string> s_indexScripts = new()
        {
            [nameof(GmailAccountInfoRecord)] = $"CREATE INDEX IF NOT EXISTS IX_{nameof(GmailAccountInfoRecord)}_Email_JaldevoId ON {nameof(GmailAccountInfoRecord)} (Email, JaldevoId);",
            [nameof(CompletedTaskRecord)] = $"CREATE INDEX IF NOT EXISTS IX_{nameof(CompletedTaskRecord)}_Created ON {nameof(CompletedTaskRecord)} (Created);",
        };

        public static string GetCreateTableScript(string databaseName, IEnumerable<string> tableNames)
        {
            // A table with no entry in s_indexScripts makes the indexer throw
            // KeyNotFoundException, so every table passed needs one.
            return string.Join("\n", tableNames.Select(tableName => s_indexScripts[tableName]));
        }
    }
}
