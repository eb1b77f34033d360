/*
 * Routes five log levels to the class's own methods, with Trace sharing LogDebug with Debug, and
 * points log4net for this assembly at one daily rolling file. configure must run before _logger is
 * used: it activates the layout and appender, makes that appender the root's only one, then
 * fetches the logger and prunes old files.
 */
using System;
using System.IO;

using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Jaldevo.GmailReceiver.App
{
    public partial class JaldevoLog
    {
        public void Trace(string text, Exception? ex, string? sourceFile, string? methodName) => LogDebug(text, ex, sourceFile, methodName);

        public void Debug(string text, Exception? ex, string? sourceFile, string? methodName) => LogDebug(text, ex, sourceFile, methodName);

        public void Info(string text, Exception? ex, string? sourceFile, string? methodName) => LogMessage(text, ex, sourceFile, methodName);

        public void Warn(string text, Exception? ex, string? sourceFile, string? methodName) => LogWarning(text, ex, sourceFile, methodName);

        public void Error(string text, Exception? ex, string? sourceFile, string? methodName) => LogError(text, ex, sourceFile, methodName);

        /// <summary>
        /// Writes the library's log4net output to a file rolled each day, named like
        /// "MeltaTix20261214.log" beside filePath, and removes the folder's old log files.
        /// </summary>
        private void configure(string filePath)
        {
            var layout = new PatternLayout("%date [%thread] %message%newline");
            // log4net applies settings only in ActivateOptions, so the layout and the appender are
            // both activated before use.
            layout.ActivateOptions();
            var appender = new RollingFileAppender
            {
                File = filePath,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Date,
                DatePattern = "yyyyMMdd",
                StaticLogFileName = false,
                PreserveLogFileNameExtension = true,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout,
            };
            appender.ActivateOptions();

            var hierarchy = (Hierarchy)LogManager.GetRepository(typeof(JaldevoLog).Assembly);
            // Clearing first lets a repeated configure replace the file target instead of writing
            // each entry twice.
            hierarchy.Root.RemoveAllAppenders();
            hierarchy.Root.AddAppender(appender);
            hierarchy.Root.Level = Level.All;
            hierarchy.Configured = true;

            _logger = LogManager.GetLogger(typeof(JaldevoLog).Assembly, nameof(JaldevoLog));
            // The folder of the full path is used, so a relative filePath still finds the log
            // folder.
            deleteOldLogFiles(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
        }
    }
}
