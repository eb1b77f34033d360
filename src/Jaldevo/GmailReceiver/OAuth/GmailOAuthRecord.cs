/*
 * SQLite row holding a string Value under its primary Key; the constants name both columns.
 */
using SQLite;

namespace Jaldevo.GmailReceiver.OAuth
{
    public class GmailOAuthRecord
    {
        [PrimaryKey]
        public string Key { get; set; }
        public string Value { get; set; }

        public const string KeyField = "Key";
        public const string ValueField = "Value";
    }
}
