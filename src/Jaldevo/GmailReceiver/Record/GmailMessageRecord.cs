using SQLite;

namespace Jaldevo.GmailReceiver.Record
{
    public class GmailMessageRecord
    {
        [PrimaryKey]
        [AutoIncrement]
        public int RecordId { get; set; }

        /// <summary>
        /// One row per server-side message id; storing the same message again violates the unique
        /// constraint.
        /// </summary>
        [Unique]
        public string ServerSid { get; set; } = null!;

        public string? MessageId { get; set; }

        public string? Sender { get; set; }

        public string? From { get; set; }

        public string? To { get; set; }

        public string? Cc { get; set; }

        public string? Bcc { get; set; }

        public string? ReplyTo { get; set; }

        public string Subject { get; set; } = null!;

        public string PlainText { get; set; } = null!;

        public string? HTML { get; set; }

        /// <summary>
        /// The whole message as RFC 822 bytes.
        /// </summary>
        public byte[]? Raw { get; set; }

        /// <summary>
        /// The date fields are stored as long numbers, not DateTime: Unix time in milliseconds (UTC).
        /// </summary>
        public long ReceivedDate { get; set; }

        public long SendDate { get; set; }

        public long Created { get; set; }

        public int Size { get; set; }
    }
}
