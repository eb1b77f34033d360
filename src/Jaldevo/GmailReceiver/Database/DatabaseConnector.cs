using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using SQLite;

namespace Jaldevo.GmailReceiver.Database;

/// <summary>
/// Класс "подключатель" к данным Jaldevo.GmailReceiver
/// </summary>
public class DatabaseConnector
{
    #region FIELDS
    private readonly string _dataFilePath;
    private readonly int _maxConnectionPoolSize;
    private readonly int? _cacheSize;            // размер кэша БД в страницах
    private readonly string _key;
    private bool _readConnectionsPrepared;
    private readonly object WriteConnectionLocker = new();
    private readonly Stack<ReadConnection> _connectionStack = new();
    #endregion FIELDS

    /// <summary>
    /// When true, every connection handed out traces its SQL to Logger.Debug.
    /// </summary>
    internal bool TraceSql { get; set; }

    private static readonly ConcurrentDictionary<string, DatabaseConnector> _connectors = new();

    /// <summary>
    /// Создает (либо возвращает существующий) <see cref="DatabaseConnector">подключатель</see>
    /// к файлу данных Jaldevo.GmailReceiver
    /// </summary>
    public static DatabaseConnector Get(string? dataFilePath, int? cacheSize = null)
    {
        // Null means the file is opened without encryption; only files with the matching extension
        // get a key.
        string key = null;

        if (string.Equals(Path.GetExtension(dataFilePath)?.ToLowerInvariant(), "ENCRYPTED_FILE_EXTENSION"))
            key = "DATABASE_ENCRYPTION_KEY";

        // Connectors are keyed by file, so each data file has its own connector even when files
        // share a folder. The new connector is built on every call even when an existing one is
        // returned.
        return _connectors.GetOrAdd(dataFilePath ?? "", new DatabaseConnector(dataFilePath, cacheSize, key));
    }

    #region CONSTRUCTOR
    private DatabaseConnector(string dataFilePath, int? cacheSize = null, string key = null, int maxPoolSize = 10)
    {
        _dataFilePath = dataFilePath;
        _cacheSize = cacheSize;
        _maxConnectionPoolSize = maxPoolSize;
        _key = key;
    }
    #endregion CONSTRUCTOR

    #region PUBLIC METHODS
    /// <summary>
    /// В асинхронных методах подключения к базе данных приходится создавать каждое подключение к файлу базы под
    /// каждый запрос заново. Одновременно неколькими задачами обращаться к одному экземпляру
    /// подключения не получится, потому что это приводит к внутренним сбоя API Sqlite-Net (не Microsoft) - а это .NET-API.
    /// А обращаться не из одного объекта подключения (в синхронных и асинхронных методах) к одному файлу данных тоже
    /// нельзя (иначе получится внутреннее исключение типа "The database file is locked"). В итоге, каждый запрос
    /// получит свой экземпляр подключения. А это при большом количестве запросов - большая нагрузка на сборщик мусора.
    /// Чтобы уменьшить нагрузку на сборщик мусора - мы создаем пулл экземпляров объектов подключения к файлу базы.
    /// Метод заполняет пулл подключениями только для чтения до максимального размера и разрешает выдачу подключений из него.
    /// </summary>
    public void PrepareReadConnections()
    {
        // Every pool operation locks the stack itself, so Monitor.Wait and Pulse in the other
        // methods use the same monitor.
        lock (_connectionStack)
        {
            // если в стеке подключений меньше, чем требуется нам, доборим недостающее к стеку
            while (_connectionStack.Count < _maxConnectionPoolSize)
                _connectionStack.Push(new(this, _cacheSize, _key));

            // Once set, checkouts are allowed and returned connections go back to the stack
            // instead of being closed.
            _readConnectionsPrepared = true;
        }
    }

    /// <summary>
    /// Освобождает пулл подключений к базе данных, подготовленный методом <see cref="PrepareReadConnections"/>
    /// </summary>
    public void DisconnectReadConnections()
    {
        // Connections still checked out are not touched here; they are closed when returned,
        // because the flag is now false.
        lock (_connectionStack)
        {
            // разрушаем все экземпляры подключения в стеке, если таковые есть
            while (_connectionStack.TryPop(out var cn))
                cn.Destroy();

            _readConnectionsPrepared = false;
            // Wakes every waiter so each rechecks the flag and gets the exception instead of
            // waiting forever.
            Monitor.PulseAll(_connectionStack);
        }
    }
    #endregion PUBLIC METHODS

    #region INTERNAL METHODS

    internal SQLiteConnection WaitForConnection()
    {
        lock (_connectionStack)
        {
            while (true)
            {
                if (TryGetConnection(out var connection))
                    return connection;

                // Releases the stack lock while waiting and reacquires it when a returned
                // connection pulses.
                Monitor.Wait(_connectionStack);
            }
        }
    }

    internal bool TryGetConnection(out SQLiteConnection connection)
    {
        lock (_connectionStack)
        {
            // если подготовка пулла не была выполнена - бросаем исключение:
            if (!_readConnectionsPrepared)
                throw new InvalidOperationException("The read connection pool wasn't prepared. Call the PrepareReadConnections method before this operation.");

            // пробуем взять подключение из стека
            // если не вышло - создаем новое:
            if (!_connectionStack.TryPop(out var cn))
                cn = new ReadConnection(this, _cacheSize, _key);

            connection = Traced(cn);

            return true;
        }
    }

