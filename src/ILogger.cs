using System;

/// <summary>
/// Log target that <see cref="Logger"/> hands every entry to.
/// </summary>
public interface ILogger
{
    void Trace(string text, Exception? ex, string? sourceFile, string? methodName);

    void Info(string text, Exception? ex, string? sourceFile, string? methodName);

    void Warn(string text, Exception? ex, string? sourceFile, string? methodName);

    void Error(string text, Exception? ex, string? sourceFile, string? methodName);

    void Debug(string text, Exception? ex, string? sourceFile, string? methodName);
}
