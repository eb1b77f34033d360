/*
 * Runs account tasks in a window: adding a Gmail account through sign-in in an embedded WebView2,
 * deleting it, re-authorizing it, syncing its labels into folder records and setting which folders
 * receive mail. Each task-id method goes through ExecuteTask, which stores the running task in
 * currentTask, writes one completion row through SetCompletedTask and then clears currentTask.
 * Window_Closing reads that shared state to record a task cut short by closing. Blocking database
 * and API calls run inside Task.Run, while control visibility is changed on the window's thread.
 * Authorization callbacks come back through AppDispatcher, and a one-second timer calls Exit once
 * the watched process is gone.
 */
using Google.Apis.Gmail.v1;
using MailBee.Mime;
using Microsoft.Web.WebView2.Wpf;
using Jaldevo.GmailReceiver;
using Jaldevo.GmailReceiver.App;
using Jaldevo.GmailReceiver.Database;
using Jaldevo.GmailReceiver.OAuth;
using Jaldevo.GmailReceiver.Record;
using Jaldevo.GmailReceiver.Types;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace MeltaTix
{
    /// <summary>
    /// MainWindow.xaml に対するインタラクション ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Only Exit sets this, so until then every Close call, including those in CreateAccount
        /// and RefreshGmailToken, is cancelled by Window_Closing and merely hides the window.
        /// </summary>
        private bool isRealClose;
        /// <summary>
        /// Lets ContentRendered start the WebView2 initialization once; InitializeWebView also
        /// caches the task itself.
        /// </summary>
        private bool webviewInitialized;
        // The one WebView2 initialization, started by ContentRendered or the first navigation.
        private Task webviewInitialization;
        /// <summary>
        /// Holds (email, taskId) only while ExecuteTask runs; for FillJaldevoId the email slot
        /// holds the whole comma-separated string.
        /// </summary>
        private (string, string)? currentTask;
        // The id of the task that Window_Closing recorded as interrupted.
        private string interruptedTaskId;
        /// <summary>
        /// A System.Timers timer raises Elapsed on a pool thread, which is why the handler sends
        /// Exit through AppDispatcher.
        /// </summary>
        private Timer processCheckTimer;

        /// <summary>
        /// Looked up through GetInstance on every access rather than held in a field.
        /// </summary>
        private MainDatabase MainDatabase => MainDatabase.GetInstance();

        public MainWindow()
        {
            InitializeComponent();

            processCheckTimer = new Timer(1000);
            processCheckTimer.Elapsed += ProcessCheckTimer_Elapsed;
            processCheckTimer.Enabled = true;

            // The task is discarded; DeleteOverDateTask catches and logs its own failure, so
            // construction neither waits for the purge nor throws from it.
            _ = DeleteOverDateTask();
        }

        /// <summary>
        /// Watchdog: once no process named Jaldevo.GmailReceiver exists in this user's session,
        /// this helper shuts itself down. Filtering by SessionId keeps another logged-on user's
        /// instance from keeping this one alive.
        /// </summary>
        private void ProcessCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var sessionId = Process.GetCurrentProcess().SessionId;
            var parentProcessRunning = Process.GetProcessesByName("Jaldevo.GmailReceiver").Any(p => p.SessionId == sessionId);
            if (!parentProcessRunning)
            {
                processCheckTimer.Stop();
                // Stopping the timer first keeps later ticks from queuing more Exit calls; Exit
                // calls Close, so it must run on the window's thread.
                AppDispatcher.InvokeAsync(() => Exit(), DispatcherPriority.Send);
            }
        }

        /// <summary>
        /// The finally block resets the browser and hides the window after both success and
        /// failure, because ExecuteTask records the error and returns instead of throwing.
        /// </summary>
        public async Task CreateAccount(string email, string jaldevoId, string taskId)
        {
            try
            {
                await ExecuteTask(email, jaldevoId, taskId, async () =>
                {
                    this.TbProgress.Visibility = System.Windows.Visibility.Hidden;
                    this.oauthWebBrowser.Visibility = System.Windows.Visibility.Visible;

                    var gmailAccount = await AddNewAccount(email, jaldevoId);

                    this.oauthWebBrowser.Visibility = System.Windows.Visibility.Hidden;
                    this.TbProgress.Visibility = System.Windows.Visibility.Visible;
                    this.TbProgress.Text = "フォルダを同期しています...";

                    await Task.Run(() =>
                    {
                        var gmailFolders = new GmailApi().GetLabels(gmailAccount);
                        var gmailDatabase = GmailDatabase.GetDatabase(gmailAccount);
                        gmailDatabase.InsertFolders(gmailFolders.Select(l => l.ToFolderRecord()).ToList());
                        // The status is set to Idle with an empty message only after the labels
                        // are stored as folders.
                        MainDatabase.UpdateAccountStatus(gmailAccount.Email, jaldevoId, AccountStatus.Idle, "");
                    });

                    this.TbProgress.Text = "アカウントの登録が完了しました。";
                });
            }
            finally
            {
                // Navigating to about:blank clears the sign-in page, so the next task does not
                // show it.
                this.oauthWebBrowser.Source = new Uri("about:blank");
                Close();
            }
        }

        /// <summary>
        /// Throws, with a message that ExecuteTask stores as the error text, when the address is
        /// already registered or when the signed-in address differs from the requested one.
        /// </summary>
        private async Task<MailAccount> AddNewAccount(string email, string jaldevoId)
        {
            var api = new GmailApi();
            return await Task.Run(() =>
            {
                // This check comes before authorization, so a registered address never opens the
                // sign-in page.
                if (MainDatabase.GetAccountRecord(email, jaldevoId) != null)
                    throw new Exception("このメールアドレスは既に登録されています。");

                // The callback receives the sign-in URL on the worker thread; it dispatches to the
                // window's thread and awaits InitializeWebView before setting Source.
                var account = api.Authorize(email, jaldevoId, requestUrl =>
                {
                    AppDispatcher.InvokeAsync(async () => { await InitializeWebView(); this.oauthWebBrowser.Source = new Uri(requestUrl); }, DispatcherPriority.Send);
                }, null);

                // string.Equals is ordinal and case-sensitive here, so asking for "User@x" and
                // signing in as "user@x" is rejected.
                if (!string.Equals(email, account.Email))
                    throw new Exception("認証されたメールアドレスが指定されたメールアドレスと一致しません。");

                // The store is created only after both checks pass, so a refused sign-in leaves no
                // store and no account record.
                var gmailDatabase = GmailDatabase.CreateDatabase(email, jaldevoId);
                // The message store's path is copied onto the account before insertion so the stored
                // account record points to its store.
                account.DataFilePath = gmailDatabase.DataFilePath;
                MainDatabase.InsertAccountRecord(account.ToRecord());
                return account;
            });
        }

        /// <summary>
        /// Steps run in this order: stop and remove the synchronizer, remove the message store,
        /// revoke the token, delete the account record.
        /// </summary>
        public async Task DeleteAccount(string email, string jaldevoId, string taskId)
        {
            await ExecuteTask(email, jaldevoId, taskId, async () =>
            {
                await Task.Run(() =>
                {
                    GmailMessageSynchronizer.RemoveSynchronizer(email, jaldevoId);
                    GmailDatabase.RemoveDatabase(email, jaldevoId);

                    // The record is read after the store is removed; when it is missing,
                    // revocation is skipped but DeleteAccount is still called.
                    var gmailAccountInfo = MainDatabase.GetAccountRecord(email, jaldevoId);
                    var account = gmailAccountInfo != null ? gmailAccountInfo.ToMailAccount() : null;

                    if (account != null)
                        new GmailApi().RevokeToken(account);

                    MainDatabase.DeleteAccount(email, jaldevoId);
                });
            });
        }

        /// <summary>
        /// This method does not go through ExecuteTask, so it writes no completion row and its
        /// exceptions reach the caller. For example, "3, 5,,7" gives [3, 5, 7]: folders with
        /// RecordId 3, 5 or 7 become receivable and every other folder does not. A non-numeric
        /// entry throws FormatException before the store is read.
        /// </summary>
        public async Task SelectReceivableFolders(string email, string jaldevoId, string folderIdCommaString)
        {
            var folderIdList = folderIdCommaString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(c => Convert.ToInt32(c.Trim())).ToList();
            // An empty string or one made only of commas returns here and leaves every stored flag
            // unchanged.
            if (!folderIdList.Any()) return;

            await Task.Run(() =>
            {
                var gmailDatabase = GmailDatabase.GetDatabase(MainDatabase.GetAccountRecord(email, jaldevoId).ToMailAccount());
                var gmailFolders = gmailDatabase.GetFolderRecords();
                gmailFolders.ForEach(f => f.Receivable = folderIdList.Contains(f.RecordId));
                gmailDatabase.UpdateFolders(gmailFolders);
            });
        }

        /// <summary>
        /// The synchronizer is removed before the task, so reception stays stopped during
        /// re-authorization and resumes only when ExecuteTask returns true.
        /// </summary>
        public async Task RefreshGmailToken(string email, string jaldevoId, string taskId)
        {
            GmailMessageSynchronizer.RemoveSynchronizer(email, jaldevoId);
            try
            {
                var result = await ExecuteTask(email, jaldevoId, taskId, async () =>
                {
                    this.TbProgress.Visibility = System.Windows.Visibility.Hidden;
                    this.oauthWebBrowser.Visibility = System.Windows.Visibility.Visible;

                    await Task.Run(() =>
                    {
                        var api = new GmailApi();
                        var gmailAccountInfo = MainDatabase.GetAccountRecord(email, jaldevoId);
                        var gmailAccount = gmailAccountInfo.ToMailAccount();
                        // The old token is revoked before the new sign-in, so a failed or
                        // mismatched sign-in leaves the record unchanged, holding the revoked
                        // token.
                        api.RevokeToken(gmailAccount);

                        gmailAccount = api.Authorize(email, jaldevoId, requestUrl =>
                        {
                            AppDispatcher.InvokeAsync(async () => { await InitializeWebView(); this.oauthWebBrowser.Source = new Uri(requestUrl); }, DispatcherPriority.Send);
                        }, null);

                        // As in AddNewAccount, another signed-in address is refused, so the record
                        // keeps its own mailbox.
                        if (!string.Equals(email, gmailAccount.Email))
                            throw new Exception("認証されたメールアドレスが指定されたメールアドレスと一致しません。");

                        // The store path comes from the existing record, so re-authorization keeps
                        // the same message store.
                        gmailAccount.DataFilePath = gmailAccountInfo.DbFilePath;
                        var newAccountInfo = gmailAccount.ToRecord();
                        // The previous row and status are kept, because the new record built from
                        // the re-authorized account would otherwise replace them.
                        newAccountInfo.RecordId = gmailAccountInfo.RecordId;
                        newAccountInfo.Status = gmailAccountInfo.Status;
                        MainDatabase.UpdateAccountRecord(newAccountInfo);
                    });

                    this.TbProgress.Visibility = System.Windows.Visibility.Visible;
                    this.oauthWebBrowser.Visibility = System.Windows.Visibility.Hidden;
                });

                // ExecuteTask returns false only when the task threw, so reception restarts only
                // after a successful re-authorization.
                if (result)
                    StartReceiving(email, jaldevoId);
            }
            finally
            {
                this.oauthWebBrowser.Source = new Uri("about:blank");
                Close();
            }
        }

        /// <summary>
        /// Fetches the current labels and passes them to SyncFolders; unlike CreateAccount, it does
        /// not change the account status.
        /// </summary>
        public async Task SynchronizeFolderList(string email, string jaldevoId, string taskId)
        {
            await ExecuteTask(email, jaldevoId, taskId, async () =>
            {
                await Task.Run(() =>
                {
                    var gmailAccount = MainDatabase.GetAccountRecord(email, jaldevoId).ToMailAccount();
                    var gmailDatabase = GmailDatabase.GetDatabase(gmailAccount);
                    var gmailFolders = new GmailApi().GetLabels(gmailAccount);
                    gmailDatabase.SyncFolders(gmailFolders.Select(l => l.ToFolderRecord()).ToList());
                }
                );
            });
        }

        public void StopReceiving(string email, string jaldevoId)
        {
            // Returns silently when GetSynchronizer finds none for this account; neither
            // StopReceiving nor StartReceiving records a task.
            var receiver = GmailMessageSynchronizer.GetSynchronizer(email, jaldevoId);
            if (receiver == null) return;
            receiver.StopSynchronize();
        }

        public void StartReceiving(string email, string jaldevoId)
        {
            var receiver = GmailMessageSynchronizer.GetSynchronizer(email, jaldevoId);
            if (receiver == null) return;
            receiver.StartSynchronize();
        }

        /// <summary>
        /// StringSplitOptions.None keeps empty entries, so "a@x,,b@x" passes three addresses, one
        /// of them empty. The completion row stores the whole string as its email.
        /// </summary>
        public async Task FillJaldevoId(string emailCommaString, string jaldevoId, string taskId)
        {
            await ExecuteTask(emailCommaString, jaldevoId, taskId, async () =>
            {
                await Task.Run(() =>
                {
                    var emailList = emailCommaString.Split(new[] { ',' }, StringSplitOptions.None);
                    MainDatabase.FillJaldevoId(emailList, jaldevoId);
                });
            });
        }

        /// <summary>
        /// Synchronizers stop before the flag is set, so the following Close passes through
        /// Window_Closing without being cancelled.
        /// </summary>
        public void Exit()
        {
            GmailMessageSynchronizer.StopAllSynchronizer();
            isRealClose = true;
            Close();
        }

        /// <summary>
        /// An async void handler returns at its first await, so e.Cancel has to be set before
        /// SetCompletedTask is awaited for the cancellation to count.
        /// </summary>
        private async void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (!isRealClose)
            {
                e.Cancel = true;
                Hide();
            }

            if (currentTask != null)
            {
                // Runs on every close attempt, including the hide path, so an in-flight task
                // interrupted by the user is recorded as an error rather than left without an
                // outcome; currentTask is cleared in ExecuteTask's finally, so a finished task is
                // not reported here, and ExecuteTask does not record a task reported here.
                interruptedTaskId = currentTask.Value.Item2;
                await SetCompletedTask(currentTask.Value.Item1, currentTask.Value.Item2, TaskResult.Error, "MeltaTixがユーザー操作によって終了されました。");
            }
        }

        private async void Window_ContentRendered(object sender, EventArgs e)
        {
            if (!webviewInitialized)
            {
                await InitializeWebView();
                webviewInitialized = true;
            }
        }

        // Setting Source before the initialization would start the control with another environment.
        private Task InitializeWebView() => webviewInitialization ??= oauthWebBrowser.Initialize();

        /// <summary>
        /// Runs one task and records its outcome exactly once: Done on success, Error with the
        /// exception message otherwise, unless the window's closing recorded it first. Exceptions
        /// are swallowed here; the return value tells callers whether to continue, as
        /// RefreshGmailToken does before restarting reception.
        /// </summary>
        private async Task<bool> ExecuteTask(string email, string jaldevoId, string taskId, Func<Task> taskAction)
        {
            // Set before the action runs, so a close during sign-in finds the task and records it.
            this.currentTask = (email, taskId);
            try
            {
                await taskAction();
                if (taskId != interruptedTaskId)
                    await SetCompletedTask(email, taskId, TaskResult.Done);
                return true;
            }
            catch (Exception ex)
            {
                // Shows the progress text again and hides the browser, so a failed sign-in does
                // not leave the page on screen.
                this.TbProgress.Visibility = System.Windows.Visibility.Visible;
                this.oauthWebBrowser.Visibility = System.Windows.Visibility.Hidden;
                if (taskId != interruptedTaskId)
                    await SetCompletedTask(email, taskId, TaskResult.Error, ex.Message);
            }
            finally
            {
                this.currentTask = null;
            }
            // Reached only through the catch block.
            return false;
        }

        /// <summary>
        /// The name is lower-cased when stored, giving "done" or "error".
        /// </summary>
        enum TaskResult { Done, Error }

        private async Task SetCompletedTask(string email, string taskId, TaskResult result, string message = "")
        {
            await Task.Run(() =>
            {
                MainDatabase.InsertCompletedTask(taskId, email, result.ToString().ToLower(), message);
            });
        }

        private async Task DeleteOverDateTask()
        {
            // Only a fixed message is logged; the exception itself is discarded.
            try
            {
                await Task.Run(() =>
                {
                    MainDatabase.DeleteOverDateTask();
                });
            }
            catch
            {
                Logger.Error("MainWindow", "DeleteOverDateTask", "期限切れタスクの削除に失敗しました。");
            }
        }
    }
}
