/*
 * Runs a TCP server for ESP8266 devices: it accepts connections, keeps each one as a
 * CTcpServerClient keyed by a running connection ID, and on a timer sends every client the
 * standard query frame, or sends the command prepared by bufferHolder to the one device it
 * targets. Device reports reach TcpServerClient_OnMessage, which drops older connections of the
 * same device and forwards messages to MessagePost. Meter values pushed through UpdateMeterInfo
 * land in meterDict and raise MeterUpdated. The built-in MeterUpdated handler throttles values per
 * device channel into a queue, and a background worker writes that queue in batches through
 * Cslite. A UDP announcement goes out when listening starts and on every third timer tick. The
 * usual order is construction (which already binds the port), multListener, StartTimer and
 * StartLogging, then Dispose, which stops the timer, flushes the log queue and closes the listener
 * and clients.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Timers; // 用于 DLL 内部计时
using System.Windows.Forms;

namespace ObveZa.app
{
    /// <summary>
    /// TCP服务器类 - 服务端通信管理器
    /// 功能：
    /// 1. 创建TCP监听，接受客户端连接
    /// 2. 管理多个客户端连接
    /// 3. 处理客户端数据收发
    /// 4. 定时广播命令
    /// 5. 实例管理和资源释放
    /// 
    /// 使用方法：
    /// CTcpServer server = new CTcpServer("127.0.0.1", 20001, 1000);
    /// server.multListener(); // 启动监听
    /// server.sendCommand(0, commandBytes); // 发送命令
    /// </summary>
    public class CTcpServer : IDisposable
    {
        private const int LogBatchSize = 200; // 每次最多取出/写入的数量（可调）
        private const int LogQueueLimit = 10000; // 内存队列上限，防止内存泄漏/溢出
        /// <summary>
        /// Filled by Cslite.GetTypes() as a field initializer, so it runs for each instance before
        /// the constructor body.
        /// </summary>
        public List<Meter_type> LmeterType = Cslite.GetTypes();

        /// <summary>
        /// Counts timer ticks between UDP startup announcements; Timer_Elapsed resets it once it
        /// passes 2, so one announcement goes out every third tick.
        /// </summary>
        int broadcast_Time = 0;
        /// <summary>
        /// Drives Timer_Elapsed; the constructor creates it disabled, and it is switched on and off
        /// only through StartTimer and StopTimer.
        /// </summary>
        private readonly System.Timers.Timer _timer;

        // 事件定义
        public event EventHandler<ErrorEventArgs> ErrorPost;
        /// <summary>
        /// Raised for every client message except the client's own CmdSID 5 close notice, which
        /// reaches it through removeClient instead. It fires on whichever thread produced the
        /// message.
        /// </summary>
        public event EventHandler<MessageEventArgs> MessagePost;

        // 主管对象
        private CancellationTokenSource tokenSource;
        /// <summary>
        /// Bound and started in the constructor; endListener and Dispose stop it and set it to
        /// null.
        /// </summary>
        private TcpListener tcpListener;
        /// <summary>
        /// Keyed by the server-assigned connection ID from tcpID, not by the device's ESP8266 ID,
        /// so a device that reconnects gets a new key.
        /// </summary>
        public ConcurrentDictionary<int, CTcpServerClient> clientDict;
        // key -> Tcp_meter
        public ConcurrentDictionary<string, Tcp_meter> meterDict;

        // 最大允许的并发客户端连接数（用于防止连接风暴）
        public int MaxClients { get; set; }

        // 当有Meter对象被覆盖时触发（旧->新）。
        // 外部应在 UI 线程上更新控件以保证线程安全。
        public event EventHandler<MeterUpdatedEventArgs> MeterUpdated;

        // 后台线程
        private Task m_Task;
        /// <summary>
        /// Both log-worker fields are non-null from StartLogWorker until StopLogWorkerAndFlush
        /// clears them, and IsLogging reads _logWorker.
        /// </summary>
        private CancellationTokenSource _logToken;
        private Task _logWorker;
        /// <summary>
        /// Target device of the pending command written by bufferHolder; Timer_Elapsed reads it
        /// under _bufferLock and puts it back to -1 after copying the frame.
        /// </summary>
        private volatile int _Edit_esp8266ID = -1; // 使用 volatile 确保跨线程可见性
        
        // 通信变量
        private int tcpID;
        /// <summary>
        /// Reused 8-byte command frame. Writes in bufferHolder and the copy in Timer_Elapsed both
        /// hold _bufferLock, so a tick never sends a half-written frame.
        /// </summary>
        private byte[] rwparambuffer = new byte[8];
        private readonly object _bufferLock = new object(); // 保护 rwparambuffer 的原子访问
        // Broadcast 时发送的标准查询帧
        readonly byte[] getpvbuffer = { 0x01, 0x03, 0x00, 0xfe, 0x00, 0x01, 0xe5, 0xfa };
        /// <summary>
        /// Paces the accept loop in multListener: it is reset before each BeginAcceptTcpClient and
        /// set by callBack or endListener, so at most one accept is pending at a time.
        /// </summary>
        private ManualResetEvent manualResetEvent = new ManualResetEvent(false);
        // 值为 true 表示已释放
        private bool disposed = false;

        // 写日志相关字段
        private readonly ConcurrentQueue<LogEntry> _logQueue = new ConcurrentQueue<LogEntry>();
        /// <summary>
        /// Holds, per "esp_channel" key, the UTC time of the last entry queued for logging; it is
        /// read and updated only in CTcpServer_OnMeterUpdated.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _lastLogTimes = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Minimum gap in milliseconds between two logged values of the same channel; 0 or a
        /// negative value lets every update through the throttle.
        /// </summary>
        public int LogIntervalMs { get; set; }

        // 内部日志条目结构
        private class LogEntry
        {
            public int EspId;
            public int Channel;
            /// <summary>
            /// Pv and P_dot are kept raw; they become display text only at write time, through
            /// Cinf.FormatDisplayValue.
            /// </summary>
            public int Pv;
            public int P_dot;
            /// <summary>
            /// Local time from DateTime.Now at enqueue, unlike the UTC times used for throttling.
            /// </summary>
            public DateTime Timestamp;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ip">服务器IP地址</param>
        /// <param name="port">监听端口</param>
        /// <param name="intervalMilliseconds">广播间隔（毫秒）</param>
        public CTcpServer(string ip, int port, double intervalMilliseconds)
        {
            // 初始化 DLL 内部计时器
            _timer = new System.Timers.Timer(intervalMilliseconds);
            // Ticks repeat every intervalMilliseconds once StartTimer is called; the constructor
            // leaves the timer stopped.
            _timer.Elapsed += Timer_Elapsed;
            _timer.AutoReset = true;
            _timer.Enabled = false; // 默认不启用，由外部调用 StartTimer() 开启
            // With no synchronizing object, Elapsed runs on thread-pool threads, so a slow tick
            // can overlap the next one.
            _timer.SynchronizingObject = null; // 在线程池线程执行 Timer_Elapsed，避免强制回到 UI 线程

            //初始化参数
            clientDict = new ConcurrentDictionary<int, CTcpServerClient>();
            meterDict = new ConcurrentDictionary<string, Tcp_meter>();
            tcpID = 0;
            // Checked in callBack against clientDict.Count; a value of 0 or less removes the
            // limit.
            MaxClients = 200; // 默认并发连接上限

            // IPAddress.Parse throws on a malformed address and Start throws if the port cannot be
            // bound, so a failed bind surfaces from the constructor, before multListener is ever
            // called.
            tcpListener = new TcpListener(IPAddress.Parse(ip), port);
            tcpListener.Start();

            // Subscribed before any caller can add handlers, so the logging throttle runs first on
            // every MeterUpdated raise.
            MeterUpdated += CTcpServer_OnMeterUpdated;
            // With the default of 60000 ms, each device channel is queued for the database at most
            // once a minute.
            LogIntervalMs = 60000; // 默认 1 分钟写一次
        }
        /// <summary>
        /// 设置下一个要发送的 Modbus 命令并记录目标设备 ID。
        /// param == -1 时构建读寄存器 0x00FD 的查询帧。
        /// 其他值时构建单数据帧写命令：{0x01, 0x06, hi(param), lo(param), hi(p_value), lo(p_value), CRC_lo, CRC_hi}
        /// </summary>
        public void bufferHolder(int esp8266ID, int param =  -1, int p_value = 0)
        {
            // Same lock as Timer_Elapsed, so the target ID and the frame bytes are always taken as
            // a matching pair.
            lock (_bufferLock)
            {
                // Only one command can be pending; a second call before the next tick replaces
                // both the frame and the target.
                _Edit_esp8266ID = esp8266ID;
                if (param == -1)
                {
                    // Fixed read frame with its check bytes already written in, so no CRC call is
                    // made on this branch.
                    rwparambuffer[0] = 0x01;
                    rwparambuffer[1] = 0x03;
                    rwparambuffer[2] = 0x00;
                    rwparambuffer[3] = 0xFD;
                    rwparambuffer[4] = 0x00;
                    rwparambuffer[5] = 0x01;
                    rwparambuffer[6] = 0x15;
                    rwparambuffer[7] = 0xFA;
                }
                else
                {
                    rwparambuffer[0] = 0x01;
                    rwparambuffer[1] = 0x06;
                    // Masking keeps only the low 16 bits, which also keeps Convert.ToByte in
                    // range. For example, param 16 and p_value 500 give bytes 0x00, 0x10, 0x01,
                    // 0xF4, and p_value -1 gives 0xFF, 0xFF.
                    rwparambuffer[2] = Convert.ToByte((param >> 8) & 0xff);
                    rwparambuffer[3] = Convert.ToByte(param & 0xff);
                    rwparambuffer[4] = Convert.ToByte((p_value >> 8) & 0xff);
                    rwparambuffer[5] = Convert.ToByte(p_value & 0xff);
                    // CMeterXeyi.CRC_MODBUS receives the buffer and a length of 6; bytes 6 and 7
                    // are not set anywhere else on this branch.
                    CMeterXeyi.CRC_MODBUS(rwparambuffer, 6);
                }
            }
        }
        /// <summary>
        /// DLL 内部计时器触发 -> 取出待发送命令并广播
        /// </summary>
        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The frame is cloned inside the lock, so the send works on a private copy that a
            // later bufferHolder call cannot change.
            byte[] sendBuf = null;
            int targetEspId = 0;
            lock (_bufferLock)
            {
                targetEspId = _Edit_esp8266ID;
                // Any nonzero stored ID takes the clone path, including the -1 reset value; the ID
                // is then reset to -1.
                if (targetEspId != 0)
                {
                    sendBuf = (byte[])rwparambuffer.Clone();
                    _Edit_esp8266ID = -1;
                }
            }
            // Broadcast gives the copied frame only to clients whose ID_Esp8266 equals
            // targetEspId; all other clients still get the standard query frame.
            if (sendBuf != null)
            {
                Broadcast(sendBuf, targetEspId);
            }
            else
            {
                // With ID 0 and a null buffer, Broadcast sends the standard query frame to every
                // client.
                Broadcast(null, 0);
            }

            // Example: ticks raise the counter to 1, then 2, then 3. At 3 it resets to 0 and the
            // UDP announcement goes out, so with a 1000 ms interval the announcement repeats about
            // every 3 seconds.
            broadcast_Time++;
            if (broadcast_Time > 2)
            {
                broadcast_Time = 0;
                // Failures are swallowed here so a network error never stops the timer ticks;
                // BroadcastServerStartup already reports its own outer errors through ErrorPost.
                try { BroadcastServerStartup(50001); } catch { }
            }
        }

        /// <summary>
        /// 外部控制：开启或关闭广播计时器
        /// </summary>
        public void StartTimer()
        {
            // The Enabled checks in StartTimer and StopTimer make repeated calls do nothing.
            if (!_timer.Enabled)
            {
                _timer.Start();
            }
        }

        public void StopTimer()
        {
            if (_timer.Enabled)
            {
                _timer.Stop();
            }
        }

        /// <summary>
        /// 为指定的 esp8266 id 初始化多个通道的 Meter 对象并存入 meterDict
        /// </summary>
        public void InitializeMetersForEsp(int espId, int meterId, int channels)
        {
            if (meterDict == null) return;
            // Keys run from espId_0 to espId_(channels-1); a channels value of 0 or less adds
            // nothing.
            for (int ch = 0; ch < channels; ch++)
            {
                string key = $"{espId}_{ch}";
                // TryAdd leaves an existing entry under the same key untouched, so calling this
                // again does not reset meters already replaced through UpdateMeterInfo.
                meterDict.TryAdd(key, new Tcp_meter(espId, meterId, ch));
            }
        }

        /// <summary>
        /// 更新指定（数据库中的）Meter 到调度中心的 meterDict。
        /// 该方法保证原子地替换值并触发 MeterUpdated 事件（在调度中心线程上）。
        /// 返回更新后的 Meter（与传入相同）。
        /// </summary>
        public Tcp_meter UpdateMeterInfo(Tcp_meter updated)
        {
            if (updated == null) return null;
            // Returns the input without raising MeterUpdated when the dictionary is missing.
            if (meterDict == null) return updated;

            // Uses the same "esp_channel" key format as InitializeMetersForEsp and the logging
            // throttle; for example, device 7 channel 2 gives "7_2".
            string key = $"{updated.ID_Esp8266}_{updated.Channel}";

            // Captured from whichever AddOrUpdate delegate ran; oldMeter stays null when the key
            // was new.
            Tcp_meter oldMeter = null;
            Tcp_meter newMeter = null;

            // 使用 AddOrUpdate 保证原子替换
            var result = meterDict.AddOrUpdate(key, k =>
            {
                newMeter = updated;
                return updated;
            }, (k, old) =>
            {
                // ConcurrentDictionary may run these delegates more than once under contention, so
                // they only record values and return updated.
                oldMeter = old;
                newMeter = updated;
                return updated;
            });

            // 触发事件（如果有订阅者）
            var handler = MeterUpdated;
            if (handler != null)
            {
                try
                {
                    // The event runs synchronously on the caller's thread, with the internal
                    // logging handler first; other subscribers must marshal to the UI thread
                    // themselves.
                    var args = new MeterUpdatedEventArgs { Key = key, EspId = updated.ID_Esp8266, Channel = updated.Channel, OldMeter = oldMeter, NewMeter = newMeter };
                    // An exception from a handler is swallowed, but it also ends the multicast
                    // call, so any handlers after it are skipped for this update.
                    handler(this, args);
                }
                catch { }
            }

            // result is always the updated instance, since both delegates return it.
            return result;
        }
        /// <summary>
        /// 尝试从内存的 meterDict 中获取指定 key 的 Meter 实例。
        /// 返回 true 表示找到并通过 out 返回；调用方应自行检查返回值及字段是否已被真正更改。
        /// </summary>
        public bool TryGetMeter(string key, out Tcp_meter meter)
        {
            // meter is null whenever false is returned, including for a null or empty key.
            meter = null;
            if (meterDict == null || string.IsNullOrEmpty(key)) return false;
            return meterDict.TryGetValue(key, out meter);
        }

        /// <summary>
        /// 返回 meterDict 中属于指定 esp8266 id 的所有 Meter 实例快照
        /// </summary>
        public List<Tcp_meter> GetMetersForEsp(int espId)
        {
            if (meterDict == null) return new List<Tcp_meter>();
            // ToList copies the matching entries at call time, so later additions are not
            // reflected, though the Tcp_meter objects themselves are shared with meterDict.
            return meterDict.Values.Where(m => m != null && m.ID_Esp8266 == espId).ToList();
        }
        /// <summary>
        /// 尝试移除指定 key 的 Meter 对象。
        /// 返回 true 表示移除成功。
        /// </summary>
        public bool TryRemoveMeter(string key)
        {
            if (meterDict == null || string.IsNullOrEmpty(key)) return false;
            return meterDict.TryRemove(key, out _);
        }

        /// <summary>
        /// 尝试移除指定 esp8266ID 对应的所有通道的 Meter 对象。
        /// 返回移除的数量。
        /// </summary>
        public int RemoveMetersForEsp(int espId)
        {
            if (meterDict == null) return 0;

            // The trailing underscore keeps the prefix exact: espId 1 matches "1_0" and "1_3" but
            // not "12_0".
            List<string> keysToRemove = meterDict.Keys.Where(k => k != null && k.StartsWith($"{espId}_")).ToList();
            int removed = 0;
            foreach (string k in keysToRemove)
            {
                // Keys that another thread removes between the snapshot and TryRemove are not
                // counted.
                if (meterDict.TryRemove(k, out _)) removed++;
            }
            return removed;
        }
        public List<KeyValuePair<string, Tcp_meter>> GetAllMetersSnapshot()
        {
            if (meterDict == null) return new List<KeyValuePair<string, Tcp_meter>>();
            // ToArray takes a point-in-time copy of all pairs, so callers can iterate it while
            // other threads update meterDict.
            return meterDict.ToArray().ToList();
        }

        private void StartLogWorker()
        {
            // A second call while logging is active does nothing, so only one worker drains the
            // queue.
            if (_logWorker != null) return;
            _logToken = new CancellationTokenSource();
            // LongRunning gives the loop its own thread instead of holding a thread-pool thread
            // for as long as logging runs.
            _logWorker = Task.Factory.StartNew(() => LogWorkerLoop(_logToken.Token), TaskCreationOptions.LongRunning);
        }

        // 公共方法：外部触发开始记录（安全封装）
        public void StartLogging()
        {
            // Any failure starting the worker is swallowed, so callers should check IsLogging
            // afterwards.
            try { StartLogWorker(); } catch { }
        }
        // 公共方法：外部触发停止记录并刷新剩余内存数据（安全封装）
        public void StopLogging()
        {
            try { StopLogWorkerAndFlush(); } catch { }
        }
        // 公共方法：查询是否正在记录（用于外部做决策）
        public bool IsLogging
        {
            // Reports true from StartLogWorker until StopLogWorkerAndFlush clears the worker, even
            // if the loop has already exited.
            get { return _logWorker != null; }
        }
        /// <summary>
        /// Stops the worker, then writes whatever remains in the queue; both StopLogging and
        /// Dispose end up here.
        /// </summary>
        private void StopLogWorkerAndFlush()
        {
            try
            {
                // Cancellation makes the worker leave its waits and retries early; it re-queues a
                // group whose write was cut short this way.
                if (_logToken != null) _logToken.Cancel();
            }
            catch { }

            try
            {
                try
                {
                    // The wait is capped at 5 seconds; if the worker has not ended by then, the
                    // drain below continues anyway.
                    if (_logWorker != null)
                    {
                        // 为避免主线程长时间阻塞，限制等待时间为 5 秒
                        _logWorker.Wait(5000);
                    }
                }
                catch { }
            }
            finally
            {
                // 最后尝试把队列里的数据写入数据库（避免丢失）
                try
                {
                    // Runs in finally, so queued entries get one write attempt even if waiting on
                    // the worker threw.
                    List<LogEntry> all = new List<LogEntry>();
                    LogEntry tmp;
                    while (_logQueue.TryDequeue(out tmp))
                    {
                        all.Add(tmp);
                    }

                    if (all.Count > 0)
                    {
                        // Entries are grouped by device because Cslite.WriteBatch takes one device
                        // ID per call; a group that fails here is dropped without a retry or an
                        // error report.
                        var groups = all.GroupBy(x => x.EspId);
                        foreach (var g in groups)
                        {
                            int espId = g.Key;
                            try { Cslite.Create_dataLog(espId.ToString()); } catch { }

                            try
                            {
                                var batch = g.Select(x => new Cslite.BatchItem { Channel = x.Channel, Value = Cinf.FormatDisplayValue(x.Pv, x.P_dot), Time = x.Timestamp }).ToList();
                                try { Cslite.WriteBatch(espId, batch); } catch { }
                            }
                            catch { }
                        }
                    }
                } catch { }
                            try
                            {
                                // Clearing the token and the worker makes IsLogging false and lets
                                // StartLogging create a fresh worker later.
                                if (_logToken != null) { _logToken.Dispose(); _logToken = null; }
                            } catch { }
                            _logWorker = null;
                            // 请求 Cslite 关闭持久化 writer 以避免残留写线程
                            try { Cslite.ShutdownWriters(); } catch { }
            }
        }

        
        /// <summary>
        /// 保存缓存的日志数据到数据库（同步方式，用于应用程序退出时）
        /// 此方法会阻塞直到所有数据写入完成
        /// </summary>
        public void SaveCacheToDatabase()
        {
            // Unlike StopLogging, this drains the queue without stopping the worker, so a running
            // worker can still take and write entries at the same time.
            try
            {
                // 取出所有内存中的日志条目
                List<LogEntry> all = new List<LogEntry>();
                LogEntry tmp;
                // Draining stops at the first moment the queue is empty; entries added during the
                // drain may or may not be taken.
                while (_logQueue.TryDequeue(out tmp))
                {
                    all.Add(tmp);
                }

                if (all.Count > 0)
                {
                    // 按 Esp8266ID 分组，每组写入对应的数据库表
                    var groups = all.GroupBy(x => x.EspId);
                    foreach (var g in groups)
                    {
                        int espId = g.Key;
                        // 确保该 Esp 的日志表存在
                        try { Cslite.Create_dataLog(espId.ToString()); } catch { }

                        try
                        {
                            // 构造批量数据
                            var batch = g.Select(x => new Cslite.BatchItem { Channel = x.Channel, Value = Cinf.FormatDisplayValue(x.Pv, x.P_dot), Time = x.Timestamp }).ToList();

                            // Per-group failures are swallowed; only errors outside the group loop
                            // reach ErrorPost.
                            try { Cslite.WriteBatch(espId, batch); } catch { }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorPost?.Invoke(this, new ErrorEventArgs { error = ex });
            }
        }

        /// <summary>
        /// Runs on the LongRunning worker until its token is cancelled, pulling batches from
        /// _logQueue and writing them per device.
        /// </summary>
        private void LogWorkerLoop(CancellationToken token)
        {
            // One list is reused across passes, and each pass writes at most LogBatchSize (200)
            // entries.
            List<LogEntry> batch = new List<LogEntry>(LogBatchSize);

            while (!token.IsCancellationRequested)
            {
                try
                {
                    batch.Clear();
                    // 批量取出缓存的日志条目（直到达到批量大小或队列为空）
                    LogEntry tmp;
                    // Example: with 450 entries queued, successive passes take 200, then 200, then
                    // 50.
                    while (batch.Count < LogBatchSize && _logQueue.TryDequeue(out tmp))
                    {
                        batch.Add(tmp);
                    }

                    // 如果没有取到数据，则等待一段时间再继续（使用可取消的等待）
                    if (batch.Count == 0)
                    {
                        // WaitOne on the token's handle returns early when cancellation is
                        // requested, so stopping never waits out the full 300 ms.
                        try { token.WaitHandle.WaitOne(300); } catch { Thread.Sleep(300); }
                        continue;
                    }

                    // 按 Esp8266ID 分组，每组写入对应的数据库表
                    var groups = batch.GroupBy(x => x.EspId);
                    foreach (var g in groups)
                    {
                        int espId = g.Key;
                        // 确保该 Esp 的日志表存在
                        try { Cslite.Create_dataLog(espId.ToString()); } catch { }

                        // The group is materialized once, so the same entries can be put back in
                        // the queue if cancellation interrupts writing.
                        var list = g.ToList();
                        var items = list.Select(x => new Cslite.BatchItem { Channel = x.Channel, Value = Cinf.FormatDisplayValue(x.Pv, x.P_dot), Time = x.Timestamp }).ToList();

                        // 尝试写入，最多重试 3 次
                        bool success = false;
                        int attempts = 0;
                        // Up to three attempts run with 200 ms between them. After the third
                        // failure the error is reported once and the group's items are not put
                        // back in the queue. Cancellation also ends the attempts, and then the
                        // unwritten items go back to the queue for the final flush.
                        while (!success && attempts < 3 && !token.IsCancellationRequested)
                        {
                            attempts++;
                            try
                            {
                                Cslite.WriteBatch(espId, items);
                                success = true;
                            }
                            catch (Exception ex)
                            {
                                if (attempts >= 3)
                                {
                                    ErrorPost?.Invoke(this, new ErrorEventArgs { error = ex });
                                }
                                // 小延迟避免紧凑循环（使用可取消等待）
                                try { token.WaitHandle.WaitOne(200); } catch { Thread.Sleep(200); }
                            }
                        }
                        // Re-queued entries go behind any newer ones, so queue order no longer
                        // matches timestamp order for the final flush.
                        if (!success && token.IsCancellationRequested) list.ForEach(_logQueue.Enqueue);
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Unexpected errors are reported and the loop keeps running after a 500 ms
                    // pause; only cancellation ends it.
                    ErrorPost?.Invoke(this, new ErrorEventArgs { error = ex });
                    // 发生异常时短暂等待以避免紧凑错误循环（使用可取消等待）
                    try { token.WaitHandle.WaitOne(500); } catch { Thread.Sleep(500); }
                }
            }
        }

        private void CTcpServer_OnMeterUpdated(object sender, MeterUpdatedEventArgs e)
        {
            try
            {
                // Updates without a new meter are ignored, and errors are swallowed so they never
                // reach the caller of UpdateMeterInfo.
                if (e == null || e.NewMeter == null) return;

                int espId = e.EspId;
                int channel = e.Channel;
                // The int values are copied here, so the logged entry keeps the values as of this
                // update even if the meter object changes later.
                int pv = e.NewMeter.Pv;
                int pDot = e.NewMeter.meterPD;
                // UTC is used for the interval comparison, so local clock shifts such as daylight
                // saving do not distort the gap.
                DateTime now = DateTime.UtcNow;
                string key = $"{espId}_{channel}";

                bool shouldLog = false;
                // The first update for a key is always logged; later ones only when at least
                // LogIntervalMs has passed. With 60000 ms: logged at 10:00:00, skipped at 10:00:30
                // (stored time kept), logged at 10:01:00.
                _lastLogTimes.AddOrUpdate(key, _ =>
                {
                    shouldLog = true;
                    return now;
                }, (_, old) =>
                {
                    // Returning old on a skip keeps the interval measured from the last logged
                    // value, not from the last update.
                    if ((now - old).TotalMilliseconds >= LogIntervalMs)
                    {
                        shouldLog = true;
                        return now;
                    }
                    return old;
                });

                // 仅在需要时入队（保持入队本地时间以便数据库或显示使用）
                // _logQueue 已在字段初始化时赋值，无需再检查 null
                if (shouldLog && _logQueue.Count < LogQueueLimit)
                {
                    // When the queue already holds LogQueueLimit entries the value is dropped, but
                    // the throttle time above has already moved forward, so that channel waits a
                    // full interval before the next attempt.
                    _logQueue.Enqueue(new LogEntry { EspId = espId, Channel = channel, Pv = pv, P_dot = pDot, Timestamp = DateTime.Now });
                }
            }
            catch { }
        }

        /// <summary>
        /// 开始监听客户端连接请求
        /// </summary>
        public void multListener()
        {
            //创建主管对象
            tokenSource = new CancellationTokenSource();

            // 在启动监听前按需广播服务器已启动
            try { BroadcastServerStartup(); } catch { }

            // The loop runs as a task that handles one accept at a time. Cancellation is checked
            // only at the top of each pass, which is why endListener also sets the event to
            // release a waiting pass.
            m_Task = Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    //根据tokenSource判断是否要结束循环
                    if (tokenSource.IsCancellationRequested)
                    {
                        return;
                    }

                    //把事件对象（ManualResetEvent）设置成无信号状态
                    manualResetEvent.Reset();
                    try
                    {
                        //监听请求连接事件，如果有任意的客户端请求连接，就执行回调函数
                        tcpListener.BeginAcceptTcpClient(new AsyncCallback(callBack), tcpListener);

                        // 此时设备为阻塞状态（直到manualResetEvent收到信号）等待callBack函数处理完连接请求
                        manualResetEvent.WaitOne();
                    }
                    catch (ObjectDisposedException)
                    {
                        // 当 tcpListener 被关闭/释放时，BeginAcceptTcpClient 可能抛出 ObjectDisposedException，退出循环
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Other errors are reported and the loop retries after 50 ms instead of
                        // spinning.
                        ErrorPost?.Invoke(this, new ErrorEventArgs { error = ex });
                        System.Threading.Thread.Sleep(50);
                    }
                }
            }, tokenSource.Token);
        }

        /// <summary>
        /// 响应客户端连接请求
        /// </summary>
        /// <param name="ar"></param>
        private void callBack(IAsyncResult ar)
        {
            // AsyncState is the listener that multListener passed to BeginAcceptTcpClient.
            TcpListener listener = (TcpListener)ar.AsyncState;

            try
            {
                // 若监听器已被释放则直接返回
                if (listener == null || listener.Server == null || !listener.Server.IsBound)
                    return;

                // EndAcceptTcpClient throws ObjectDisposedException once the listener has been
                // stopped, and the handler below treats that as shutdown.
                TcpClient ret = listener.EndAcceptTcpClient(ar);

                // 超过最大并发限制时，立即关闭新连接以做方便的拒绝
                try
                {
                    // Over the limit, the socket is closed at once and the accept loop is
                    // released. The count is read without a lock, so concurrent accepts can
                    // briefly pass the limit.
                    if (MaxClients > 0 && clientDict.Count >= MaxClients)
                    {
                        try { ret.Close(); } catch { }
                        manualResetEvent.Set();
                        return;
                    }
                }
                catch { }

                // Interlocked.Increment keeps IDs unique across concurrent callbacks; the first
                // connection gets 1, and IDs are never reused.
                int nextID = Interlocked.Increment(ref tcpID);

                // 为新连接创建 CTcpServerClient 实例，传入连接 TcpClient 与唯一 ID
                CTcpServerClient tcpClient = new CTcpServerClient(ret, nextID, this);
                // The handlers are attached before the client enters clientDict, so its first
                // messages and errors are forwarded.
                tcpClient.SendError += TcpServerClient_onErrorMessage;
                tcpClient.SendMessage += TcpServerClient_OnMessage;

                //把成功建立连接的客户端连接对象放到clientDict里面保存起来，方便管理
                clientDict.TryAdd(nextID, tcpClient);

                //用消息通知机制通知服务主窗口（调度中心）有客户端上线
                TcpServerClient_OnMessage(this, new MessageEventArgs { clientID = nextID, CmdSID = 4 });
                // Setting the event last means the accept loop starts the next
                // BeginAcceptTcpClient only after this client is registered.
                manualResetEvent.Set();
            }
            catch (ObjectDisposedException)
            {
                // 服务已被释放或监听器被关闭，静默返回
                return;
            }
            catch (SocketException se)
            {
                // A socket error on a single accept is reported, and the loop keeps accepting.
                ErrorPost?.Invoke(this, new ErrorEventArgs { error = se });
                manualResetEvent.Set();
            }
            catch (Exception ex)
            {
                ErrorPost?.Invoke(this, new ErrorEventArgs { error = ex });
                manualResetEvent.Set();
            }
        }


        /// <summary>
        /// 处理服务端用户对象送来的消息
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="e">消息数据</param>
        private void TcpServerClient_OnMessage(object sender, MessageEventArgs e)
        {
            // 如果是客户端关闭通知，移除客户端
            if (sender is CTcpServerClient && e.CmdSID == 5)
            {
                // Removal goes through removeClient, which raises its own CmdSID 5 notice with the
                // server as sender. That notice skips this branch and reaches MessagePost, so the
                // UI gets one close message per removed client.
                try
                {
                    removeClient(e.clientID);
                }
                catch { }
                return;
            }

            // 处理来自服务器客户端的 Meter 更新事件（CmdSID == 11）
            CTcpServerClient client = sender as CTcpServerClient;
            // For CmdSID 11, the clientID field carries the reporting device's ESP8266 ID rather
            // than a connection ID.
            if (client != null && e.CmdSID == 11)
            {
                try
                {
                    // 若来自设备的上报包含 esp8266 id（非 0），
                    // 则检查是否有同一 esp8266 的旧连接，有则 kill 掉旧连接。
                    int esp = e.clientID; // 上报中的 esp8266 id 放在 e.clientID 上
                    if (esp != 0)
                    {
                        // Every other connection claiming the same ESP8266 ID is removed, so the
                        // connection that reported most recently is the one kept.
                        int sockID = client.SockID;
                        // The keys are copied first so removeClient can change clientDict while
                        // the loop runs.
                        var keys = clientDict.Keys.ToList();
                        foreach (var k in keys)
                        {
                            try
                            {
                                if (k == sockID) continue; // 跳过当前连接者
                                CTcpServerClient other;
                                if (!clientDict.TryGetValue(k, out other) || other == null) continue;
                                if (other.ID_Esp8266 == esp)
                                {
                                    try { removeClient(k); } catch { }
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }

            // 转发给 UI 或其他监听者
            MessagePost?.Invoke(this, e);
        }

        /// <summary>
        /// 处理服务端用户对象送来的异常
        /// </summary>
        /// <param name="sender">发送者</param>
        /// <param name="e">消息数据</param>
        private void TcpServerClient_onErrorMessage(object sender, ErrorEventArgs e)
        {
            // Client errors are raised again with the server as sender.
            ErrorPost?.Invoke(this, e);
        }

        /// <summary>
        /// 删除一个连接服务端的用户对象
        /// </summary>
        /// <param name="id">用户ID</param>
        private void removeClient(int id)
        {
            try
            {
                // Only a successful TryRemove disposes and notifies, so removing the same ID more
                // than once produces a single close notice.
                if (clientDict.TryRemove(id, out var client))
                {
                    // 释放客户端资源
                    try
                    {
                        client.Dispose();
                    }
                    catch
                    {
                        // 忽略释放错误
                    }

                    // 通知有客户端关闭
                    TcpServerClient_OnMessage(this, new MessageEventArgs { clientID = id, CmdSID = 5 });
                }
            }
            catch (Exception e)
            {
                ErrorPost?.Invoke(this, new ErrorEventArgs { error = e });
            }
        }

        /// <summary>
        /// 结束主控连接监听线程
        /// </summary>
        public void endListener()
        {
            try
            {
                // 先请求取消监听任务
                try
                {
                    // Cancelling first makes the loop return at its next check instead of starting
                    // another accept.
                    if (tokenSource != null && !tokenSource.IsCancellationRequested)
                        tokenSource.Cancel();
                }
                catch { }

                // 释放可能阻塞的等待
                try { manualResetEvent.Set(); } catch { }

                // 停止监听任务，限制等待时间以避免阻塞 UI
                if (m_Task != null)
                {
                    // The 5-second cap keeps the caller from hanging if the loop does not end; the
                    // method continues either way.
                    try { m_Task.Wait(5000); } catch { }
                }

                // 释放所有客户端对象
                if (clientDict != null)
                {
                    // Clients are disposed here without going through removeClient, so no CmdSID 5
                    // notices are raised during shutdown.
                    foreach (var kv in clientDict)
                    {
                        try
                        {
                            kv.Value.Dispose();
                        }
                        catch
                        {
                            // 忽略释放错误
                        }
                    }

                    clientDict.Clear();
                }

                // 停止并释放监听器
                try
                {
                    if (tcpListener != null)
                    {
                        tcpListener.Stop();
                        // Nulling the field lets Dispose skip a second Stop.
                        tcpListener = null;
                    }
                }
                catch { }
            }
            catch (Exception e)
            {
                ErrorPost?.Invoke(this, new ErrorEventArgs { error = e });
            }
        }

        /// <summary>
        /// 发送命令给指定ID的用户对象
        /// </summary>
        /// <param name="userID">用户对象标识</param>
        /// <param name="buffer"></param>
        public void sendCommand(int userID, byte[] buffer)
        {
            try
            {
                // 安全获取并发送，使用 SendAsync 避免阻塞
                if (!clientDict.TryGetValue(userID, out var client) || client == null)
                    return;
                // An unknown or removed userID is ignored silently. The return value of SendAsync
                // is not used, so only exceptions thrown by the call itself reach the catch below.
                client.SendAsync(buffer);
            }
            catch (Exception ex)
            {
                ErrorPost?.Invoke(this, new ErrorEventArgs { error = ex });
                try
                {
                    // A failing send removes the client, which also raises its CmdSID 5 notice.
                    removeClient(userID);
                }
                catch { }
            }
        }

        /// <summary>
        /// 广播发送命令给所有ESP8266客户端
        /// </summary>
        /// <param name="buffer">发送的字节数组，默认为null（将使用getpvbuffer）</param>
        /// <param name="esp8266ID">目标ESP8266的ID，用于区分发送不同命令；传入0表示广播查询</param>
        public void Broadcast(byte[] buffer = null, int esp8266ID = 0)
        {
            // 逐个异步发送，避免一个客户端慢导致后续客户端延迟
            foreach (var kv in clientDict)
            {
                try
                {
                    if (kv.Value != null)
                    {
                        // A null buffer falls back to the standard query frame even for the
                        // targeted client. With esp8266ID 0, any client whose ID_Esp8266 is still
                        // 0 also matches.
                        if (esp8266ID == kv.Value.ID_Esp8266)
                        {
                            kv.Value.SendAsync(buffer ?? getpvbuffer);
                        }
                        else
                        {
                            kv.Value.SendAsync(getpvbuffer);
                        }
                    }
                }
                catch
                {
                    // ConcurrentDictionary allows removal during foreach, so the loop continues
                    // with the remaining clients.
                    try { removeClient(kv.Key); } catch { }
                }
            }
        }

        /// <summary>
        /// 实现IDisposable接口的Dispose方法
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes any later Dispose call return at once.
            if (disposed)
                return;

            // The finalizer passes false and releases nothing; that path only sets the flag.
            if (disposing)
            {
                // The timer is stopped first so that no tick sends to clients while they are being
                // torn down.
                try { StopTimer(); } catch { }

                // 通知日志工作线程停止，并给它一点时间把队列处理完
                try { StopLogWorkerAndFlush(); } catch { }

                // 先请求停止监听并取消任务
                try { endListener(); } catch { }

                // 释放 Timer、事件等
                try
                {
                    if (_timer != null) _timer.Dispose();
                }
                catch { }

                // 取消任何等待中的事件并释放 ManualResetEvent
                try
                {
                    if (manualResetEvent != null)
                    {
                        manualResetEvent.Dispose();
                    }
                }
                catch { }

                // 释放监听任务的取消源
                try
                {
                    // tokenSource is disposed only after endListener has cancelled it and waited
                    // for the loop.
                    if (tokenSource != null)
                    {
                        tokenSource.Dispose();
                        tokenSource = null;
                    }
                }
                catch { }

                // 停止监听器
                try
                {
                    if (tcpListener != null)
                    {
                        tcpListener.Stop();
                        tcpListener = null;
                    }
                }
                catch { }

                // 清空客户端与 meter 字典
                try { if (clientDict != null) clientDict.Clear(); } catch { }
                // meterDict is emptied only here; no other shutdown step clears it.
                try { if (meterDict != null) meterDict.Clear(); } catch { }
            }

            disposed = true;
        }

        ~CTcpServer()
        {
            Dispose(false);
        }

        /// <summary>
        /// 广播服务器启动通知到本地局域网网段
        /// </summary>
        public void BroadcastServerStartup(int port = 50001)
        {
            // Fixed announcement payload; the same bytes go to every broadcast target on the given
            // UDP port.
            byte[] payload = new byte[] { 0x18, 0x18, 0x17, 0x08 };
            try
            {
                using (UdpClient udp = new UdpClient())
                {
                    udp.EnableBroadcast = true;

                    // 有限广播
                    try
                    {
                        udp.Send(payload, payload.Length, new IPEndPoint(IPAddress.Broadcast, port));
                    }
                    catch { }

                    // 针对本机各网卡的子网广播
                    try
                    {
                        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                        {
                            // Only interfaces that are up, and only their IPv4 addresses with a
                            // known mask, are used.
                            if (ni.OperationalStatus != OperationalStatus.Up) continue;
                            var ipProps = ni.GetIPProperties();
                            if (ipProps == null) continue;

                            foreach (var ua in ipProps.UnicastAddresses)
                            {
                                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                                IPAddress ipAddr = ua.Address;
                                IPAddress mask = ua.IPv4Mask;
                                if (mask == null) continue;

                                byte[] ipBytes = ipAddr.GetAddressBytes();
                                byte[] maskBytes = mask.GetAddressBytes();
                                if (ipBytes.Length != 4 || maskBytes.Length != 4) continue;

                                byte[] broadcastBytes = new byte[4];
                                for (int i = 0; i < 4; i++)
                                {
                                    broadcastBytes[i] = (byte)(ipBytes[i] | (byte)~maskBytes[i]);
                                }

                                try
                                {
                                    // Each address gets its own send, so a host on two subnets
                                    // announces on both.
                                    udp.Send(payload, payload.Length, new IPEndPoint(new IPAddress(broadcastBytes), port));
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // Only failures outside the inner try blocks, such as creating the UdpClient, are
                // reported.
                ErrorPost?.Invoke(this, new ErrorEventArgs { error = ex });
            }
        }
    }
}
