/*
 * Covers turning Gmail API objects into local records, and the MessageUtils rules for addresses,
 * subjects, references, priority, SSL mode and message ids. Multipart is a plain-plus-HTML message
 * with two Received headers, Cc, In-Reply-To and References. It serves both as raw Gmail input
 * through ToRaw and as a parsed MailMessage through Load. MailBee's MailMessage does the MIME
 * parsing; the tests check what the conversion keeps from it.
 */
using System.Text;
using Google.Apis.Gmail.v1.Data;
using Jaldevo.GmailReceiver.Types;
using Jaldevo.GmailReceiver.Utils;
using MailBee.Mime;
using MailBee.Security;
using Xunit;

namespace Jaldevo.GmailReceiver.Tests;

public class MessageTests
{
    /// <summary>
    /// The first Received header is the newest hop; its time becomes ReceivedDate, while the
    /// earlier hop is ignored.
    /// </summary>
    internal const string Multipart =
        "Received: from mx.example.com by mail.example.com; Tue, 02 Jan 2024 10:00:05 +0000\r\n" +
        "Received: from client by mx.example.com; Tue, 02 Jan 2024 09:59:00 +0000\r\n" +
        "From: \"Alice\" <alice@example.com>\r\n" +
        "To: bob@example.com\r\n" +
        "Cc: carol@example.com\r\n" +
        "Subject: Quarterly report\r\n" +
        "Date: Tue, 02 Jan 2024 09:58:00 +0000\r\n" +
        "Message-ID: <report-1@example.com>\r\n" +
        "In-Reply-To: <parent@example.com>\r\n" +
        "References: <root@example.com> <parent@example.com>\r\n" +
        "MIME-Version: 1.0\r\n" +
        "Content-Type: multipart/alternative; boundary=\"b1\"\r\n" +
        "\r\n" +
        "--b1\r\n" +
        "Content-Type: text/plain; charset=utf-8\r\n" +
        "\r\n" +
        "Numbers are up.\r\n" +
        "--b1\r\n" +
        "Content-Type: text/html; charset=utf-8\r\n" +
        "\r\n" +
        "<p>Numbers are <b>up</b>.</p>\r\n" +
        "--b1--\r\n";

    /// <summary>
    /// Gmail's raw field is base64url; swapping "+" for "-" and "/" for "_" turns standard base64
    /// into that alphabet, with the padding kept.
    /// </summary>
    internal static string ToRaw(string eml) => Convert.ToBase64String(Encoding.UTF8.GetBytes(eml)).Replace('+', '-').Replace('/', '_');

    private static MailMessage Load(string eml)
    {
        var message = new MailMessage();
        message.LoadMessage(Encoding.UTF8.GetBytes(eml));
        return message;
    }

    [Fact]
    public void RawGmailMessageBecomesARecord()
    {
        var created = new DateTime(2024, 1, 3, 0, 0, 0, DateTimeKind.Utc);
        // The given time becomes Created; the next test leaves it out.
        var record = new Message { Id = "18c0ffee", Raw = ToRaw(Multipart) }.ToMessageRecord(created);

        Assert.Equal("18c0ffee", record.ServerSid);
        Assert.Equal("<report-1@example.com>", record.MessageId);
        Assert.Equal("Quarterly report", record.Subject);
        Assert.Contains("alice@example.com", record.From);
        Assert.Contains("bob@example.com", record.To);
        Assert.Contains("carol@example.com", record.Cc);
        Assert.Equal("Numbers are up.", record.PlainText.Trim());
        Assert.Contains("<b>up</b>", record.HTML);
        // SendDate comes from the Date header and ReceivedDate from the newest Received header,
        // both as Unix milliseconds.
        Assert.Equal(new DateTimeOffset(2024, 1, 2, 9, 58, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), record.SendDate);
        Assert.Equal(new DateTimeOffset(2024, 1, 2, 10, 0, 5, TimeSpan.Zero).ToUnixTimeMilliseconds(), record.ReceivedDate);
        Assert.Equal(new DateTimeOffset(created).ToUnixTimeMilliseconds(), record.Created);
        // Raw holds the decoded message text, not base64, and Size is its byte length.
        Assert.Equal(record.Raw!.Length, record.Size);
        Assert.Contains("Subject: Quarterly report", Encoding.UTF8.GetString(record.Raw));
    }

    [Fact]
    public void MessageWithoutDateTakesItsReceivedDate()
    {
        var eml = Multipart.Replace("Date: Tue, 02 Jan 2024 09:58:00 +0000\r\n", "");
        var record = new Message { Id = "nodate", Raw = ToRaw(eml) }.ToMessageRecord();

        // Without a Date header, SendDate falls back to ReceivedDate.
        Assert.Equal(record.ReceivedDate, record.SendDate);
    }

    [Fact]
    public void LabelBecomesAFolderRecord()
    {
        var folder = new Label { Id = "Label_7", Name = "Work", Type = "user", LabelListVisibility = "labelShow" }.ToFolderRecord();

        Assert.Equal("Label_7", folder.ServerSid);
        Assert.Equal("Work", folder.Name);
        Assert.Equal("user", folder.Type);
        Assert.True(new Label { Type = "user" }.IsUserLabel());
        // Only Type "user" counts as a user label, and a Label with no visibility set is not
        // list-visible.
        Assert.False(new Label { Type = "System" }.IsUserLabel());
        Assert.True(new Label { LabelListVisibility = "labelShow" }.IsLabelListVisible());
        Assert.False(new Label().IsLabelListVisible());
    }

