/*
 * Drives GmailMessageSynchronizer end to end against the local mailbox server from MailboxServer.
 * A test writes .eml files into label folders, SetUpAccount signs in and registers the account,
 * and the synchronizer then runs on its own task while the test polls both databases. xUnit builds
 * a fresh mailbox folder and server for each test, and Dispose clears the server URL setting.
 * Outcomes are read as the account status in the main database: Idle after a normal run, Expired
 * after a revoked token, Error after a server failure.
 */
using Jaldevo.GmailReceiver.Database;
using Jaldevo.GmailReceiver.OAuth;
using Jaldevo.GmailReceiver.Record;
using Jaldevo.GmailReceiver.Types;
using Xunit;

namespace Jaldevo.GmailReceiver.Tests;

public class SynchronizerTests : IDisposable
{
    private readonly MailboxServer mailbox = new();
    private readonly MainDatabase main = MainDatabase.GetInstance();

    public void Dispose() => mailbox.Dispose();

    /// <summary>
    /// Signs the account in, syncs its folder list and makes INBOX its only receivable folder,
    /// as the program's CreateAccount and SelectReceivableFolders do.
    /// </summary>
    private (GmailMessageSynchronizer, GmailDatabase) SetUpAccount(string email)
    {
        var account = mailbox.SignIn(email, "u1");
        var database = GmailDatabase.CreateDatabase(email, "u1");
        // The file path from CreateDatabase is copied to the account before its record is stored
        // in the main database.
        account.DataFilePath = database.DataFilePath;
        main.InsertAccountRecord(account.ToRecord());
        database.SyncFolders(new GmailApi().GetLabels(account).Select(l => l.ToFolderRecord()).ToList());
        var folders = database.GetFolderRecords();
        folders.ForEach(f => f.Receivable = f.ServerSid == "INBOX");
        database.UpdateFolders(folders);
        // The synchronizer is looked up by address and id only after the account record and
        // receivable folders are stored.
        return (GmailMessageSynchronizer.GetSynchronizer(email, "u1")!, database);
    }

    private static void WaitUntil(Func<bool> condition)
    {
        // Polls up to 200 times at 50 ms, about ten seconds, then checks once more so a timeout
        // fails with the condition still false.
        for (var i = 0; i < 200 && !condition(); i++)
            Thread.Sleep(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task ReceivesTheReceivableFoldersMailAndStopsIdle()
    {
        var sent = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(-1).AddHours(9));
        mailbox.AddMessage("INBOX", "in1", "first", sent);
        mailbox.AddMessage("INBOX", "in2", "second", sent.AddHours(1));
        // Sixty days older than the rest, it is expected to be skipped by age; the Work message is
        // skipped because only INBOX is receivable.
        mailbox.AddMessage("INBOX", "tooold", "too old", sent.AddDays(-60));
        mailbox.AddMessage("Work", "work1", "not receivable", sent);
        var (synchronizer, database) = SetUpAccount("receive@example.com");

        synchronizer.StartSynchronize();
        // Both the count and the Idle status are awaited, since messages can be stored before the
        // run ends.
        WaitUntil(() => database.GetAllMessages().Count == 2 && main.GetAccountStatus("receive@example.com", "u1") == AccountStatus.Idle);

        var messages = database.GetAllMessages().OrderBy(m => m.ServerSid).ToList();
        Assert.Equal(new[] { "in1", "in2" }, messages.Select(m => m.ServerSid));
        Assert.Equal("first", messages[0].Subject);
        Assert.Contains("sender@example.com", messages[0].From);
        Assert.Equal("Body of first", messages[0].PlainText.Trim());
        Assert.Equal(sent.ToUnixTimeMilliseconds(), messages[0].SendDate);
        // A PageToken property with a value is stored for the next run.
        Assert.NotNull(database.QueryAsReadOnly<GmailPropertyRecord>("SELECT * FROM GmailPropertyRecord WHERE Name = ?", "PageToken").Single().Value);

        mailbox.AddMessage("INBOX", "in3", "third", sent.AddHours(2));
        synchronizer.StartSynchronize();
        // The count must land on exactly 3, so the second run adds the new message without storing
        // the first two again.
        WaitUntil(() => database.GetAllMessages().Count == 3);
        Assert.Equal(new[] { "in1", "in2", "in3" }, database.GetAllMessages().Select(m => m.ServerSid).Order());

        synchronizer.StopSynchronize();
        // Waiting on the receiving task with a timeout ensures the stop has finished before the
        // status is checked.
        await synchronizer._receivingTask!.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(AccountStatus.Idle, main.GetAccountStatus("receive@example.com", "u1"));
    }

    [Fact]
    public async Task ARevokedTokenLeavesTheAccountExpired()
    {
        mailbox.AddMessage("INBOX", "in1", "first", DateTimeOffset.UtcNow.AddDays(-1));
        var (synchronizer, database) = SetUpAccount("revoked@example.com");
        // The token is revoked after setup, so the run ends Expired and stores no message.
        new GmailApi().RevokeToken(main.GetAccountRecord("revoked@example.com", "u1").ToMailAccount()!);

        synchronizer.StartSynchronize();

        await synchronizer._receivingTask!.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(AccountStatus.Expired, main.GetAccountStatus("revoked@example.com", "u1"));
        Assert.Empty(database.GetAllMessages());
    }

    [Fact]
    public async Task AServerFailureLeavesTheAccountInError()
    {
        mailbox.AddMessage("INBOX", "in1", "first", DateTimeOffset.UtcNow.AddDays(-1));
        var (synchronizer, database) = SetUpAccount("failing@example.com");
        var inbox = database.GetFolderRecords().Single(f => f.ServerSid == "INBOX");
        // A page token the server does not accept makes the fetch fail, which puts the account
        // into Error.
        inbox.PageToken = "not-a-page";
        database.UpdateFolders(new List<GmailFolderRecord> { inbox });

        synchronizer.StartSynchronize();
        WaitUntil(() => main.GetAccountStatus("failing@example.com", "u1") == AccountStatus.Error);

        synchronizer.StopSynchronize();
        await synchronizer._receivingTask!.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
