namespace Jaldevo.GmailReceiver.Database;

/// <summary>
/// Исключение применяется в случае, если в файле данных Jaldevo.GmailReceiver обнаружена версия старше, чем поддерживает данный сборка компонента
/// </summary>
public class UpperVersionDatabaseException : AuthenticationException
{
    #region PROPS
    /// <summary>
    /// Версия файла данных
    /// </summary>
    public int DatabaseVersion { get; private set; }
    #endregion PROPS

    #region CONSTRUCTOR
    /// <summary>
    /// Создает исключение с указанием контрольной версии структуры файла данных Jaldevo
    /// </summary>
    public UpperVersionDatabaseException(int databaseVersion)
        : base($"Format of the database is newer than current assembly supports")
    {
        // The version read from the file is kept so callers can report which version was found.
        DatabaseVersion = databaseVersion;
    }
    #endregion CONSTRUCTOR
}
