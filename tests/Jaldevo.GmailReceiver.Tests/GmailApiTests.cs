/*
 * Drives GmailApi end to end against a local mailbox server. The tests sign in and check that the
 * OAuth token is stored in MainDatabase under the address the server reports, then list labels and
 * messages. They also check that calls fail with MailLoginFailException once a token is revoked,
 * whether through GmailApi or directly on the server. xUnit builds a fresh MailboxServer for each
 * test and disposes it afterwards.
 */
using Google.Apis.Auth.OAuth2.Responses;
using Jaldevo.GmailReceiver.Common;
using Jaldevo.GmailReceiver.Database;
using Jaldevo.GmailReceiver.OAuth;
using Jaldevo.GmailReceiver.Types;
using Xunit;

namespace Jaldevo.GmailReceiver.Tests;

public class GmailApiTests : IDisposable
{
    private readonly MailboxServer mailbox = new();

    public void Dispose() => mailbox.Dispose();

    [Fact]
    public async Task AuthorizeSignsTheAddressInAndStoresItsToken()
    {
        var account = mailbox.SignIn("alice@example.com", "u1");

        Assert.Equal("alice@example.com", account.Email);
        Assert.Equal("u1", account.JaldevoId);
        Assert.Equal(MailAccountType.Gmail, account.AccountType);
        var token = await MainDatabase.GetInstance().GetAsync<TokenResponse>("alice@example.com");
        Assert.False(string.IsNullOrEmpty(token!.RefreshToken));

        // The browser signs another Google account in than the one requested.
        var other = new GmailApi().Authorize("c@example.com", "u1", url => MailboxServer.Browse(url.Replace("c%40example.com", "other%40example.com")));

        Assert.Equal("other@example.com", other.Email);
        Assert.NotNull(await MainDatabase.GetInstance().GetAsync<TokenResponse>("other@example.com"));
        Assert.Null(await MainDatabase.GetInstance().GetAsync<TokenResponse>("c@example.com"));
    }

    [Fact]
    public void GetLabelsReturnsTheMailboxLabels()
    {
        mailbox.AddMessage("INBOX", "i1", "hello", DateTimeOffset.UtcNow);
        mailbox.AddMessage("Work", "w1", "plan", DateTimeOffset.UtcNow);
        var account = mailbox.SignIn("labels@example.com", "u1");

        var labels = new GmailApi().GetLabels(account);

        Assert.Equal(new[] { "INBOX", "Work" }, labels.Select(l => l.Name).Order());
    }

    [Fact]
    public void GetMessagesReturnsRawMessagesOfALabelAfterADateLeavingOutExcludedIds()
    {
        var now = DateTimeOffset.UtcNow;
        mailbox.AddMessage("INBOX", "new1", "new one", now.AddDays(-1));
        mailbox.AddMessage("INBOX", "new2", "new two", now.AddDays(-2));
        mailbox.AddMessage("INBOX", "stored", "stored", now.AddDays(-3));
        mailbox.AddMessage("INBOX", "old", "old", now.AddDays(-40));
        mailbox.AddMessage("Work", "work", "other label", now.AddDays(-1));
        var account = mailbox.SignIn("messages@example.com", "u1");

        // Here "stored" is excluded and the cutoff is ten days back. "old" (40 days) falls before
        // the cutoff, "work" carries another label and "stored" is left out, so new1 and new2
        // remain, newest first. Both fit one page, so there is no next token.
        var (messages, nextPageToken) = new GmailApi().GetMessages(account, new List<string> { "stored" }, null, "INBOX", DateTime.Today.AddDays(-10));

        Assert.Equal(new[] { "new1", "new2" }, messages.Select(m => m.Id));
        Assert.Equal("new one", messages[0].ToMessageRecord().Subject);
        Assert.Null(nextPageToken);
    }

    [Fact]
    public async Task RevokeTokenRemovesItAndLaterCallsFailToLogIn()
    {
        var account = mailbox.SignIn("revoke@example.com", "u1");
        var api = new GmailApi();

        api.RevokeToken(account);

        Assert.Null(await MainDatabase.GetInstance().GetAsync<TokenResponse>("revoke@example.com"));
        Assert.Throws<MailLoginFailException>(() => api.GetLabels(account));
    }

    [Fact]
    public async Task ATokenTheServerNoLongerTakesFailsToLogIn()
    {
        var account = mailbox.SignIn("expired@example.com", "u1");
        var token = await MainDatabase.GetInstance().GetAsync<TokenResponse>("expired@example.com");
        using (var client = new HttpClient())
        {
            (await client.PostAsync(mailbox.Server.Url + "revoke?token=" + Uri.EscapeDataString(token!.RefreshToken), null)).EnsureSuccessStatusCode();
        }

        Assert.Throws<MailLoginFailException>(() => new GmailApi().GetLabels(account));
    }

    [Fact]
    public void ADeniedAuthorizationThrows()
    {
        // With this set, the server redirects with error=access_denied, which becomes the
        // exception message.
        mailbox.Server.DenyAuthorization = true;

        var error = Assert.Throws<AuthenticationException>(() => mailbox.SignIn("denied@example.com", "u1"));
        Assert.Equal("access_denied", error.Message);
    }
}
