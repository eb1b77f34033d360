// Stand-in for MailBee.NET (a commercial library that no package registry serves), written on
// MimeKit. It holds only the members this project calls.

using System;
using System.IO;
using System.Linq;
using MimeKit;
using MimeKit.Utils;

namespace MailBee.Mime
{
    /// <summary>An RFC 822 message, kept as a MimeKit <see cref="MimeMessage"/>.</summary>
    public class MailMessage
    {
        private MimeMessage _message = new MimeMessage();
        private string? _convertedPlainText;

        /// <summary>Settings for parsing. Stored only: this stand-in never converts HTML by itself.</summary>
        public MessageSettings Parser { get; } = new MessageSettings();

        /// <summary>Settings for building. Stored only: this stand-in never converts HTML by itself.</summary>
        public MessageSettings Builder { get; } = new MessageSettings();

        /// <summary>Parses <paramref name="data"/> as an RFC 822 message, replacing the current one.</summary>
        public void LoadMessage(byte[] data)
        {
            using var stream = new MemoryStream(data, writable: false);
            _message = MimeMessage.Load(stream);
        }

        /// <summary>Writes the message as RFC 822 bytes (CRLF line ends).</summary>
        public void SaveMessage(Stream stream)
        {
            var options = FormatOptions.Default.Clone();
            options.NewLineFormat = NewLineFormat.Dos;
            _message.WriteTo(options, stream);
        }

        /// <summary>An independent copy of this message.</summary>
        public MailMessage CloneReadOnly()
        {
            using var stream = new MemoryStream();
            SaveMessage(stream);
            var copy = new MailMessage();
            copy.LoadMessage(stream.ToArray());
            copy.Parser.HtmlToPlainMode = Parser.HtmlToPlainMode;
            copy.Builder.HtmlToPlainMode = Builder.HtmlToPlainMode;
            return copy;
        }

        public string Subject => _message.Subject ?? string.Empty;

        /// <summary>The text/plain body as MimeKit decodes it, "" when there is none. Never converted from HTML.</summary>
        public string BodyPlainText => _convertedPlainText ?? _message.TextBody ?? string.Empty;

        /// <summary>The text/html body, "" when there is none.</summary>
        public string BodyHtmlText => _message.HtmlBody ?? string.Empty;

        public EmailAddress From => new EmailAddress(_message.From);

        public EmailAddressCollection To => new EmailAddressCollection(_message.To);

        public EmailAddressCollection Cc => new EmailAddressCollection(_message.Cc);

        public EmailAddressCollection Bcc => new EmailAddressCollection(_message.Bcc);

        public EmailAddressCollection ReplyTo => new EmailAddressCollection(_message.ReplyTo);

        /// <summary>The Date header in local time; default(DateTime) when absent or unreadable.</summary>
        public DateTime Date =>
            _message.Headers.Contains(HeaderId.Date) && _message.Date != DateTimeOffset.MinValue
                ? _message.Date.LocalDateTime
                : default;

        /// <summary>
        /// The date of the topmost (most recent) Received header, the text after its last ';',
        /// in local time; default(DateTime) when there is none or it can't be read.
        /// </summary>
        public DateTime DateReceived
        {
            get
            {
                var received = _message.Headers.FirstOrDefault(h => h.Id == HeaderId.Received)?.Value;
                if (received == null)
                    return default;

                var date = received.Substring(received.LastIndexOf(';') + 1).Trim();
                return DateUtils.TryParse(date, out var value) ? value.LocalDateTime : default;
            }
        }

        /// <summary>The Message-ID in angle brackets, null when absent.</summary>
        public string? MessageID => _message.MessageId is { } id ? "<" + id + ">" : null;

        /// <summary>The In-Reply-To ids, each in angle brackets, separated by spaces; "" when absent.</summary>
        public string InReplyTo
        {
            get
            {
                var value = _message.Headers[HeaderId.InReplyTo];
                if (value == null)
                    return string.Empty;

                return string.Join(" ", MimeUtils.EnumerateReferences(value).Select(id => "<" + id + ">"));
            }
        }

        public HeaderCollection Headers => new HeaderCollection(_message.Headers);

        /// <summary>
        /// Sets the plain-text body from the HTML body, so that <see cref="BodyPlainText"/> returns
        /// the converted text afterwards. Does nothing when there is no HTML body.
        /// </summary>
        public void ConvertHtmlToPlainText()
        {
            if (_message.HtmlBody is { } html)
                _convertedPlainText = NUglify.Uglify.HtmlToText(html, NUglify.Html.HtmlToTextOptions.KeepStructure).Code;
        }
    }

    /// <summary>Settings nested in a message (<see cref="MailMessage.Parser"/>, <see cref="MailMessage.Builder"/>).</summary>
    public class MessageSettings
    {
        public HtmlToPlainAutoConvert HtmlToPlainMode { get; set; } = HtmlToPlainAutoConvert.Never;
    }

    /// <summary>The sender address(es) of a message.</summary>
    public class EmailAddress
    {
        private readonly InternetAddressList _list;

        internal EmailAddress(InternetAddressList list) => _list = list;

        /// <summary>The formatted address, "" when absent.</summary>
        public string AsString => _list.ToString();
    }

    /// <summary>A list of addresses (To, Cc, Bcc, Reply-To).</summary>
    public class EmailAddressCollection
    {
        private readonly InternetAddressList _list;

        internal EmailAddressCollection(InternetAddressList list) => _list = list;

        /// <summary>The formatted list, "" when empty.</summary>
        public string AsString => _list.ToString();
    }

    /// <summary>The headers of a message.</summary>
    public class HeaderCollection
    {
        private readonly HeaderList _headers;

        internal HeaderCollection(HeaderList headers) => _headers = headers;

        public bool Contains(string name) => _headers.Contains(name);

        /// <summary>The value of the first header with this name, null when absent.</summary>
        public string? this[string name] => _headers[name];
    }
}