    [Fact]
    public void AddressRules()
    {
        Assert.True(MessageUtils.IsValidEmailAddress("a.b@mail.example.com"));
        // A domain needs a dot, and the local part may not start with one.
        Assert.False(MessageUtils.IsValidEmailAddress("a@example"));
        Assert.False(MessageUtils.IsValidEmailAddress(".a@example.com"));
        // The domain is taken after the last "@"; text with no "@" throws.
        Assert.Equal("example.com", MessageUtils.ParseEmailDomainAddress("a@b@example.com"));
        Assert.Throws<ArgumentException>(() => MessageUtils.ParseEmailDomainAddress("nobody"));
        // Addresses compare without regard to case, and an empty second list never matches.
        Assert.True(MessageUtils.AnyEqualEmailAddress(new[] { "x@example.com", "A@Example.com" }, new[] { "a@example.com" }));
        Assert.False(MessageUtils.AnyEqualEmailAddress(new string?[] { "x@example.com" }, new string?[] { }));
        Assert.Equal("Alice", MessageUtils.ParseDisplayName("Alice <alice@example.com>"));
        // The display name is quoted, and an empty name gives the bare address.
        Assert.Equal("\"Alice\" <alice@example.com>", MessageUtils.BuildEmailAddressFullText("alice@example.com", "Alice"));
        Assert.Equal("alice@example.com", MessageUtils.BuildEmailAddressFullText("alice@example.com", ""));
    }

    [Fact]
    public void SubjectRules()
    {
        // Reply detection accepts a leading space, any case and a full-width colon; "Fwd:" is not
        // a reply.
        Assert.True(MessageUtils.IsReplySubject(" re：hello"));
        Assert.False(MessageUtils.IsReplySubject("Fwd: hello"));
        Assert.True(MessageUtils.IsForwardSubject("外部へメール転送しました: x"));
        // Text is brought to composed form: "e" plus a combining acute becomes the single
        // character é.
        Assert.Equal("\u00e9", MessageUtils.EnsureNormalizedString("e\u0301"));
    }

    [Fact]
    public void ReferenceIdsComeFromTheMessageItsReferencesAndInReplyTo()
    {
        // The list starts with the message's own id, then the References ids in order; the
        // In-Reply-To id is already among them and is not repeated.
        Assert.Equal(new[] { "<report-1@example.com>", "<root@example.com>", "<parent@example.com>" }, MessageUtils.BuildReferenceIdList(Load(Multipart)));
        // Splitting on commas trims the spaces around each id.
        Assert.Equal(new[] { "a", "b", "c" }, MessageUtils.ParseMessageReferenceList("a, b ,c"));
    }

    [Fact]
    public void PriorityAndSslModeRules()
    {
        // In all three cases the second priority is the result.
        Assert.Equal(MailPriority.High, MessageUtils.BuildPriority(MailPriority.Low, MailPriority.High));
        Assert.Equal(MailPriority.Lowest, MessageUtils.BuildPriority(MailPriority.Normal, MailPriority.Lowest));
        Assert.Equal(MailPriority.Normal, MessageUtils.BuildPriority(MailPriority.Normal, MailPriority.Normal));

        // The last two constructor arguments choose the mode: true, true gives OnConnect; false,
        // true gives STARTTLS if supported; a single false gives Manual.
        Assert.Equal(SslStartupMode.OnConnect, MessageUtils.BuildSmtpSslMode(new MailServer("smtp", 465, true, true)));
        Assert.Equal(SslStartupMode.UseStartTlsIfSupported, MessageUtils.BuildSmtpSslMode(new MailServer("smtp", 587, false, true)));
        Assert.Equal(SslStartupMode.Manual, MessageUtils.BuildSmtpSslMode(new MailServer("smtp", 25, false)));
    }

    [Fact]
    public void MessageIdCarriesTheSenderDomain()
    {
        var id = MessageUtils.BuildMessageId("alice@example.com");

        // Angle brackets around a 36-character GUID, a dot and digits, then the sender's domain;
        // two calls give different ids.
        Assert.Matches(@"^<[0-9a-f-]{36}\.\d+@example\.com>$", id);
        Assert.NotEqual(id, MessageUtils.BuildMessageId("alice@example.com"));
    }

    [Fact]
    public void PlainTextOfAnHtmlOnlyMessageIsConvertedWithoutChangingIt()
    {
        var message = Load("Subject: html\r\nMIME-Version: 1.0\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<html><body><p>Hello <b>world</b></p></body></html>\r\n");

        // For an HTML-only message GetPlainText converts the HTML to text but leaves BodyPlainText
        // empty; when a plain part exists it returns that part.
        Assert.Equal("Hello world", message.GetPlainText().Trim());
        Assert.Equal("", message.BodyPlainText);
        Assert.Equal("Numbers are up.", Load(Multipart).GetPlainText().Trim());
    }
}
