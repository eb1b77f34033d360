using System;
using System.Threading.Tasks;
using SQLite;

namespace Jaldevo.GmailReceiver.Database
{
    public abstract partial class BaseDatabase
    {
        private readonly object writeQueueLock = new();

        // Tail of this database's write queue; each queued write runs after the one before it.
        private Task writeQueue = Task.CompletedTask;

        // Runs execute on a pooled read connection, after every write queued before this call.
        public T ExecuteAsReadOnlyConnection<T>(Func<SQLiteConnection, T> execute)
        {
            Task queued;
            lock (this.writeQueueLock)
            {
                queued = this.writeQueue;
            }
            queued.Wait();

            using (var con = this.connector.WaitForConnection())
            {
                return execute(con);
            }
        }

        // Queues action to run in its own transaction and returns at once. The queue runs in
        // order, one write at a time; a failure is logged and the next write still runs.
        public void ExecuteAsync(Action<SQLiteConnection> action)
        {
            lock (this.writeQueueLock)
            {
                this.writeQueue = this.writeQueue.ContinueWith(_ =>
                {
                    try
                    {
                        this.RunInTransaction(action);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Database", nameof(ExecuteAsync));
                    }
                }, TaskScheduler.Default);
            }
        }

        // When on, this database's connections trace their SQL to Logger.Debug.
        public void LogForDebug(bool on)
        {
            this.connector.TraceSql = on;
        }
    }
}
