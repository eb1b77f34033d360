/// <summary>
/// Kind of failure carried by a <see cref="ReceiverException"/>.
/// </summary>
public enum ErrorCode
{
    Validation,
    Connection,
    Authentication,
    Parse,
}
