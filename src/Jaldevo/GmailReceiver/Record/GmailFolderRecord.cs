/*
 * SQLite row for one mail folder: auto-increment key, server-side id, name, type, a page token and
 * a receivable flag.
 */
using SQLite;

namespace Jaldevo.GmailReceiver.Record
{
    public class GmailFolderRecord
    {
        [PrimaryKey]
        [AutoIncrement]
        public virtual int RecordId { get; set; }

        public virtual string ServerSid { get; set; } = null!;

        public virtual string Name { get; set; } = null!;

        public virtual string Type { get; set; } = null!;

        public virtual string PageToken { get; set; } = null!;

        public virtual bool Receivable { get; set; }
    }
}
