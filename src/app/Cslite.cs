/*
 * Stores per-device readings in SQLite files named data/{id}.db and serves range queries, counts,
 * paging and CSV export over them. It also keeps channel names, the online channel list and users
 * in data/meterdata.db, and reads device types and parameters from KCCommun.db. Writes go through
 * the static WriteBatch. It makes sure the device file and table exist, then reuses a cached
 * InternalWriter per device id that keeps one connection and a prepared insert open. A 60-second
 * timer and the MaxOpenWriters cap close idle writers, and ShutdownWriters stops the timer and
 * disposes every cached writer at exit. The query and metadata methods open a short-lived
 * connection per call.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Threading;
using System.Linq; 

namespace ObveZa.app
{
    /// <summary>
    /// Everything outside the nested types is static, so the writer cache, the cap and the eviction
    /// timer are shared by the whole process.
    /// </summary>
    class Cslite
    {
        // 每个 espId 仅保留一个持久化 writer（连接+命令）
        private static readonly ConcurrentDictionary<int, InternalWriter> _writers = new ConcurrentDictionary<int, InternalWriter>();

        // 最多同时保留的 writer 数，超出时驱逐最久未使用的
        public static int MaxOpenWriters = 60;

        // Writer 空闲超时：超过该时间未使用则被驱逐/关闭
        private static readonly TimeSpan WriterIdleTimeout = TimeSpan.FromSeconds(60);

        // 静态定时器，定期清理空闲 writers
        private static System.Threading.Timer _writerEvictTimer;

        /// <summary>
        /// Runs once before Cslite is first used. The timer first fires 60 s later and then every
        /// 60 s. If creating it throws, the error is swallowed and only the count cap in WriteBatch
        /// evicts writers.
        /// </summary>
        static Cslite()
        {
            try
            {
                _writerEvictTimer = new System.Threading.Timer(EvictWritersCallback, null, 60000, 60000);
            }
            catch { }
        }

        /// <summary>
        /// Runs on a thread-pool thread alongside WriteBatch calls. It walks a ToList snapshot so
        /// that concurrent GetOrAdd and TryRemove calls don't disturb the enumeration. Any
        /// exception is swallowed, so one bad entry does not stop the sweep or crash the timer
        /// thread.
        /// </summary>
        private static void EvictWritersCallback(object state)
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                // 复制键列表以避免修改时枚举问题
                foreach (var kv in _writers.ToList())
                {
                    try
                    {
                        var writer = kv.Value;
                        // A null value cannot be used or disposed, so the entry is just dropped.
                        if (writer == null)
                        {
                            InternalWriter _r;
                            _writers.TryRemove(kv.Key, out _r);
                            continue;
                        }
                        // Compares the UTC age with the 60 s timeout. For example, a LastUsed 65 s
                        // ago gives 65 > 60, so the entry is evicted, while one 30 s ago stays.
                        if (now - writer.LastUsed > WriterIdleTimeout)
                        {
                            InternalWriter removed;
                            // Only a successful TryRemove disposes, so an entry already removed by
                            // WriteBatch's cap eviction is not disposed again here. Dispose takes
                            // the writer's lock, so it waits for any batch still committing.
                            if (_writers.TryRemove(kv.Key, out removed))
                            {
                                try { removed.Dispose(); } catch { }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// One reading for a device. Time is stored as "yyyy-MM-dd HH:mm:ss" text, so anything
        /// below a second is dropped.
        /// </summary>
        public class BatchItem
        {
            public int Channel;
            public string Value;
            public DateTime Time;
        }

        // 批量写入接口，减少文件打开/关闭开销
        public static void WriteBatch(int espId, List<BatchItem> items)
        {
            // Null or empty input returns before any file is created or any writer is touched.
            if (items == null || items.Count == 0) return;
            try
            {
                // 确保数据文件存在（代价较大，仅在不存在时执行）
                try
                {
                    // Create_dataLog returns at once when the file exists. Its result code is
                    // ignored here; if the table is missing, the insert fails and goes through the
                    // retry loop below.
                    Create_dataLog(espId.ToString());
                }
                catch { }

                // 如果超过最大保留数量，尝试驱逐最久未使用的 writer
                if (_writers.Count >= MaxOpenWriters)
                {
                    // Once the cache holds MaxOpenWriters entries (60 by default), one writer with
                    // the oldest LastUsed is removed and disposed before GetOrAdd runs. Only one
                    // is removed per call.
                    try
                    {
                        // 直接使用 LINQ 选择最久未使用的 writer
                        var oldest = _writers.OrderBy(kv => kv.Value.LastUsed).FirstOrDefault();
                        // On an empty dictionary, FirstOrDefault yields the default pair (key 0,
                        // null value), and this comparison skips it.
                        if (!oldest.Equals(default(KeyValuePair<int, InternalWriter>)))
                        {
                            InternalWriter removed;
                            if (_writers.TryRemove(oldest.Key, out removed))
                            {
                                try { removed.Dispose(); } catch { }
                            }
                        }
                    }
                    catch { }
                }

                // The factory only builds the object. The connection opens lazily in
                // InternalWriter.EnsureInitialized, so a duplicate instance built during a
                // GetOrAdd race and then discarded never holds a file open.
                var writer = _writers.GetOrAdd(espId, id => new InternalWriter(id));
                // 尝试写入，失败时等待后重试，最多三次
                int attempts = 0;
                bool succeeded = false;
                // Up to three attempts with a 200 ms pause after each failure. For example,
                // failures on attempts 1 and 2 and success on 3 add about 400 ms. A failed
                // attempt's transaction is never committed, so the retry writes the whole batch
                // again.
                while (!succeeded && attempts < 3)
                {
                    attempts++;
                    try
                    {
                        writer.WriteBatch(items);
                        succeeded = true;
                    }
                    catch
                    {
                        // Sleeps even after the third failure before the loop ends.
                        try { Thread.Sleep(200); } catch { }
                        // 失败的 writer 可能已被驱逐并释放，重试时取字典中当前的 writer
                        writer = _writers.GetOrAdd(espId, id => new InternalWriter(id));
                    }
                }
                // The inner exceptions are not kept; the message carries only the device id. The
                // outer catch then rethrows with "throw;", which keeps the stack trace.
                if (!succeeded) throw new Exception($"WriteBatch failed for espId={espId}");
            }
            catch (Exception e)
            {
                // 重新抛出以便外层捕获并记录日志
                throw;
            }
        }

        // 原先单条写入保留向后兼容，但内部使用批量写入
        public static DataWriter GetWriter(int espId)
        {
            // Returns a lightweight handle holding only the id. Each of its WriteBatch calls goes
            // through the shared cache above.
            return new DataWriter(espId);
        }

        // 应用退出时关闭所有 writer
        public static void ShutdownWriters()
        {
            try
            {
                // Disposing the timer first stops new eviction ticks from starting while the cache
                // is being emptied.
                if (_writerEvictTimer != null)
                {
                    try { _writerEvictTimer.Dispose(); } catch { }
                    _writerEvictTimer = null;
                }
            }
            catch { }
            try
            {
                // Enumerating a ConcurrentDictionary is allowed while other threads change it.
                // Each Dispose waits on that writer's lock for an in-flight batch. A WriteBatch
                // call after shutdown adds a new writer that no timer will evict.
                foreach (var kv in _writers)
                {
                    try { kv.Value.Dispose(); }
                    catch { }
                }
                _writers.Clear();
            }
            catch { }
        }

        // 内部管理的 writer，复用连接和命令（线程安全，内置批量写）
        private class InternalWriter : IDisposable
        {
            /// <summary>
            /// Device id; it chooses the file data/{id}.db when the connection is first opened.
            /// </summary>
            private readonly int _espId;
            /// <summary>
            /// Opened once in EnsureInitialized and reused for every batch until Dispose sets it to
            /// null.
            /// </summary>
            private SQLiteConnection _conn;
            /// <summary>
            /// Prepared insert whose three parameters are overwritten for each row.
            /// </summary>
            private SQLiteCommand _cmd;
            /// <summary>
            /// Guards initialization, each batch transaction and Dispose, so the connection is
            /// never closed mid-transaction.
            /// </summary>
            private readonly object _lock = new object();
            /// <summary>
            /// Checked once without the lock and again inside it. This is a double-checked pattern
            /// so later calls skip locking for setup.
            /// </summary>
            private bool _initialized;
            /// <summary>
            /// Set by Dispose and never cleared, so a disposed writer refuses to reopen.
            /// </summary>
            private bool _disposed;

            /// <summary>
            /// UTC time, set on construction and after each committed batch. It is read without the
            /// lock by the eviction sweep and by the LRU choice in Cslite.WriteBatch.
            /// </summary>
            public DateTime LastUsed { get; private set; }

            /// <summary>
            /// Only records the id and timestamp; nothing is opened until the first batch.
            /// </summary>
            public InternalWriter(int espId)
            {
                _espId = espId;
                LastUsed = DateTime.UtcNow;
            }

            private void EnsureInitialized()
            {
                if (_initialized) return;
                lock (_lock)
                {
                    if (_initialized) return;
                    // 已释放的 writer 不再打开连接，调用方改用字典中的 writer
                    if (_disposed) throw new ObjectDisposedException(nameof(InternalWriter));
                    // The path is relative to the process's current directory, the same as
                    // Create_dataLog uses.
                    string dataFile = $"data/{_espId}.db";
                    string connectionString = $"Data Source={dataFile};Version=3;";
                    _conn = new SQLiteConnection(connectionString);
                    _conn.Open();
                    // 优化 SQLite 运行时设置：启用 WAL 并降低同步级别以提升写入吞吐（若环境允许）
                    try
                    {
                        using (var pragma = _conn.CreateCommand())
                        {
                            pragma.CommandText = "PRAGMA journal_mode=WAL;";
                            pragma.ExecuteNonQuery();
                            pragma.CommandText = "PRAGMA synchronous=NORMAL;";
                            pragma.ExecuteNonQuery();
                        }
                    }
                    catch { }
                    // Parameters are added in the order @chid, @pvvalue, @logtime. WriteBatch sets
                    // them by index 0, 1, 2, so this order must match.
                    _cmd = _conn.CreateCommand();
                    _cmd.CommandText = $"INSERT INTO datalog (chid, pvvalue, logtime) VALUES (@chid, @pvvalue, @logtime);";
                    // Each parameter is created without a type; the value assigned per row decides
                    // how it is bound.
                    var p1 = _cmd.CreateParameter(); p1.ParameterName = "@chid"; _cmd.Parameters.Add(p1);
                    var p2 = _cmd.CreateParameter(); p2.ParameterName = "@pvvalue"; _cmd.Parameters.Add(p2);
                    var p3 = _cmd.CreateParameter(); p3.ParameterName = "@logtime"; _cmd.Parameters.Add(p3);
                    // Set last, so a throw anywhere above leaves the writer to initialize again on
                    // the next call.
                    _initialized = true;
                }
            }

            /// <summary>
            /// Called only from Cslite.WriteBatch. If Dispose ran after EnsureInitialized returned,
            /// _conn is null inside the lock, and the resulting exception is left to the caller's
            /// retry loop.
            /// </summary>
            public void WriteBatch(List<BatchItem> items)
            {
                if (items == null || items.Count == 0) return;
                EnsureInitialized();
                lock (_lock)
                {
                    // One transaction per batch, so all rows commit together. For example, 100
                    // items mean 100 inserts and one commit; if any insert throws, the transaction
                    // is disposed uncommitted and none of the rows stay.
                    using (var trans = _conn.BeginTransaction())
                    {
                        foreach (var it in items)
                        {
                            // set parameters
                            ((SQLiteParameter)_cmd.Parameters[0]).Value = it.Channel;
                            ((SQLiteParameter)_cmd.Parameters[1]).Value = it.Value;
                            ((SQLiteParameter)_cmd.Parameters[2]).Value = it.Time.ToString("yyyy-MM-dd HH:mm:ss");
                            // The same prepared command runs once per row with the parameter
                            // values just set.
                            _cmd.ExecuteNonQuery();
                        }
                        trans.Commit();
                    }
                    // Updated only after a successful commit, so a writer that keeps failing ages
                    // toward eviction.
                    LastUsed = DateTime.UtcNow;
                }
            }

            /// <summary>
            /// Frees the command, then the connection, each in its own try so one failure does not
            /// skip the other. A second call finds both null and only sets the flags again.
            /// </summary>
            public void Dispose()
            {
                // 与 WriteBatch 使用同一把锁，不在事务进行中关闭连接
                lock (_lock)
                {
                    try
                    {
                        if (_cmd != null) { _cmd.Dispose(); _cmd = null; }
                    }
                    catch { }
                    try
                    {
                        if (_conn != null) { _conn.Close(); _conn.Dispose(); _conn = null; }
                    }
                
                    catch { }
                    _initialized = false;
                    // Makes any later EnsureInitialized throw ObjectDisposedException instead of
                    // opening a new connection on a writer already removed from the cache.
                    _disposed = true;
                }
            }
        }
        // 保留向后兼容的 DataWriter 类型，内部调用 Cslite.WriteBatch
        public class DataWriter
        {
            private readonly int _espId;
            /// <summary>
            /// Internal, so outside code gets instances only through Cslite.GetWriter.
            /// </summary>
            internal DataWriter(int espId)
            {
                _espId = espId;
            }
            public void WriteBatch(List<BatchItem> items)
            {
                // Goes through the shared cache, the retry loop and the possible exception of
                // Cslite.WriteBatch.
                Cslite.WriteBatch(_espId, items);
            }
        }


        /// <summary>
        /// 创建数据库文件
        /// </summary>
        public static int Create_dataLog(string dbname)
        {
            // Returns 1 if the file already exists, 2 after creating the file and the datalog
            // table, and -1 if anything throws. The path is relative to the current directory.
            string dataFile = $"data/{dbname}.db";
            if (File.Exists(dataFile))
            {
                return 1;
            }
            try
            {
                string connectionString = $"Data Source={dataFile};Version=3;";
                using (SQLiteConnection conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();
                    // SQLite does not enforce the declared lengths INT(1) and CHAR(6); they only
                    // set column affinity. logtime holds the text written by
                    // InternalWriter.WriteBatch.
                    string sql = @"CREATE TABLE [datalog](
                      [chid] INT(1), [pvvalue] CHAR(6), [logtime] DATETIME);";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                return 2;
            }
            catch
            {
                return -1;
            }
        }


        /// <summary>
        /// 创建类型表及用户数据库
        /// </summary>
        /// <returns></returns>
        public static int Create_meterdata()
        {
            // Same return codes as Create_dataLog (1 exists, 2 created, -1 error). The seed user
            // is added only when the file did not exist before.
            string dataFile = "data/meterdata.db";
            if (File.Exists(dataFile))
            {
                return 1;
            }
            try
            {
                string connectionString = $"Data Source={dataFile};Version=3;";
                using (SQLiteConnection conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();
                    // Runs all five statements in one command. The unique indexes on (espid, chid)
                    // are what make EditMeterName's ON CONFLICT upsert and AddMeterToList's
                    // "insert or ignore" work. SQLite identifiers ignore case, so uname and uName
                    // name the same table.
                    string sql = @"CREATE TABLE [uName]([EspID] INT(4), [chID] INT(1), [meterName] TEXT(50));
                                   CREATE UNIQUE INDEX idx_id ON uname(espid,chid);
                                   CREATE TABLE [meterList]([EspID] INT(4), [chID] INT(1));
                                   CREATE UNIQUE INDEX idx_meterlist_id ON meterList(espid,chid);
                                   CREATE TABLE [userdb]([Uname] TEXT(20), [Upass] TEXT(50));";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                    // Seeds one Admin row whose Upass is stored in the uppercase hex digest format
                    // that CheckUserPass and EditUserPass compare against.
                    sql = @"insert into userdb (Uname,Upass) values ('Admin','CFCD208495D565EF66E7DFF9F98764DA');";
                    using (SQLiteCommand cmd = new SQLiteCommand(sql, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
                return 2;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// 获取log数据
        /// </summary>
        /// <param name="date2">结束时间</param>
        /// <param name="date1">开始时间</param>
        /// <param name="chid">通道</param>
        /// <returns>记录列表</returns>
        public static List<meterLog> Get_dataLog(string[] uname, DateTime date2, DateTime date1, int chid, string dbname)
        {
            // Returns every matching row in rowid (insertion) order. With chid -1, both time
            // bounds are inclusive and all channels match; for any other chid, both bounds are
            // exclusive and only that channel matches.
            var list = new List<meterLog>();
            string dataFile = $"data/{dbname}.db";
            // Checking first avoids opening a connection, which would create an empty database
            // file with no datalog table.
            if (!File.Exists(dataFile))
            {
                return list;
            }
            string connectionString = $"Data Source={dataFile};Version=3;";
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                SQLiteCommand cmd;
                if (chid == -1)
                {
                    cmd = new SQLiteCommand("select * from [datalog]  WHERE logtime >= @Date1 and logtime <= @Date2 order by rowid", conn);
                    cmd.Parameters.AddWithValue("@Date1", date1);
                    cmd.Parameters.AddWithValue("@Date2", date2);
                }
                else
                {
                    cmd = new SQLiteCommand("select * from [datalog]  WHERE logtime > @Date1 and logtime < @Date2 and chid=@chid order by rowid", conn);
                    cmd.Parameters.AddWithValue("@Date1", date1);
                    cmd.Parameters.AddWithValue("@Date2", date2);
                    cmd.Parameters.AddWithValue("@chid", chid);
                }
                conn.Open();
                SQLiteDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    if (chid == -1)
                    {
                        // Channel numbers above 15 take the name at index 0. For example, chid 7
                        // uses uname[7] and chid 20 uses uname[0], so uname needs an entry for
                        // every channel number present up to 15.
                        int i = Convert.ToInt32(dr["chid"])>15?0: Convert.ToInt32(dr["chid"]);
                        list.Add(new meterLog(uname[i], Convert.ToInt32(dr["chid"]), dr["pvvalue"].ToString(), DateTime.Parse(dr["logtime"].ToString())));
                    }
                    else
                    {
                        // With a single channel requested, its name is always expected at
                        // uname[0].
                        list.Add(new meterLog(uname[0], Convert.ToInt32(dr["chid"]), dr["pvvalue"].ToString(), DateTime.Parse(dr["logtime"].ToString())));
                    }
                }
                dr.Close();
            }
            return list;
        }

        /// <summary>
        /// 获取log数据数量
        /// </summary>
        /// <param name="date2">结束时间</param>
        /// <param name="date1">开始时间</param>
        /// <param name="chid">通道</param>
        /// <returns>数量</returns>
        public static int Get_dataLogCount(string[] uname, DateTime date2, DateTime date1, int chid, string dbname)
        {
            // Uses the same WHERE conditions as Get_dataLog but binds the dates as "yyyy-MM-dd
            // HH:mm:ss" strings. That fixed-width format sorts as text in time order, matching the
            // stored logtime text. Returns 0 when the file is missing.
            int count = 0;
            string dataFile = $"data/{dbname}.db";
            if (!File.Exists(dataFile))
            {
                return 0;
            }
            string connectionString = $"Data Source={dataFile};Version=3;";
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                SQLiteCommand cmd;
                string startStr = date1.ToString("yyyy-MM-dd HH:mm:ss");
                string endStr = date2.ToString("yyyy-MM-dd HH:mm:ss");
                if (chid == -1)
                {
                    cmd = new SQLiteCommand("select count(1) from [datalog] WHERE logtime >= @Date1 and logtime <= @Date2", conn);
                    cmd.Parameters.Add("@Date1", System.Data.DbType.String).Value = startStr;
                    cmd.Parameters.Add("@Date2", System.Data.DbType.String).Value = endStr;
                }
                else
                {
                    cmd = new SQLiteCommand("select count(1) from [datalog] WHERE logtime > @Date1 and logtime < @Date2 and chid=@chid", conn);
                    cmd.Parameters.Add("@Date1", System.Data.DbType.String).Value = startStr;
                    cmd.Parameters.Add("@Date2", System.Data.DbType.String).Value = endStr;
                    cmd.Parameters.Add("@chid", System.Data.DbType.Int32).Value = chid;
                }
                conn.Open();
                object result = cmd.ExecuteScalar();
                // count(1) always yields a row; the null and DBNull checks only keep the
                // conversion from throwing.
                if (result != null && result != DBNull.Value)
                {
                    count = Convert.ToInt32(result);
                }
            }
            return count;
        }

        /// <summary>
        /// 获取分页log数据
        /// </summary>
        public static List<meterLog> Get_dataLogPage(string[] uname, DateTime date2, DateTime date1, int chid, string dbname, int pageIndex, int pageSize)
        {
            // pageIndex is zero-based. For example, pageIndex 2 and pageSize 50 give offset 100,
            // so rows 101 to 150 of the matches are returned in rowid order. The time and channel
            // conditions are the same as Get_dataLog's.
            var list = new List<meterLog>();
            string dataFile = $"data/{dbname}.db";
            if (!File.Exists(dataFile))
            {
                return list;
            }
            string connectionString = $"Data Source={dataFile};Version=3;";
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                SQLiteCommand cmd;
                int offset = pageIndex * pageSize;
                if (chid == -1)
                {
                    cmd = new SQLiteCommand("select chid,pvvalue,logtime from [datalog] WHERE logtime >= @Date1 and logtime <= @Date2 order by rowid limit @limit offset @offset", conn);
                    cmd.Parameters.AddWithValue("@Date1", date1);
                    cmd.Parameters.AddWithValue("@Date2", date2);
                }
                else
                {
                    cmd = new SQLiteCommand("select chid,pvvalue,logtime from [datalog] WHERE logtime > @Date1 and logtime < @Date2 and chid=@chid order by rowid limit @limit offset @offset", conn);
                    cmd.Parameters.AddWithValue("@Date1", date1);
                    cmd.Parameters.AddWithValue("@Date2", date2);
                    cmd.Parameters.AddWithValue("@chid", chid);
                }
                cmd.Parameters.AddWithValue("@limit", pageSize);
                cmd.Parameters.AddWithValue("@offset", offset);
                conn.Open();
                using (SQLiteDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        int rchid = Convert.ToInt32(dr[0]);
                        string val = dr[1].ToString();
                        DateTime ltime = DateTime.Parse(dr[2].ToString());
                        // Channel numbers above 15 map to index 0, as in Get_dataLog.
                        int idx = rchid > 15 ? 0 : rchid;
                        string uname_item = null;
                        // Unlike Get_dataLog, an index outside uname, or a null uname, gives a
                        // null name instead of an exception.
                        try { uname_item = uname[idx]; } catch { uname_item = null; }
                        list.Add(new meterLog(uname_item, rchid, val, ltime));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Writes every match to SaveFile as CSV with a header row, using the same conditions and
        /// order as Get_dataLog but without paging. Row numbers start at 1.
        /// </summary>
        public static void ExportDataLogToCsv(string[] uname, DateTime date2, DateTime date1, int chid, string dbname, string SaveFile)
        {
            string dataFile = $"data/{dbname}.db";
            if (!File.Exists(dataFile))
            {
                // Thrown before SaveFile is opened, so a missing database leaves no output file.
                throw new FileNotFoundException("数据库文件不存在", dataFile);
            }

            // FileMode.Create overwrites an existing SaveFile. Text goes through a 1 MB buffer and
            // is encoded with the system default code page.
            using (var fs = new FileStream(SaveFile, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (var bs = new BufferedStream(fs, 1024 * 1024))
            using (var writer = new StreamWriter(bs, System.Text.Encoding.Default))
            {
                string connectionString = $"Data Source={dataFile};Version=3;";
                using (SQLiteConnection conn = new SQLiteConnection(connectionString))
                {
                    conn.Open();
                    SQLiteCommand cmd;
                    if (chid == -1)
                    {
                        cmd = new SQLiteCommand("select chid,pvvalue,logtime from [datalog] WHERE logtime >= @Date1 and logtime <= @Date2 order by rowid", conn);
                        cmd.Parameters.AddWithValue("@Date1", date1);
                        cmd.Parameters.AddWithValue("@Date2", date2);
                    }
                    else
                    {
                        cmd = new SQLiteCommand("select chid,pvvalue,logtime from [datalog] WHERE logtime > @Date1 and logtime < @Date2 and chid=@chid order by rowid", conn);
                        cmd.Parameters.AddWithValue("@Date1", date1);
                        cmd.Parameters.AddWithValue("@Date2", date2);
                        cmd.Parameters.AddWithValue("@chid", chid);
                    }

                    string header1 = "序号,通道名称（别名）,测量值PV,数据记录时间";
                    writer.WriteLine(header1);

                    using (SQLiteDataReader dr = cmd.ExecuteReader())
                    {
                        int rowIndex = 0;
                        var sb = new System.Text.StringBuilder(128);
                        // With a null uname, the length is 0 and every name column is empty.
                        int ulen = uname != null ? uname.Length : 0;
                        // 含逗号、引号或换行的字段按 CSV 规则加引号
                        Func<string, string> csvField = f => f.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + f.Replace("\"", "\"\"") + "\"" : f;
                        while (dr.Read())
                        {
                            rowIndex++;
                            int rchid = Convert.ToInt32(dr[0]);
                            string val = dr[1].ToString();
                            string ltime = dr[2].ToString();

                            // Channels above 15 map to index 0; the range check below turns a
                            // missing or null name into an empty field.
                            int idx = rchid > 15 ? 0 : rchid;
                            string unameItem = string.Empty;
                            if (idx >= 0 && idx < ulen)
                            {
                                unameItem = uname[idx] ?? string.Empty;
                            }

                            sb.Clear();
                            sb.Append(rowIndex);
                            sb.Append(',');
                            // Only the name and the value go through csvField. For example, A,B
                            // becomes "A,B" and A"B becomes "A""B". The row number and the stored
                            // time text are written as they are.
                            sb.Append(csvField(unameItem));
                            sb.Append(',');
                            sb.Append(csvField(val));
                            sb.Append(',');
                            sb.Append(ltime);
                            writer.WriteLine(sb.ToString());
                        }
                        // Flushes the writer so buffered rows reach the stream before the using
                        // blocks close it.
                        writer.Flush();
                    }
                }
            }
        }

        /// <summary>
        /// 获取变量名
        /// </summary>
        /// <returns></returns>
        public static List<MeterUname> GetMeterNameList()
        {
            // Returns every row of uname in table order, with espid and chid converted to int.
            var list = new List<MeterUname>();
            using (SQLiteConnection meterconn = new SQLiteConnection($"Data Source=data/meterdata.db;Version=3;"))
            {
                meterconn.Open();
                SQLiteCommand cmd;
                cmd = new SQLiteCommand("select * from uname ", meterconn);
                SQLiteDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    list.Add(new MeterUname((string)(dr["meterName"]), Convert.ToInt32(dr["espid"]), Convert.ToInt32(dr["chid"])));
                }
                dr.Close();
                return list;
            }
        }

        // 获取单个通道的变量名（meterdata.db -> uname）
        public static string GetMeterName(int espid, int chid)
        {
            // Returns null when the pair has no row or its name is NULL.
            using (SQLiteConnection meterconn = new SQLiteConnection($"Data Source=data/meterdata.db;Version=3;"))
            {
                meterconn.Open();
                SQLiteCommand cmd = new SQLiteCommand("select meterName from uname where espid=@espid and chid=@chid", meterconn);
                cmd.Parameters.AddWithValue("@espid", espid);
                cmd.Parameters.AddWithValue("@chid", chid);
                object obj = cmd.ExecuteScalar();
                if (obj != null && obj != DBNull.Value) return obj.ToString();
                return null;
            }
        }

        /// <summary>
        /// 编辑变量名（写入 meterdata.db 的 uname 表）
        /// </summary>
        public static void EditMeterName(int espid, int chid, string meterName)
        {
            // Inserts a new (espid, chid) name or replaces the existing one. The ON CONFLICT
            // clause depends on the unique index idx_id created in Create_meterdata.
            using (SQLiteConnection conn = new SQLiteConnection($"Data Source=data/meterdata.db;Version=3;"))
            {
                conn.Open();
                string sql = @"
                    INSERT INTO uname (espid, chid,meterName) 
                    VALUES (@espid, @chid,@meterName)
                    ON CONFLICT(espid,chid) DO UPDATE SET meterName = @meterName;";
                SQLiteCommand cmd = new SQLiteCommand(sql, conn);
                cmd.Parameters.AddWithValue("@espid", espid);
                cmd.Parameters.AddWithValue("@chid", chid);
                cmd.Parameters.AddWithValue("@meterName", meterName);
                cmd.ExecuteNonQuery();
            }
        }

 
        // meterList相关操作
        #region meterlist operation
        /// <summary>
        /// 添加通道到meterlist表
        /// </summary>
        public static bool AddMeterToList(int espid, int chid)
        {
            // A duplicate pair is skipped by the unique index, so ExecuteNonQuery returns 0 and
            // the method returns false.
            using (SQLiteConnection conn = new SQLiteConnection($"Data Source=data/meterdata.db;Version=3;"))
            {
                conn.Open();
                SQLiteCommand cmd = new SQLiteCommand("insert or ignore into meterList (espid, chid) values (@espid, @chid)", conn);
                cmd.Parameters.AddWithValue("@espid", espid);
                cmd.Parameters.AddWithValue("@chid", chid);
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// 更新meterlist表中的记录
        /// </summary>
        public static bool UpdateMeterInList(int oldEspid, int oldChid, int newEspid, int newChid)
        {
            // Returns false when the old pair is not in the table. Moving onto a pair that already
            // exists violates the unique index and throws.
            using (SQLiteConnection conn = new SQLiteConnection($"Data Source=data/meterdata.db;Version=3;"))
            {
                conn.Open();
                SQLiteCommand cmd = new SQLiteCommand("update meterList set espid=@newEspid, chid=@newChid where espid=@oldEspid and chid=@oldChid", conn);
                cmd.Parameters.AddWithValue("@newEspid", newEspid);
                cmd.Parameters.AddWithValue("@newChid", newChid);
                cmd.Parameters.AddWithValue("@oldEspid", oldEspid);
                cmd.Parameters.AddWithValue("@oldChid", oldChid);
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// 从meterlist表删除通道
        /// </summary>
        public static bool DeleteMeterFromList(int espid, int chid)
        {
            // Returns true only if a row was actually removed.
            using (SQLiteConnection conn = new SQLiteConnection($"Data Source=data/meterdata.db;Version=3;"))
            {
                conn.Open();
                SQLiteCommand cmd = new SQLiteCommand("delete from meterList where espid=@espid and chid=@chid", conn);
                cmd.Parameters.AddWithValue("@espid", espid);
                cmd.Parameters.AddWithValue("@chid", chid);
                return cmd.ExecuteNonQuery() > 0;
            }
        }

        /// <summary>
        /// 清空meterlist表
        /// </summary>
        public static void ClearMeterList()
        {
            using (SQLiteConnection conn = new SQLiteConnection($"Data Source=data/meterdata.db;Version=3;"))
            {
                conn.Open();
                SQLiteCommand cmd = new SQLiteCommand("delete from meterList", conn);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 获取meterlist表中所有在线通道
        /// </summary>
        public static List<MeterListItem> GetMeterList()
        {
            // Ordered by espid and then chid, so channels of the same device come out together.
            var list = new List<MeterListItem>();
            using (SQLiteConnection conn = new SQLiteConnection($"Data Source=data/meterdata.db;Version=3;"))
            {
                conn.Open();
                SQLiteCommand cmd = new SQLiteCommand("select espid, chid from meterList order by espid, chid", conn);
                using (SQLiteDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        list.Add(new MeterListItem(Convert.ToInt32(dr[0]), Convert.ToInt32(dr[1])));
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// 检查meterlist表中是否存在指定通道
        /// </summary>
        public static bool MeterListExists(int espid, int chid)
        {
            // ExecuteScalar returns null when no row matches, which gives false.
            using (SQLiteConnection conn = new SQLiteConnection($"Data Source=data/meterdata.db;Version=3;"))
            {
                conn.Open();
                SQLiteCommand cmd = new SQLiteCommand("select 1 from meterList where espid=@espid and chid=@chid limit 1", conn);
                cmd.Parameters.AddWithValue("@espid", espid);
                cmd.Parameters.AddWithValue("@chid", chid);
                return cmd.ExecuteScalar() != null;
            }
        }
        #endregion

  
 

        /// <summary>
        /// 获取参数类型列表
        /// </summary>
        /// <returns></returns>
        public static List<Meter_type> GetTypes()
        {
            List<Meter_type> typeList = new List<Meter_type>();
            // KCCommun.db is opened from the current directory, not from data/.
            using (SQLiteConnection cmdconn = new SQLiteConnection($"Data Source=KCCommun.db;Version=3;"))
            {
                cmdconn.Open();
                SQLiteCommand cmd;
                cmd = new SQLiteCommand("select * from metertype", cmdconn);
                SQLiteDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    typeList.Add(new Meter_type
                    {
                        M_metertype = (string)(dr["metertype"]),
                        M_alm = Convert.ToInt32(dr["alm"]),
                        M_channels = Convert.ToInt32(dr["channels"]),
                        M_id = Convert.ToInt32(dr["id"]),
                        M_txkind = Convert.ToInt32(dr["txkind"]),
                        M_out = Convert.ToInt32(dr["out"])
                    });

                }
                dr.Close();
            }
            return typeList;
        }

        /// <summary>
        /// 获取读写参数表
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="channel"></param>
        /// <returns></returns>
        public static List<Meter_Parameter> GetParameters(string tableName, int channel)
        {
            // The table name is wrapped in square brackets with each ']' doubled, so the whole
            // string is read as one quoted identifier. The rows returned are those with ParamType
            // 0 or ParamType equal to channel.
            List<Meter_Parameter> parList = new List<Meter_Parameter>();
            using (SQLiteConnection cmdconn = new SQLiteConnection($"Data Source=KCCommun.db;Version=3;"))
            {
                cmdconn.Open();
                SQLiteCommand cmd;
                string safeTable = "[" + (tableName ?? string.Empty).Replace("]", "]]") + "]";
                cmd = new SQLiteCommand("select * from " + safeTable + " where ParamType=0 or ParamType=@channel", cmdconn);
                cmd.Parameters.AddWithValue("@channel", channel);
                SQLiteDataReader dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    parList.Add(new Meter_Parameter()
                    {
                        param_Caption = (string)(dr["ParaMenu_CaptionC"]),
                        param_Dot = Convert.ToInt32(dr["ParaMenu_Dot"]),

                        param_ID = Convert.ToInt32(dr["ParaMenu_Cmd16H"]),

                        Param_LowerLimit = Convert.ToInt32(dr["ParaMenu_Min"]),
                        Param_UpperLimit = Convert.ToInt32(dr["ParaMenu_Max"]),
                        param_Value = 0,                   
                    });
                }
                dr.Close();
            }
            return parList;
        }

        /// <summary>
        /// 检查用户密码
        /// </summary>
        public static bool CheckUserPass(string username, string userpwd)
        {
            // Null or empty name or password fails before any database access.
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(userpwd))
            {
                return false;
            }
            // On first use this creates meterdata.db with its tables and seed user. A creation
            // error is reported as a failed login.
            if (Create_meterdata() == -1)
            {
                return false;
            }

            byte[] pwd_bytes = System.Text.Encoding.Default.GetBytes(userpwd);
            System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] res = md5.ComputeHash(pwd_bytes);
            // BitConverter gives uppercase hex pairs joined by dashes, and removing them yields
            // the stored format. For example, bytes 0x0A 0xFF become "0A-FF", then "0AFF".
            string res_str = BitConverter.ToString(res).Replace("-", "");

            using (SQLiteConnection loginconn = new SQLiteConnection($"Data Source=data/meterdata.db;Version=3;"))
            {
                loginconn.Open();
                // Both the name and the digest must match exactly in the same row; any row found
                // means success.
                SQLiteCommand loginCmd = new SQLiteCommand("select rowid from userdb where Uname=@Uname and Upass=@Upass", loginconn);
                loginCmd.Parameters.AddWithValue("@Uname", username);
                loginCmd.Parameters.AddWithValue("@Upass", res_str);
                if (loginCmd.ExecuteScalar() == null)
                {
                    return false;
                }
            }

            return true;
        }



        /// <summary>
        /// 编辑用户
        /// </summary>
        public static bool EditUserPass(string username, string userpwd1, string userpwd2)
        {
            // Hashes the old and new passwords the same way as CheckUserPass. Unlike that method,
            // it does not call Create_meterdata, so meterdata.db must already exist.
            System.Security.Cryptography.MD5 md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] pwd_bytes = System.Text.Encoding.Default.GetBytes(userpwd1);
            byte[] res = md5.ComputeHash(pwd_bytes);
            string res_str = BitConverter.ToString(res).Replace("-", "");

            pwd_bytes = System.Text.Encoding.Default.GetBytes(userpwd2);
            res = md5.ComputeHash(pwd_bytes);
            string res_str2 = BitConverter.ToString(res).Replace("-", "");

            using (SQLiteConnection conn = new SQLiteConnection($"Data Source=data/meterdata.db;Version=3;"))
            {
                conn.Open();
                SQLiteCommand cmd = new SQLiteCommand("select rowid from userdb where Uname=@Uname and Upass=@Upass", conn);
                cmd.Parameters.AddWithValue("@Uname", username);
                cmd.Parameters.AddWithValue("@Upass", res_str);
                // If the old password does not match, the method returns false and the stored
                // digest is left unchanged.
                if (cmd.ExecuteScalar() == null)
                {
                    return false;
                }
                // Updates every row with this Uname to the new digest.
                cmd = new SQLiteCommand("update userdb set Upass=@Upass where Uname=@Uname", conn);
                cmd.Parameters.AddWithValue("@Upass", res_str2);
                cmd.Parameters.AddWithValue("@Uname", username);
                cmd.ExecuteNonQuery();
            }
            return true;
        }
    }
}
