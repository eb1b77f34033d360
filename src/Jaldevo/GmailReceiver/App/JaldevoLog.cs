/*
 * Writes application log messages through log4net from a single, lazily created instance. Start
 * sets the file path and the allowed level flags and configures log4net; until then the logger is
 * null, so every Log call does nothing. Each Log method first checks its level flag, then formats
 * the text with getMessage. getMessage adds a tag and the caller's file name and indents
 * continuation lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;

namespace Jaldevo.GmailReceiver.App
{
    public partial class JaldevoLog : ILogger
    {
        #region - Fields -
        private static JaldevoLog? _instance;

        private ILog? _logger;
        private JaldevoLogLevel _allowedLogLevels;
        #endregion - Fields -

        #region - Constructors -
        /// <summary>
        /// Created on the first call and reused afterwards; the constructor is private, so this is
        /// the only way to get an instance.
        /// </summary>
        public static JaldevoLog GetInstance()
        {
            _instance ??= new JaldevoLog();

            return _instance;
        }

        private JaldevoLog()
        {
        }
        #endregion - Constructors -

        #region - Public Methods -
        public void Start()
        {
            // The folder is named after the executing assembly's file name without extension, so
            // an assembly Foo.exe logs to Foo\Jaldevo.GmailReceiver.log under the common
            // application data folder.
            var assemblyName = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);

            Start(Path.Combine(new[]
            {
                      Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                   ,  assemblyName
                   ,  "Jaldevo.GmailReceiver.log"
            }));
        }

        public void Start(string filePath)
        {
            Start(filePath, JaldevoLogLevel.All);
        }

        public void Start(string filePath, JaldevoLogLevel allowedLogLevels)
        {
            _allowedLogLevels = allowedLogLevels;
            configure(filePath);
        }

        /// <summary>
        /// Deletes top-level *.log files last written more than seven days ago. Any exception, such
        /// as one from a file locked by another process, ends the whole pass and leaves the
        /// remaining files in place.
        /// </summary>
        private void deleteOldLogFiles(string directory)
        {
            try
            {
                foreach (var file in Directory.GetFiles(directory, "*.log").Where(isPassedRotatingDate))
                {
                    File.Delete(file);
                }
            }
            catch
            {
                // File might be open by other process. Ignore ..
            }
        }

        internal static bool isPassedRotatingDate(string filePath)
        {
            var fileDate = File.GetLastWriteTime(filePath);
            var now = DateTime.Now;
            // Compares local times: a file last written eight days ago is past the cutoff, and one
            // written six days ago is not.
            return fileDate < now.AddDays(-7);
        }
        #endregion - Public Methods -

        #region - Public Methods -
        public void LogMessage(string message, Exception? exception = null, string? filePath = null, string? memberName = null)
        {
            // HasFlag is true only when every bit of the Info flag is set in the mask passed to
            // Start.
            if (!_allowedLogLevels.HasFlag(JaldevoLogLevel.Info))
            {
                return;
            }

            _logger?.Info(getMessage("[INF] ", message, exception, filePath, memberName));
        }

        public void LogWarning(string message, Exception? exception = null, string? filePath = null, string? memberName = null)
        {
            if (!_allowedLogLevels.HasFlag(JaldevoLogLevel.Warn))
            {
                return;
            }

            _logger?.Warn(getMessage("[WRN] ", message, exception, filePath, memberName));
        }

        public void LogError(string message, Exception? exception = null, string? filePath = null, string? memberName = null)
        {
            if (!_allowedLogLevels.HasFlag(JaldevoLogLevel.Error))
            {
                return;
            }

            _logger?.Error(getMessage("[ERR] ", message, exception, filePath, memberName));
        }

        public void LogFatal(string message, Exception? exception = null, string? filePath = null, string? memberName = null)
        {
            if (!_allowedLogLevels.HasFlag(JaldevoLogLevel.Fatal))
            {
                return;
            }

            _logger?.Fatal(getMessage("[FAT] ", message, exception, filePath, memberName));
        }

        public void LogDebug(string message, Exception? exception = null, string? filePath = null, string? memberName = null)
        {
            if (!_allowedLogLevels.HasFlag(JaldevoLogLevel.Debug))
            {
                return;
            }

            _logger?.Info(getMessage("[DBG] ", message, exception, filePath, memberName));
        }
        #endregion - Public Methods -

        #region - Private Methods -
        private string getMessage(string logType, string message, Exception? exception = null, string? filePath = null, string? memberName = null)
        {
            var text = message;

            if (exception != null)
            {
                text = $"{message} - {exception.GetType()}: {exception.Message}\n{exception.StackTrace}";
            }

            var fileName = filePath == null ? string.Empty : Path.GetFileNameWithoutExtension(filePath);

            // Carriage returns and tabs become spaces, and each line feed gets four spaces of
            // indent. With tag "[ERR] ", file path "C:\src\Mail.cs" and message "a\r\nb", the
            // result is "[ERR] [Mail] a \n    b"; a null path gives "[]".
            return string.Format("{0}[{1}] {2}", logType, fileName, text.Replace('\r', ' ').Replace("\n", "\n    ").Replace('\t', ' '));
        }
        #endregion - Private Methods -
    }
}