    internal SQLiteConnection OpenConnection()
        => new SQLiteConnection(new SQLiteConnectionString(_dataFilePath, SQLiteOpenFlags.ReadOnly, true, _key));

    private void ReturnToPool(ReadConnection connection)
    {
        lock (_connectionStack)
        {
            // With the pool open and not yet full the connection is reused and one waiter is
            // woken; otherwise it is really closed.
            if (_readConnectionsPrepared && _connectionStack.Count < _maxConnectionPoolSize)
            {
                _connectionStack.Push(connection);
                Monitor.Pulse(_connectionStack);
                return;
            }

            connection.Destroy();
            Monitor.PulseAll(_connectionStack);
        }
    }

    internal SQLiteConnection AcquireWriteConnection()
    {
        // The lock is held across the caller's whole use and released only when the connection is
        // disposed, so it must be released on the thread that took it.
        Monitor.Enter(WriteConnectionLocker);

        try
        {
            return Traced(new WriteConnection(this, _cacheSize, _key));
        }
        catch
        {
            // If opening fails, the lock is released here, since no connection exists to release
            // it later.
            Monitor.Exit(WriteConnectionLocker);
            throw;
        }
    }

    private SQLiteConnection Traced(SQLiteConnection connection)
    {
        connection.Trace = TraceSql;
        connection.Tracer = sql => Logger.Debug(sql);
        return connection;
    }

    private void ReleaseWriteConnection(WriteConnection connection)
    {
        try
        {
            // Disposes the connection for real before the lock is freed, so the next writer never
            // overlaps an open one.
            connection.Destroy();
        }
        finally
        {
            Monitor.Exit(WriteConnectionLocker);
        }
    }

    #endregion INTERNAL METHODS

    #region NESTED CLASSES
    internal class ReadConnection : SQLiteConnection
    {
        #region FIELDS
        private readonly DatabaseConnector _dbConnector;
        private bool _disposing;
        #endregion FIELDS

        #region CONSTRUCTOR
        internal ReadConnection(DatabaseConnector dbConnector, int? cacheSize = null, string key = null)
            : base(new SQLiteConnectionString(dbConnector._dataFilePath, SQLiteOpenFlags.ReadOnly, true, key))
        {
            _dbConnector = dbConnector;

            if (cacheSize != null)
                Execute($"PRAGMA cache_size={cacheSize}");
        }
        #endregion CONSTRUCTOR

        #region METHODS
        protected override void Dispose(bool disposing)
        {
            // An ordinary Dispose returns the connection to the pool; only Destroy sets the
            // flag that closes the handle.
            if (_disposing)
                base.Dispose(disposing);
            else
                _dbConnector.ReturnToPool(this);
        }

        internal void Destroy()
        {
            // Set before Dispose so the override reaches the base class instead of returning it to the pool.
            _disposing = true;
            Dispose();
        }
        #endregion METHODS
    }

    internal class WriteConnection : SQLiteConnection
    {
        #region FIELDS
        private readonly ILog _log = LogManager.GetLogger(typeof(WriteConnection));
        private readonly DatabaseConnector _dbConnector;
        private bool _disposing;
        private readonly DateTime _createdAt = DateTime.Now;
        private readonly CancellationTokenSource _cancellation = new();
        private static TimeSpan _holdWarningTime = TimeSpan.FromMinutes(1);
        #endregion FIELDS

        private CancellationToken Token => _cancellation.Token;

        /// <summary>
        /// Unlike ReadConnection this uses the default open flags, so it can write.
        /// </summary>
        internal WriteConnection(DatabaseConnector dbConnector, int? cacheSize = null, string key = null)
            : base(new SQLiteConnectionString(dbConnector._dataFilePath, true, key))
        {
            _dbConnector = dbConnector;

            if (cacheSize != null)
                Execute($"PRAGMA cache_size={cacheSize}");

            // Runs in the background for the connection's lifetime and ends when disposal cancels
            // the token.
            Task.Run(WatchHolding);
        }

        protected override void Dispose(bool disposing)
        {
            // Cancelled on every Dispose, so the watcher stops even on the first, releasing call.
            _cancellation.Cancel();

            if (_disposing)
                base.Dispose(disposing);
            else
                _dbConnector.ReleaseWriteConnection(this);
        }

        internal void Destroy()
        {
            _disposing = true;
            Dispose();
        }

        private void WatchHolding()
        {
            try
            {
                // Returns early if disposed within a minute; the finally still runs but logs
                // nothing, as elapsed is under the limit.
                if (Token.WaitHandle.WaitOne(_holdWarningTime))
                    return;

                LogHoldingTime();
                // Blocks until disposal; the finally then logs the total hold time.
                Token.WaitHandle.WaitOne();
            }
            catch
            {
                return;
            }
            finally
            {
                LogHoldingTime();
            }
        }

        private void LogHoldingTime()
        {
            TimeSpan elapsed = DateTime.Now - _createdAt;

            // At most two warnings per connection: one after a minute, one on release.
            if (!(elapsed > _holdWarningTime))
                return;

            if (Token.IsCancellationRequested)
                _log.Warn($"The write connection was held for {elapsed.TotalSeconds} s. Database: {DatabasePath}");
            else
                _log.Warn($"The write connection is still held after {elapsed.TotalSeconds} s. Database: {DatabasePath}");
        }
    }
    #endregion NESTED CLASSES
}
