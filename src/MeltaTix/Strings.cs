/*
 * Fixed texts of the application: product names, message keys and phrases, and a registry value
 * name.
 */
namespace MeltaTix;

public static class ApplicationString
{
    public const string Product = "MeltaTix";
    public const string Edition = "Gmail Receiver";
}

public static class MessageString
{
    public const string Application = "Application";
    public const string ApplicationStart = "ApplicationStart";
    public const string ApplicationExit = "Application exited.";
    public const string Exit = "Exit";
    public const string ApplicationError = "ApplicationError";
    public const string UnexpectedError = "UnexpectedError";
    public const string CommandPipe = "CommandPipe";
    /// <summary>
    /// This and FileDeleteFailed end in ": ", ready for a value to be appended; ApplicationExit is
    /// a full sentence, and the others are single words.
    /// </summary>
    public const string ReceivedCommand = "Received command: ";
    public const string FileDeleteFailed = "Failed to delete file: ";
}

public static class RegistryString
{
    public const string Startup = "Startup";
}
