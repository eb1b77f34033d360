namespace Jaldevo.GmailReceiver.Database;

/// <summary>
/// Исключение бросается в случае, если файл данных Jaldevo.GmailReceiver не найден.
/// </summary>
public class DatabaseFileNotExistsException : ReceiverException
{
    /// <summary>
    /// Takes no arguments; the message is fixed and names no path.
    /// </summary>
    public DatabaseFileNotExistsException()
        : base($"Jaldevo.GmailReceiver data file not found")
    {
    }
}
