/*
 * Stores a mail account in SQLite as a row with a few searchable columns and the full account as
 * JSON in Data, and converts between that row and a MailAccount. ToRecord fills the columns and
 * serializes the account. ToMailAccount deserializes Data and then restores JaldevoId from its
 * column.
 */
using Jaldevo.GmailReceiver.Types;
using Newtonsoft.Json;
using SQLite;

namespace Jaldevo.GmailReceiver.Record
{
    public class GmailAccountInfoRecord
    {
        [PrimaryKey]
        [AutoIncrement]
        public int RecordId { get; set; }

        [NotNull]
        public string Email { get; set; } = string.Empty;

        [NotNull]
        public string JaldevoId { get; set; } = string.Empty;

        [NotNull]
        public string DbFilePath { get; set; } = string.Empty;

        public string? Data { get; set; } = null;

        public string? Status { get; set; } = null;

        public string? StatusDetail { get; set; } = null;
    }

    public static class GmailAccountInfoRecordExtension
    {
        public static MailAccount? ToMailAccount(this GmailAccountInfoRecord record)
        {
            var ret = JsonHelper.DeserializeFromString<MailAccount>(record.Data!);
            // The column value overwrites whatever JaldevoId the JSON held, so the row's column
            // decides the id.
            if (ret != null) ret.JaldevoId = record.JaldevoId;
            return ret;
        }

        public static GmailAccountInfoRecord ToRecord(this MailAccount account)
        {
            // RecordId stays 0 for the auto-increment key, and Status and StatusDetail stay null
            // because ToRecord never sets them.
            var ret = new GmailAccountInfoRecord
            {
                JaldevoId = account.JaldevoId,
                DbFilePath = account.DataFilePath,
                Email = account.Email,
            };
            ret.Data = JsonConvert.SerializeObject(account, settings: new() { Formatting = Newtonsoft.Json.Formatting.Indented });

            return ret;
        }
    }
}
