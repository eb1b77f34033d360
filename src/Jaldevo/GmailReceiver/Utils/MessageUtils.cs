/*
 * Static helpers for the mail layer. They parse and compare addresses, split reference lists and
 * classify subjects, and they build values for outgoing MailBee messages such as the priority,
 * Message-ID, reference list and SMTP SSL mode. Most helpers work only on strings, while
 * GetRawData and GetPlainText are extension methods on MailBee's MailMessage. BuildReferenceIdList
 * reuses ParseMessageReferenceList, and BuildMessageId reuses ParseEmailDomainAddress, so an
 * address without "@" makes BuildMessageId throw.
 */
using MailBee.Mime;
using MailBee.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Jaldevo.GmailReceiver.Types;

namespace Jaldevo.GmailReceiver.Utils
{
    /// <summary>
    /// メール共通処理 クラス
    /// </summary>
    public static class MessageUtils
    {
        /// <summary>
        /// メールアドレスの形式か判定
        /// </summary>
        /// <param name="email">メールアドレス</param>
        /// <returns>判定結果</returns>
        public static bool IsValidEmailAddress(string email)
        {
            return Regex.Match(email, @"^[^@.][^@]*@[^@.]*(\.[^@.]+)+$").Success;
        }

        /// <summary>
        /// 参照IDリストを分割
        /// </summary>
        /// <param name="references">参照ID文字列</param>
        /// <returns>参照IDリスト</returns>
        public static List<string> ParseMessageReferenceList(string references)
        {
            var result = new List<string>();

            if (!string.IsNullOrEmpty(references))
                result.AddRange(references.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries));

            return result;
        }

        /// <summary>
        /// 返信の件名か判定
        /// </summary>
        /// <param name="subject">件名</param>
        /// <returns>判定結果</returns>
        public static bool IsReplySubject(string subject)
        {
            if (!string.IsNullOrEmpty(subject))
                return Regex.IsMatch(subject.Trim(), @"^(RE|Re|rE|re|再送メール受信)[:：]", RegexOptions.IgnoreCase);

            return false;
        }

        /// <summary>
        /// 転送の件名か判定
        /// </summary>
        /// <param name="subject">件名</param>
        /// <returns>判定結果</returns>
        public static bool IsForwardSubject(string subject)
        {
            if (!string.IsNullOrEmpty(subject))
                return Regex.IsMatch(subject.Trim(), @"^(外部へメール転送しました)[:：]", RegexOptions.IgnoreCase);

            return false;
        }

        /// <summary>
        /// 件名を取得
        /// </summary>
        /// <param name="subject">件名</param>
        /// <returns>件名のキー情報</returns>
        public static string? GetKeySubject(string? subject)
        {
            if (!string.IsNullOrEmpty(subject))
            {
                // The greedy .* runs from the first "[" or "(" to the last "]" or ")" and takes
                // the trailing whitespace too, so "[A] x (B) y" yields "[A] x (B)" after trimming;
                // the brackets may be mixed, as in "(x]".
                var m = Regex.Match(subject.Trim(), @"[\[\(].*[\]\)]\s*", RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    return m.Value.NormalizeHalfwidth().Trim();
                }
            }

            return null;
        }

        /// <summary>
        /// メールアドレスからドメイン部を取得
        /// </summary>
        /// <param name="email">メールアドレス</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static string? ParseEmailDomainAddress(string email)
        {
            var i = email.LastIndexOf('@');
            if (i < 0)
                throw new ArgumentException("メールアドレスに@が存在しない: " + email);
            return email.Substring(i + 1);
        }

