/*
 * Runs a multi-statement SQL script one statement at a time on a sqlite-net connection.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace Jaldevo.GmailReceiver.Database
{
    public static class SQLDatabaseUtility
    {
        /// <summary>
        /// Runs each ";"-terminated statement of the script on the connection.
        /// </summary>
        public static void ExecuteScript(SQLiteConnection con, string script, string databaseName, IEnumerable<string> tableNames)
        {
            Logger.Debug($"{databaseName}: script for {string.Join(", ", tableNames)}");
            // Empty pieces, such as the one after the final ';', are dropped, so trailing
            // semicolons or blank lines run nothing.
            foreach (var statement in script.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                con.Execute(statement);
            }
        }
    }
}
