/*
 * Static front over a single replaceable ILogger: SetLogger installs it, ClearLogger removes it,
 * and until one is set the logging calls return without logging. Each level (Trace, Info, Warn,
 * Error, Debug) has overloads for text, text with exception and exception alone, and all forward
 * the caller's file path and member name, filled in by the compiler at the call site, to the
 * matching ILogger method. Now and TraceElapsed pair up to time a block of code.
 */
using System;
using System.Runtime.CompilerServices;

public static class Logger
{
    /// <summary>
    /// Shared by all threads; each method reads it once into a local so a ClearLogger on another
    /// thread between the null check and the call cannot cause a NullReferenceException.
    /// </summary>
    static ILogger? _logger;

    /// <summary>
    /// True once SetLogger has been given a non-null logger, until ClearLogger or SetLogger(null).
    /// </summary>
    public static bool IsConfigured => _logger is not null;

    /// <summary>
    /// Replaces any earlier logger; passing null has the same effect as ClearLogger.
    /// </summary>
    public static void SetLogger(ILogger? logger) => _logger = logger;

    public static void ClearLogger() => _logger = null;

    /// <summary>
    /// When callers leave out sourceFile and methodName the compiler supplies the calling file's
    /// full path and member name; passing them explicitly replaces what the log records.
    /// </summary>
    public static void Trace(string text, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Trace(text, null, sourceFile, methodName);
    }

    public static void Trace(string text, Exception ex, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Trace(text, ex, sourceFile, methodName);
    }

    /// <summary>
    /// Exception-only overloads send an empty string as text, so the exception is the only content
    /// the ILogger receives.
    /// </summary>
    public static void Trace(Exception ex, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Trace("", ex, sourceFile, methodName);
    }

    /// <summary>
    /// Info, Warn, Error and Debug follow the same pattern as Trace, differing only in the ILogger
    /// method called.
    /// </summary>
    public static void Info(string text, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Info(text, null, sourceFile, methodName);
    }

    public static void Info(string text, Exception ex, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Info(text, ex, sourceFile, methodName);
    }

    public static void Info(Exception ex, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Info("", ex, sourceFile, methodName);
    }

    public static void Warn(string text, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Warn(text, null, sourceFile, methodName);
    }

    public static void Warn(string text, Exception ex, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Warn(text, ex, sourceFile, methodName);
    }

    public static void Warn(Exception ex, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Warn("", ex, sourceFile, methodName);
    }

    public static void Error(string text, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Error(text, null, sourceFile, methodName);
    }

    public static void Error(string text, Exception ex, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Error(text, ex, sourceFile, methodName);
    }

    public static void Error(Exception ex, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Error("", ex, sourceFile, methodName);
    }

    /// <summary>
    /// Logs at Trace level the caller's member name followed by a fixed suffix, with no exception.
    /// </summary>
    public static void TraceCaller([CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Trace(methodName + ":入る", null, sourceFile, methodName);
    }

    /// <summary>
    /// Like TraceCaller but also puts parameter into the message through string interpolation, so a
    /// null parameter shows as empty and other values use their ToString.
    /// </summary>
    public static void TraceValue(object parameter, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Trace($"{methodName}：入る({parameter}）", null, sourceFile, methodName);
    }

    public static void Debug(string text, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Debug(text, null, sourceFile, methodName);
    }

    public static void Debug(string text, Exception ex, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Debug(text, ex, sourceFile, methodName);
    }

    public static void Debug(Exception ex, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Debug("", ex, sourceFile, methodName);
    }

    /// <summary>
    /// Returns local time, matching the DateTime.Now that TraceElapsed subtracts from, so the start
    /// value should come from here rather than from UTC.
    /// </summary>
    public static DateTime Now() => DateTime.Now;

    public static void TraceElapsed(DateTime fromDateTime, string text, [CallerFilePath] string? sourceFile = null, [CallerMemberName] string? methodName = null)
    {
        // Elapsed time is measured before the logger check; a start at 10:00:00.000 and a call at
        // 10:00:01.500 gives sec = 1.5, and the message is logged at Debug level, not Trace.
        var ts = DateTime.Now - fromDateTime;
        var sec = ts.TotalSeconds;
        var logger = _logger;
        if (logger == null) return;

        // ReSharper disable once ExplicitCallerInfoArgument
        logger.Debug($"処理時間：{sec}秒.{text}", null, sourceFile, methodName);
    }
}
