using System.Net.Sockets;
using Jaldevo.GmailReceiver.Database;
using Jaldevo.GmailReceiver.Ini;
using Jaldevo.GmailReceiver.OAuth;
using Jaldevo.GmailReceiver.Types;

namespace Jaldevo.GmailReceiver.Tests;

/// <summary>
/// A mailbox folder served by the stand-in Google server, with the library pointed at it.
/// </summary>
public sealed class MailboxServer : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "mailbox-" + Guid.NewGuid().ToString("N"));

    public GoogleServer.GoogleServer Server { get; }

    public MailboxServer()
    {
        Directory.CreateDirectory(Folder);
        Server = new GoogleServer.GoogleServer(Folder);
        IniUtils.GetSettingInstance().GoogleServerUrl = Server.Url;
        var main = MainDatabase.GetInstance();
        if (!main.Loaded) main.Load();
    }

    public void AddMessage(string label, string id, string subject, DateTimeOffset date)
    {
        Directory.CreateDirectory(Path.Combine(Folder, label));
        File.WriteAllText(Path.Combine(Folder, label, id + ".eml"),
            $"From: sender@example.com\r\nTo: alice@example.com\r\nSubject: {subject}\r\nDate: {date:ddd, dd MMM yyyy HH:mm:ss} +0000\r\n" +
            $"Message-ID: <{id}@example.com>\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nBody of {subject}\r\n");
    }

    public MailAccount SignIn(string email, string jaldevoId) => new GmailApi().Authorize(email, jaldevoId, Browse);

    /// <summary>
    /// Plays the browser: requests the authorization URL and follows its redirect to the
    /// library's loopback listener, waiting for that listener to start.
    /// </summary>
    public static void Browse(string url)
    {
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
        var callback = client.Send(new HttpRequestMessage(HttpMethod.Get, url)).Headers.Location!;
        for (var attempt = 0; attempt < 50; attempt++)
        {
            try
            {
                client.Send(new HttpRequestMessage(HttpMethod.Get, callback));
                return;
            }
            catch (HttpRequestException e) when (e.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionRefused })
            {
                Thread.Sleep(100);
            }
            catch (HttpRequestException)
            {
                // The listener closes the connection once it has read the code.
                return;
            }
        }
    }

    public void Dispose()
    {
        IniUtils.GetSettingInstance().GoogleServerUrl = string.Empty;
        Server.Dispose();
    }
}
