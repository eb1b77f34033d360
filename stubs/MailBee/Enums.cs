// Stand-in for MailBee.NET (a commercial library that no package registry serves), written on
// MimeKit. It holds only the members this project calls.

namespace MailBee.Mime
{
    /// <summary>When HTML is turned into plain text automatically. This stand-in never converts by itself.</summary>
    public enum HtmlToPlainAutoConvert
    {
        Never,
    }

    /// <summary>Priority of a message.</summary>
    public enum MailPriority
    {
        Highest,
        High,
        Normal,
        Low,
        Lowest,
    }
}

namespace MailBee.Security
{
    /// <summary>How a connection starts TLS.</summary>
    public enum SslStartupMode
    {
        OnConnect,
        UseStartTlsIfSupported,
        Manual,
    }
}
