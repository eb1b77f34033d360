/*
 * Keeps one synchronizer per account key in a static dictionary guarded by a lock, and each
 * synchronizer runs a background polling loop that pulls Gmail messages into that account's Gmail
 * database. GetSynchronizer creates and registers an instance on first request. StartSynchronize
 * cancels any earlier run, records the sync start time under the "PageToken" property, then enters
 * Receive. Receive fetches one page per receivable folder on each pass, stores the new messages
 * together with that folder's next page token, and reports status to the main database.
 * StopSynchronize cancels the token and resets the status; RemoveSynchronizer and
 * StopAllSynchronizer call it under the same lock.
 */
using Jaldevo.GmailReceiver.Common;
using Jaldevo.GmailReceiver.Database;
using Jaldevo.GmailReceiver.Ini;
using Jaldevo.GmailReceiver.OAuth;
using Jaldevo.GmailReceiver.Record;
using Jaldevo.GmailReceiver.Types;
using Jaldevo.GmailReceiver.Utils;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jaldevo.GmailReceiver
{
    /// <summary>
    /// Gmail同期処理スレッド クラス
    /// </summary>
    public class GmailMessageSynchronizer
    {
        #region 静的メンバ

        /// <summary>
        /// 同期処理中のメールアカウント管理用リスト エイリアス
        /// </summary>
        /// <remarks>
        /// キー：メールアカウントキー（メールアドレス＋ユーザーID）
        /// </remarks>
        private static readonly Dictionary<string, GmailMessageSynchronizer>
            s_synchronizerList = new();

        /// <summary>
        /// 同期処理オブジェクトを取得
        /// </summary>
        /// <param name="email">メールアドレス</param>
        /// <param name="jaldevoId">ユーザーID</param>
        /// <returns>同期処理オブジェクト</returns>
        /// <remarks>
        /// 同期処理オブジェクトがなければ、新しい同期処理オブジェクトを作成する。
        /// </remarks>
        public static GmailMessageSynchronizer? GetSynchronizer(string email, string jaldevoId)
        {
            GmailMessageSynchronizer? synchronizer;

            var accountKey = AccountUtils.GetAccountKey(email, jaldevoId);

            lock (s_synchronizerList)
            {
                // An empty email or user ID returns null without registering anything, so callers
                // must handle null.
                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(jaldevoId))
                    return null;

                // Lookup and creation both happen inside the lock, so two concurrent callers for
                // the same account get the same instance; the constructor also runs while the lock
                // is held.
                if (!s_synchronizerList.TryGetValue(accountKey, out synchronizer))
                {
                    synchronizer = new GmailMessageSynchronizer(email, jaldevoId);
                    s_synchronizerList.Add(accountKey, synchronizer);
                }

                return synchronizer;
            }
        }

        /// <summary>
        /// 同期処理オブジェクトを削除
        /// </summary>
        /// <param name="email">メールアドレス</param>
        /// <param name="jaldevoId">ユーザーID</param>
        /// <remarks>
        /// ゴースト同期を防ぐため、古い同期処理オブジェクトを停止して削除する。
        /// </remarks>
        public static void RemoveSynchronizer(string email, string jaldevoId)
        {
            var accountKey = AccountUtils.GetAccountKey(email, jaldevoId);

            lock (s_synchronizerList)
            {
                if (s_synchronizerList.TryGetValue(accountKey, out GmailMessageSynchronizer? synchronizer))
                {
                    // The instance is stopped before it is dropped, so its loop ends; a later
                    // GetSynchronizer builds a fresh instance that re-reads the account record.
                    synchronizer.StopSynchronize();
                    s_synchronizerList.Remove(accountKey);
                }
            }
        }

        /// <summary>
        /// すべて同期処理オブジェクトを停止
        /// </summary>
        public static void StopAllSynchronizer()
        {
            // Iterates the shared dictionary under the lock that GetSynchronizer and
            // RemoveSynchronizer use.
            lock (s_synchronizerList)
            {
                // Entries stay in the dictionary and only their loops are cancelled, so the same
                // instances can be started again later.
                foreach (GmailMessageSynchronizer synchronizer in s_synchronizerList.Values)
                {
                    synchronizer.StopSynchronize();
                }
            }
        }

        #endregion

        #region フィールド

        /// <summary>
        /// The account is read once in the constructor, so later changes to its record, such as the
        /// polling interval, are seen only after the instance is removed and recreated.
        /// </summary>
        private MailAccount _account;

        /// <summary>
        /// Gmailメールデータベース
        /// </summary>
        private GmailDatabase _database;

        /// <summary>
        /// メインデータベースインスタンス
        /// </summary>
        private MainDatabase _mainDatabase => MainDatabase.GetInstance();

        /// <summary>
        /// 非同期処理中断用トークンソース
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource = null;

        /// <summary>
        /// 受信処理タスク
        /// </summary>
        internal Task? _receivingTask = null;

        /// <summary>
        /// Name of the GmailPropertyRecord row where StartSynchronize stores the sync start time as
        /// a Unix time string.
        /// </summary>
        const string kLastPageToken = "PageToken";

        #endregion

        #region コンストラクタ

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="email">メールアドレス</param>
        /// <param name="jaldevoId">ユーザーID</param>
        private GmailMessageSynchronizer(string email, string jaldevoId)
        {

            // The account record is fetched once here, and the Gmail database is chosen from the
            // account built from it.
            _account = _mainDatabase.GetAccountRecord(email, jaldevoId).ToMailAccount();
            _database = GmailDatabase.GetDatabase(_account);
        }
        #endregion

        #region 関数

        #region 共通

        /// <summary>
        /// 同期処理を開始
        /// </summary>
        public void StartSynchronize()
        {
            // Cancelling the previous source first makes any running loop end at its next check,
            // so a restart does not leave two loops polling the same account; the old task is not
            // awaited.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new();
            var token = _cancellationTokenSource.Token;

            // With SyncDays at 30, the window starts at the local time 30 days ago; below, that
            // time is converted to UTC Unix time.
            var startTime = DateTime.Now.AddDays(-IniUtils.GetSettingInstance().SyncDays);

            // Fire-and-forget. Exceptions from the database work are not observed by the caller;
            // after recording the start time the task receives until the new token is cancelled.
            _receivingTask = Task.Run(() =>
            {
                _database.RunInTransaction((conn) =>
                {
                    // Inserts the row the first time and overwrites it afterwards, so repeated
                    // starts update the same row instead of adding another.
                    var pageTokenRecord = conn.Table<GmailPropertyRecord>().Where((prop) => prop.Name == kLastPageToken).FirstOrDefault();
                    if (pageTokenRecord == null)
                        conn.Execute("INSERT INTO GmailPropertyRecord (Name, Value) VALUES (?, ?);", kLastPageToken, TimeConversions.UtcTimeToUnix(startTime.ToUniversalTime()).Int64ToString());
                    else
                        conn.Execute("UPDATE GmailPropertyRecord SET Value = ? WHERE Name = ?;", TimeConversions.UtcTimeToUnix(startTime.ToUniversalTime()).Int64ToString(), kLastPageToken);
                });

                Receive(startTime, token);
            });
        }

        /// <summary>
        /// 受信処理: 受信対象フォルダのメールを開始時刻以降から受信し、間隔をおいて繰り返す
        /// </summary>
        private void Receive(DateTime startTime, CancellationToken token)
        {
            var api = new GmailApi();
            // The loop repeats after waiting PollingIntervalMinutes on the token and ends when
            // that wait returns true; a pass that fails with a general error is retried after the
            // same wait.
            do
            {
                try
                {
                    // Status is Receiving while a pass runs and Idle when it completes; an
                    // exception leaves it at Error or Expired instead.
                    _mainDatabase.UpdateAccountStatus(_account.Email, _account.JaldevoId, AccountStatus.Receiving);
                    foreach (var folder in _database.GetFolderRecords().Where(f => f.Receivable))
                    {
                        // Cancellation is checked only between folders, so a stop takes effect
                        // after the current folder's page has been saved.
                        if (token.IsCancellationRequested)
                            break;

                        // Stored IDs are re-read for each folder, so messages saved for an earlier
                        // folder in the same pass are included in what GetMessages receives.
                        var storedIds = _database.QueryAsReadOnly<GmailMessageRecord>("SELECT ServerSid FROM GmailMessageRecord").Select(m => m.ServerSid).ToList();
                        var (messages, nextPageToken) = api.GetMessages(_account, storedIds, folder.PageToken, folder.ServerSid, startTime);

                        // The folder's next page is where the following pass goes on; after the
                        // last page it starts again from the newest.
                        _database.RunInTransaction(conn =>
                        {
                            foreach (var message in messages)
                                conn.InsertOrIgnoreDuplication(message.ToMessageRecord());
                            // The next page token is written in the same transaction as the page's
                            // messages.
                            folder.PageToken = nextPageToken;
                            conn.Update(folder);
                        });
                    }
                    _mainDatabase.UpdateAccountStatus(_account.Email, _account.JaldevoId, AccountStatus.Idle);
                }
                catch (MailLoginFailException ex)
                {
                    // An expired sign-in ends the loop for good by returning; receiving resumes
                    // only after StartSynchronize is called again.
                    Logger.Warn("Receiving stopped: sign-in expired.", ex);
                    _mainDatabase.UpdateAccountStatus(_account.Email, _account.JaldevoId, AccountStatus.Expired);
                    return;
                }
                catch (Exception ex)
                {
                    Logger.Error("Receiving failed.", ex);
                    // Other errors record their message on the account, and the loop keeps
                    // running.
                    _mainDatabase.UpdateAccountStatus(_account.Email, _account.JaldevoId, AccountStatus.Error, ex.Message);
                }
            }
            while (!token.Wait(TimeSpan.FromMinutes(_account.PollingIntervalMinutes)));
        }

        /// <summary>
        /// 同期処理を中断
        /// </summary>
        public void StopSynchronize()
        {
            // Cancel only signals the token; a pass already under way finishes its current folder
            // before the loop notices.
            _cancellationTokenSource?.Cancel();

            // 現在の状態が「無効」でなければ、ステータスを正常にする
            if (_mainDatabase.GetAccountStatus(_account.Email, _account.JaldevoId) != AccountStatus.Inactive)
            {
                // The empty string clears any error message left by a failed pass.
                _mainDatabase.UpdateAccountStatus(_account.Email, _account.JaldevoId, AccountStatus.Idle, "");
            }
        }

        #endregion

        #endregion
    }
}