        /// <summary>
        /// 等しいメールアドレスか判定
        /// </summary>
        /// <param name="email1">メールアドレス1</param>
        /// <param name="email2">メールアドレス2</param>
        /// <returns>判定結果</returns>
        public static bool IsEqualEmailAddress(string email1, string email2)
        {
            // Ordinal, case-insensitive comparison; two nulls count as equal.
            return string.Equals(email1, email2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 任意のメールアドレスが等しいか判定
        /// </summary>
        /// <param name="emailList1">メールアドレスリスト1</param>
        /// <param name="email2">メールアドレス2</param>
        /// <returns>判定結果</returns>
        public static bool AnyEqualEmailAddress(IEnumerable<string?> emailList1, string? email2)
        {
            // Null entries are passed straight through to the comparison, so a null in the list
            // matches a null email2.
            bool IsEqual(string? email) => MessageUtils.IsEqualEmailAddress(email!, email2!);

            return emailList1.Any(IsEqual);
        }

        /// <summary>
        /// 任意のメールアドレスが等しいか判定
        /// </summary>
        /// <param name="emailList1">メールアドレスリスト1</param>
        /// <param name="emailList2">メールアドレスリスト2</param>
        /// <returns>判定結果</returns>
        public static bool AnyEqualEmailAddress(IEnumerable<string?> emailList1, IEnumerable<string?> emailList2)
        {
            // True if any element of the second list equals any element of the first, checked pair
            // by pair; an empty list on either side gives false.
            bool IsEqual(string? email) => AnyEqualEmailAddress(emailList1, email);

            return emailList2.Any(IsEqual);
        }

        /// <summary>
        /// フルテキストからディスプレイ名を取り出す
        /// </summary>
        /// <param name="fullText">フルテキスト</param>
        /// <returns>ディスプレイ名もしくは元のフルテキスト</returns>
        public static string? ParseDisplayName(string fullText)
        {
            // "Taro <t@x>" gives "Taro" and "<t@x>" gives ""; surrounding quotes in the name are
            // kept, and text with no "<" is returned unchanged.
            var i = fullText.IndexOf('<');
            if (i >= 0)
                return fullText.Substring(0, i).Trim();

            return fullText;
        }

        /// <summary>
        /// メールアドレスをフルテキストに変換する
        /// </summary>
        /// <param name="email">メールアドレス</param>
        /// <param name="displayName">ディスプレイ名</param>
        /// <returns>フルテキスト</returns>
        public static string BuildEmailAddressFullText(string? email, string? displayName)
        {
            if (string.IsNullOrEmpty(displayName))
                return email!;

            // ("t@x", "Taro") gives "\"Taro\" <t@x>"; with a null or empty name only the bare
            // address is returned.
            return $"\"{displayName}\" <{email}>";
        }

        /// <summary>
        /// 文字列を正規化
        /// </summary>
        /// <param name="str">文字列</param>
        /// <returns>置換した文字列</returns>
        public static string EnsureNormalizedString(string str)
        {
            // NFD is tested first, so text already in NFD is composed to NFC; text not in NFD but
            // already in NFKD becomes NFKC; anything else is returned as is.
            if (str.IsNormalized(NormalizationForm.FormD))
            {
                // NFC化
                return str.Normalize(NormalizationForm.FormC);
            }
            if (str.IsNormalized(NormalizationForm.FormKD))
            {
                // NFKC化
                return str.Normalize(NormalizationForm.FormKC);
            }
            return str;
        }

        /// <summary>
        /// 送信用優先度を作成
        /// </summary>
        /// <param name="priority">優先度</param>
        /// <param name="importance">重要度</param>
        /// <returns>優先度</returns>
        public static MailPriority BuildPriority(MailPriority priority, MailPriority importance)
        {
            // The stronger extreme wins in the order Highest, High, Low, Lowest: (Low, High) gives
            // High, (Normal, Low) gives Low, and anything else gives Normal.
            if (priority == MailPriority.Highest || importance == MailPriority.Highest)
                return MailPriority.Highest;

            if (priority == MailPriority.High || importance == MailPriority.High)
                return MailPriority.High;

            if (priority == MailPriority.Low || importance == MailPriority.Low)
                return MailPriority.Low;

            if (priority == MailPriority.Lowest || importance == MailPriority.Lowest)
                return MailPriority.Lowest;

            return MailPriority.Normal;
        }

        /// <summary>
        /// 送信用参照IDリストを作成
        /// </summary>
        /// <param name="mailMessage">メッセージ</param>
        /// <returns>参照IDリスト</returns>
        public static List<string> BuildReferenceIdList(MailMessage mailMessage)
        {
            var result = new List<string>();

            // The message's own ID comes first, then the References header, then In-Reply-To;
            // Distinct drops repeats, such as an In-Reply-To ID that References already contains.
            result.AddNotNull(mailMessage.MessageID);

            if (mailMessage.Headers.Contains(ConstantValues.kHeaderReferences))
                result.AddRange(ParseMessageReferenceList(mailMessage.Headers[ConstantValues.kHeaderReferences]));

            result.AddRange(ParseMessageReferenceList(mailMessage.InReplyTo));

            return result.Distinct().ToList();
        }

        /// <summary>
        /// 送信用SSL暗号化方式を作成
        /// </summary>
        /// <param name="outgoingServer">SMTPサーバ</param>
        /// <returns>暗号化方式</returns>
        public static SslStartupMode BuildSmtpSslMode(MailServer outgoingServer)
        {
            // Connecting with SSL takes precedence over STARTTLS; if neither flag is set, the
            // result is Manual.
            if (outgoingServer.IsSslConnection)
                return SslStartupMode.OnConnect;

            if (outgoingServer.UseStartTlsIfSupported)
                return SslStartupMode.UseStartTlsIfSupported;

            return SslStartupMode.Manual;
        }

        /// <summary>
        /// メッセージIDを作成
        /// </summary>
        /// <param name="email">メールアドレス</param>
        /// <returns>メッセージID</returns>
        public static string BuildMessageId(string email)
        {
            var guid = Guid.NewGuid();
            var now = DateTime.Now;

            // The result has the form "<guid.ticks@domain>", with the domain taken after the last
            // "@" of the sender address.
            return $"<{guid}.{now.Ticks}@{ParseEmailDomainAddress(email)}>";
        }

        /// <summary>
        /// 生データを取得
        /// </summary>
        /// <param name="message">メール</param>
        /// <returns>生データ</returns>
        public static byte[] GetRawData(this MailMessage message)
        {
            using (var stream = new MemoryStream())
            {
                // The whole MIME message is written to the memory stream, and ToArray copies the
                // bytes before the stream is disposed.
                message.SaveMessage(stream);

                return stream.ToArray();
            }
        }

        /// <summary>
        /// 平文のメール本文を取得
        /// </summary>
        /// <param name="message">メール</param>
        /// <returns>平文</returns>
        public static string GetPlainText(this MailMessage message)
        {
            if (string.IsNullOrEmpty(message.BodyPlainText))
            {
                // The HTML conversion runs on a clone, so the body of the original message is left
                // untouched.
                var tempMailMessage = message.CloneReadOnly();
                tempMailMessage.ConvertHtmlToPlainText();

                return tempMailMessage.BodyPlainText;
            }

            return message.BodyPlainText;
        }
    }
}
