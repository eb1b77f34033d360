using SQLite;

namespace Jaldevo.GmailReceiver.Record
{
    /// <summary>
    /// A named value of an account database, such as the receiving start time.
    /// </summary>
    public class GmailPropertyRecord
    {
        [PrimaryKey]
        public string Name { get; set; } = null!;

        public string? Value { get; set; }
    }
}
