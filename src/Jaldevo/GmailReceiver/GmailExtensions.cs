/*
 * Converts Gmail API objects into the app's record types and classifies labels. ToMessageRecord
 * decodes the raw message, parses it as MIME and copies headers, bodies, raw bytes and timestamps
 * into a GmailMessageRecord, while ToFolderRecord copies a label's ID, name and type.
 */
using System;
using Google.Apis.Gmail.v1.Data;
using MailBee.Mime;
using Jaldevo.GmailReceiver.App.Util;
using Jaldevo.GmailReceiver.Record;
using Jaldevo.GmailReceiver.Utils;

namespace Jaldevo.GmailReceiver
{
    public static class GmailExtensions
    {
        public static GmailFolderRecord ToFolderRecord(this Label label)
        {
            var result = new GmailFolderRecord();

            result.ServerSid = label.Id;
            result.Name = label.Name;
            result.Type = label.Type;

            return result;
        }

        public static GmailMessageRecord ToMessageRecord(this Message message, DateTime? created = null)
        {
            MailMessage mailMessage = new MailMessage();
            // Gmail returns Raw in URL-safe base64, so '-' and '_' are mapped back to '+' and '/'
            // before standard decoding.
            mailMessage.LoadMessage(Convert.FromBase64String(message.Raw.Replace("-", "+").Replace("_", "/")));
            // Turning off HTML-to-plain conversion keeps PlainText as the sender's own plain part,
            // which may be empty for HTML-only mail.
            mailMessage.Parser.HtmlToPlainMode = HtmlToPlainAutoConvert.Never;
            mailMessage.Builder.HtmlToPlainMode = HtmlToPlainAutoConvert.Never;

            var result = new GmailMessageRecord();

            result.ServerSid = message.Id;
            result.MessageId = mailMessage.MessageID;

            result.Subject = mailMessage.Subject;
            result.PlainText = mailMessage.BodyPlainText;
            result.From = mailMessage.From.AsString;
            result.To = mailMessage.To.AsString;
            result.Cc = mailMessage.Cc.AsString;
            result.Bcc = mailMessage.Bcc.AsString;
            result.ReplyTo = mailMessage.ReplyTo.AsString;
            result.HTML = mailMessage.BodyHtmlText;
            result.Raw = mailMessage.GetRawData();
            result.SendDate = ToUnixTimestamp();

            result.ReceivedDate = TimeConversions.UtcTimeToUnix(mailMessage.DateReceived.ToUniversalTime());

            // Size is the length of the byte array that GetRawData returned above.
            result.Size = result.Raw.Length;

            // Created is the given time, or the current UTC time when none is passed. A given
            // value is not converted, so it is expected to be in UTC already.
            result.Created = TimeConversions.UtcTimeToUnix(created ?? DateTime.UtcNow);

            return result;

            long ToUnixTimestamp()
            {
                // Falls back to DateReceived when Date is unset, that is, still the default
                // DateTime. The result is then converted to UTC for the Unix timestamp.
                var dateCreated = mailMessage.Date;
                if (dateCreated == default(DateTime))
                {
                    dateCreated = mailMessage.DateReceived;
                }

                return TimeConversions.UtcTimeToUnix(dateCreated.ToUniversalTime());
            }
        }

        /// <summary>
        /// Any label whose Type is not "system", ignoring case, counts as a user label.
        /// </summary>
        public static bool IsUserLabel(this Label label) => label.Type.NotEqualsCustom("system", StringComparison.OrdinalIgnoreCase);

        public static bool IsLabelListVisible(this Label label)
        {
            var labelListVisibility = label.LabelListVisibility;
            // A label with no visibility setting is treated as hidden; only "labelShow", in any
            // case, counts as visible.
            if (labelListVisibility == null)
                return false;
            return labelListVisibility.Equals("labelShow", StringComparison.OrdinalIgnoreCase);
        }
    }
}
