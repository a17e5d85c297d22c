/*
 * Keeps transfer sessions in a per-user SQLite file so that a transfer can be resumed. SaveSession
 * writes a session row and one row per item, UpdateSessionItemStateAsync records status changes
 * for the session held in m_CurrentSessionId, and LoadBackupSessionContentAsync reads the rows
 * back grouped by category. Every database access is queued as an Action on m_Work and run by a
 * single background thread, so work runs in the order it was queued and a read sees every write
 * queued before it. Init has to come first: until its queued work sets m_DatabasePath, writes are
 * dropped and queries return null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DMigration.NamedPipeProtocol;
using Mono.Data.Sqlite;
using MigrationTool.Transfer.Core;
using NLog;

namespace MigrationTool.Transfer.Services
{
    /// <summary>
    /// Outcome handed to LoadBackupSessionContentAsync's callback: SUCCESS with the rows,
    /// FILE_NOT_EXIST when the session has no item rows, IO_EXCEPTION when the read throws.
    /// </summary>
    public enum ResultStatus
    {
        SUCCESS,
        FILE_NOT_EXIST,
        IO_EXCEPTION
    }

    /// <summary>
    /// One stored item of a backup session; ParentId is null for a top item.
    /// </summary>
    public class ItemContent
    {
        public string ItemId { get; set; }
        public string ParentId { get; set; }
        /// <summary>
        /// Stored as the enum's integer value; SaveSession writes the category of the item's root
        /// here, not the item's own category.
        /// </summary>
        public CoreCategoryType Category { get; set; }
        public string FullName { get; set; }
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
        public long Length { get; set; }
        /// <summary>
        /// Status when SaveSession ran, overwritten later by UpdateSessionItemStateAsync.
        /// </summary>
        public CoreItemStatus Status { get; set; }
    }

    /// <summary>
    /// A stored session.
    /// </summary>
    public class BackupSessionHeader
    {
        public string SessionId { get; set; }
        public string SessionOwnner { get; set; }
        public bool IsRecover { get; set; }
        public bool IsCustomizeMigration { get; set; }
        /// <summary>
        /// Counts only items that are not directories; TotalSize sums the Length of those same
        /// items.
        /// </summary>
        public long FileCount { get; set; }
        public long TotalSize { get; set; }
    }

    /// <summary>
    /// The store of transfer sessions that an interrupted transfer resumes from: an SQLite database
    /// per user under the service's data folder. Writes go through one worker thread in order.
    /// </summary>
    public class TransferSessionBackupService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly TransferSessionBackupService instance = new TransferSessionBackupService();

        /// <summary>
        /// Queue of database work; the thread started in the constructor is its only consumer, so
        /// one Action at a time touches the file.
        /// </summary>
        private readonly BlockingCollection<Action> m_Work = new BlockingCollection<Action>();
        /// <summary>
        /// File name only, set by InitHelper; Init combines it with the data folder.
        /// </summary>
        private string m_DatabaseName;
        /// <summary>
        /// Null until Init's queued work has created the tables, and set back to null if that
        /// fails; Write and Query treat null as no store.
        /// </summary>
        private volatile string m_DatabasePath;
        /// <summary>
        /// Session whose item states are recorded; SaveSession and ResumeSession set it, and
        /// DropSession of the same ID clears it.
        /// </summary>
        private volatile string m_CurrentSessionId;

        private TransferSessionBackupService()
        {
            // A background thread does not keep the process alive; it blocks on the queue for the
            // life of the process, because CompleteAdding is never called on m_Work.
            new Thread(() =>
            {
                foreach (var work in m_Work.GetConsumingEnumerable())
                {
                    // An exception from one work item is logged and the loop goes on, so later
                    // work still runs; a Write whose delegate threw disposes its transaction
                    // without Commit, so that batch is not kept.
                    try
                    {
                        work();
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Backup session store failed");
                    }
                }
            }) { IsBackground = true, Name = "Backup sessions" }.Start();
        }

        public static TransferSessionBackupService Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Loads the SQLite library early.
        /// </summary>
        public void PreloadSQLite()
        {
            // An in-memory database needs no file, so this only exercises the provider.
            using (var connection = new SqliteConnection("Data Source=:memory:"))
                connection.Open();
        }

        /// <summary>
        /// The user's store is named by a hash of the user's key and the salt.
        /// </summary>
        public void InitHelper(string key, string salt)
        {
            // SHA-256 over the UTF-8 of key, '|' and salt, written as 64 lowercase hex digits, so
            // with ".db" the name is 67 characters.
            using (var sha = SHA256.Create())
                m_DatabaseName = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(key + "|" + salt)).Select(b => b.ToString("x2"))) + ".db";
        }

        /// <summary>
        /// Opens (or makes) the user's store in dataPath; onInitialized tells whether it could.
        /// </summary>
        public void Init(string key, string salt, string dataPath, Action<bool> onInitialized)
        {
            // The name is computed on the caller's thread, so the path is fixed before the work is
            // queued.
            InitHelper(key, salt);
            string path = Path.Combine(dataPath, m_DatabaseName);
            m_Work.Add(() =>
            {
                bool opened = false;
                try
                {
                    // CreateDirectory does nothing if the folder exists, and the tables are
                    // created only when missing, so reopening an existing store keeps its
                    // sessions.
                    Directory.CreateDirectory(dataPath);
                    Execute(path, "CREATE TABLE IF NOT EXISTS sessions (id TEXT PRIMARY KEY, owner TEXT, custom INTEGER, file_count INTEGER, total_size INTEGER, created TEXT);"
                        + "CREATE TABLE IF NOT EXISTS items (session_id TEXT, item_id TEXT, parent_id TEXT, category INTEGER, full_name TEXT, name TEXT,"
                        + " is_directory INTEGER, length INTEGER, status INTEGER, PRIMARY KEY (session_id, item_id))");
                    // Published only after the tables exist; writes and queries that check it
                    // afterwards go to a ready store.
                    m_DatabasePath = path;
                    opened = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Backup session store {0} cannot be opened", path);
                    m_DatabasePath = null;
                }
                // The callback runs on a pool thread, so it can call methods that wait for the
                // worker, such as GetSessionHeaders, without blocking it.
                ThreadPool.QueueUserWorkItem(state => onInitialized(opened));
            });
        }

        /// <summary>
        /// The stored sessions, newest first; none without a store.
        /// </summary>
        public List<BackupSessionHeader> GetSessionHeaders()
        {
            // Blocks the caller until the worker reaches this query, after all earlier queued
            // writes. Every created value comes from the same "o" format in UTC, so sorting the
            // text orders the rows by time. A failed read gives an empty list, as a missing store
            // does.
            return Query(() => Read("SELECT id, owner, custom, file_count, total_size FROM sessions ORDER BY created DESC", null,
                reader => new BackupSessionHeader
                {
                    SessionId = reader.GetString(0),
                    SessionOwnner = reader.GetString(1),
                    IsCustomizeMigration = reader.GetInt64(2) != 0,
                    FileCount = reader.GetInt64(3),
                    TotalSize = reader.GetInt64(4)
                })) ?? new List<BackupSessionHeader>();
        }

        /// <summary>
        /// Stores a new session with its items; their states are updated from now on.
        /// </summary>
        public BackupSessionHeader SaveSession(string sessionId, string owner, bool custom, IEnumerable<CoreItemInfo> topItems)
        {
            // Flatten gives each top item followed by its descendants, so every directory and file
            // becomes one row.
            var items = topItems.SelectMany(Flatten).ToList();
            var header = new BackupSessionHeader
            {
                SessionId = sessionId,
                SessionOwnner = owner,
                IsCustomizeMigration = custom,
                FileCount = items.Count(item => !(item is CoreDirectoryInfo)),
                TotalSize = items.Where(item => !(item is CoreDirectoryInfo)).Sum(item => item.Length)
            };
            // Set before the rows are queued; any status update made after this call is queued
            // behind the INSERT, so it finds its row.
            m_CurrentSessionId = sessionId;
            // The items' states as they are now: the download that follows changes them.
            var rows = items.Select(item => new object[]
            {
                "@session", sessionId, "@id", item.ID, "@parent", item.Parent == null ? null : item.Parent.ID, "@category", (int)item.Root.Category,
                "@fullName", item.FullName, "@name", item.Name, "@directory", item is CoreDirectoryInfo ? 1 : 0, "@length", item.Length, "@status", (int)item.Status
            }).ToList();
            // The session row and all item rows share one transaction, so if an insert throws none
            // of them is kept. INSERT OR REPLACE lets the same session ID be saved again,
            // replacing rows that have the same key.
            Write(connection =>
            {
                Run(connection, "INSERT OR REPLACE INTO sessions VALUES (@id, @owner, @custom, @count, @size, @created)",
                    "@id", sessionId, "@owner", owner, "@custom", custom ? 1 : 0, "@count", header.FileCount, "@size", header.TotalSize, "@created", DateTime.UtcNow.ToString("o"));
                foreach (var row in rows)
                    Run(connection, "INSERT OR REPLACE INTO items VALUES (@session, @id, @parent, @category, @fullName, @name, @directory, @length, @status)", row);
            });
            // The header is returned even when there is no store and nothing is written.
            return header;
        }

        /// <summary>
        /// The states of a recovered session's items are updated from now on.
        /// </summary>
        public void ResumeSession(string sessionId)
        {
            // Only changes where later status updates go; no stored row is touched.
            m_CurrentSessionId = sessionId;
        }

        /// <summary>
        /// The session's items by category name.
        /// </summary>
        public void LoadBackupSessionContentAsync(string sessionId, Action<ResultStatus, Dictionary<string, List<ItemContent>>> callback)
        {
            // The read runs on the worker and the callback on a pool thread, so this method
            // returns at once.
            m_Work.Add(() =>
            {
                List<ItemContent> items;
                try
                {
                    items = Read("SELECT item_id, parent_id, category, full_name, name, is_directory, length, status FROM items WHERE session_id = @session",
                        new object[] { "@session", sessionId }, reader => new ItemContent
                        {
                            ItemId = reader.GetString(0),
                            ParentId = reader.IsDBNull(1) ? null : reader.GetString(1),
                            Category = (CoreCategoryType)reader.GetInt64(2),
                            FullName = reader.GetString(3),
                            Name = reader.GetString(4),
                            IsDirectory = reader.GetInt64(5) != 0,
                            Length = reader.GetInt64(6),
                            Status = (CoreItemStatus)reader.GetInt64(7)
                        });
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Backup session {0} cannot be read", sessionId);
                    // On failure the callback gets a null dictionary.
                    ThreadPool.QueueUserWorkItem(state => callback(ResultStatus.IO_EXCEPTION, null));
                    return;
                }
                ThreadPool.QueueUserWorkItem(state =>
                {
                    // A session ID with no rows, unknown or dropped, gives FILE_NOT_EXIST. Groups
                    // are keyed by the enum name, so items of category Settings go under the key
                    // "Settings".
                    if (items.Count == 0)
                        callback(ResultStatus.FILE_NOT_EXIST, null);
                    else
                        callback(ResultStatus.SUCCESS, items.GroupBy(item => item.Category.ToString()).ToDictionary(group => group.Key, group => group.ToList()));
                });
            });
        }

        /// <summary>
        /// Records the item's state in the current session; without a store there is nothing to record.
        /// </summary>
        public void UpdateSessionItemStateAsync(CoreItemInfo item)
        {
            // The session and status are taken now; a later change of the item's status or of the
            // current session does not change this update.
            string sessionId = m_CurrentSessionId;
            var status = item.Status;
            // With no current session, for example after DropSession of it, nothing is queued; an
            // item ID with no row updates nothing.
            if (sessionId != null)
                Write(connection => Run(connection, "UPDATE items SET status = @status WHERE session_id = @session AND item_id = @id",
                    "@status", (int)status, "@session", sessionId, "@id", item.ID));
        }

        public void DropSession(string sessionId)
        {
            // Cleared first so that later state updates stop being queued for the session being
            // dropped.
            if (m_CurrentSessionId == sessionId)
                m_CurrentSessionId = null;
            // Both deletes share one transaction: item rows first, then the session row.
            Write(connection =>
            {
                Run(connection, "DELETE FROM items WHERE session_id = @session", "@session", sessionId);
                Run(connection, "DELETE FROM sessions WHERE id = @session", "@session", sessionId);
            });
        }

        private static IEnumerable<CoreItemInfo> Flatten(CoreItemInfo item)
        {
            var directory = item as CoreDirectoryInfo;
            // A directory gives itself, then each child's subtree in order; D with children F and
            // E, where E holds G, gives D, F, E, G.
            return directory == null ? new[] { item } : new[] { item }.Concat(directory.Children.SelectMany(Flatten));
        }

        private void Write(Action<SqliteConnection> write)
        {
            // The path is read once; while there is no store the write is dropped, not queued.
            string path = m_DatabasePath;
            if (path == null)
                return;
            m_Work.Add(() =>
            {
                // Opens one connection per batch on the worker thread and closes it afterwards;
                // Commit is reached only if write returned without throwing.
                using (var connection = Open(path))
                using (var transaction = connection.BeginTransaction())
                {
                    write(connection);
                    transaction.Commit();
                }
            });
        }

        /// <summary>
        /// Runs the query on the worker; null without a store or when it fails.
        /// </summary>
        private T Query<T>(Func<T> query) where T : class
        {
            if (m_DatabasePath == null)
                return null;
            // Both the success path and the catch set the result, so the caller's wait ends once
            // the worker runs this item.
            var result = new System.Threading.Tasks.TaskCompletionSource<T>();
            m_Work.Add(() =>
            {
                try
                {
                    result.SetResult(query());
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Backup session store cannot be read");
                    result.SetResult(null);
                }
            });
            // Waits until the worker has run everything queued before this item, then the query.
            return result.Task.Result;
        }

        /// <summary>
        /// Runs on the worker, inside the work queued by Query and LoadBackupSessionContentAsync;
        /// all rows are read into the list before the reader and connection close.
        /// </summary>
        private List<T> Read<T>(string sql, object[] parameters, Func<SqliteDataReader, T> row)
        {
            using (var connection = Open(m_DatabasePath))
            using (var command = Command(connection, sql, parameters ?? new object[0]))
            using (var reader = command.ExecuteReader())
            {
                var rows = new List<T>();
                while (reader.Read())
                    rows.Add(row(reader));
                return rows;
            }
        }

        /// <summary>
        /// One command text carries both CREATE TABLE statements.
        /// </summary>
        private static void Execute(string path, string sql)
        {
            using (var connection = Open(path))
                Run(connection, sql);
        }

        private static SqliteConnection Open(string path)
        {
            // The caller owns the returned open connection and disposes it.
            var connection = new SqliteConnection("Data Source=" + path);
            connection.Open();
            return connection;
        }

        private static void Run(SqliteConnection connection, string sql, params object[] parameters)
        {
            using (var command = Command(connection, sql, parameters))
                command.ExecuteNonQuery();
        }

        /// <summary>
        /// A command with its parameters (name, value, name, value...).
        /// </summary>
        private static SqliteCommand Command(SqliteConnection connection, string sql, object[] parameters)
        {
            var command = new SqliteCommand(sql, connection);
            // Pairs are read two at a time: the even index is the name, the next one the value.
            // {"@id", "a", "@parent", null} adds @id = "a" and @parent = DBNull.Value, because a
            // null value is stored as SQL NULL only as DBNull.
            for (int i = 0; i < parameters.Length; i += 2)
                command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1] ?? DBNull.Value);
            return command;
        }
    }
}
