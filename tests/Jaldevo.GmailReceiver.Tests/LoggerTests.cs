/*
 * Runs the logger end to end in a fresh temp folder. Starting JaldevoLog on a file there deletes
 * an eight-day-old log while keeping a new one, and only the levels in the start mask reach the
 * written file.
 */
using Jaldevo.GmailReceiver.App;
using Xunit;

namespace Jaldevo.GmailReceiver.Tests;

public class LoggerTests
{
    [Fact]
    public void JaldevoLogWritesAllowedLevelsToItsFileAndRemovesOldLogs()
    {
        var folder = Path.Combine(FileUtils.GetJaldevoTempDirectory(), "log-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var old = Path.Combine(folder, "old.log");
        File.WriteAllText(old, "old");
        // Eight days back makes this file old enough for Start to delete; the just-written
        // recent.log must survive.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
        var recent = Path.Combine(folder, "recent.log");
        File.WriteAllText(recent, "recent");

        var log = JaldevoLog.GetInstance();
        // The mask admits only Warn and Error, so the Info and Debug lines must not reach the
        // file.
        log.Start(Path.Combine(folder, Consts.AppName + Consts.File.LogExtension), JaldevoLogLevel.Warn | JaldevoLogLevel.Error);
        Logger.SetLogger(log);
        try
        {
            Logger.Info("info-line");
            Logger.Warn("warn-line");
            Logger.Error("error-line", new InvalidOperationException("broken"));
            Logger.Debug("debug-line");
        }
        finally
        {
            // Detaching in finally keeps later tests from writing into this folder even if a log
            // call throws.
            Logger.ClearLogger();
        }

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        var written = Directory.GetFiles(folder, Consts.AppName + "*.log").Single();
        // FileShare.ReadWrite lets the test read the file while the logger may still hold it open
        // for writing.
        using var reader = new StreamReader(new FileStream(written, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        var text = reader.ReadToEnd();
        // A line carries the level tag and the calling class name; an error line appends the
        // exception type and message after " - ".
        Assert.Contains("[WRN] [LoggerTests] warn-line", text);
        Assert.Contains("error-line - System.InvalidOperationException: broken", text);
        Assert.DoesNotContain("info-line", text);
        Assert.DoesNotContain("debug-line", text);
    }
}
