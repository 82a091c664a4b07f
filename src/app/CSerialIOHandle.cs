/*
 * Polls Modbus RTU meters over one serial port and keeps their latest decoded readings in
 * meterDict, keyed "address_channel". A long-running broadcast worker walks every address in
 * _profileByAddress. For each address it first sends any pending write or parameter read queued by
 * bufferHolder, then reads the poll register and decodes each channel with the byte layout chosen
 * by the address profile. Get_OnlineMeter runs a separate background scan: it stops polling and
 * logging, tries each port and baud rate, probes addresses to learn meter types, and persists
 * matching profiles through Cslite before polling restarts. Decoded readings and state changes
 * reach meterDict through UpdateMeterInfo, whose MeterUpdated event feeds a throttled queue that a
 * third worker, started by StartLogging, writes to the database in batches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObveZa.app
{
    public class CSerialIOHandle : IDisposable
    {
        #region fields & properties
        // serial access sync
        private readonly object _serialLock = new object();

        // buffer for edit operations
        private readonly object _bufferLock = new object();
        /// <summary>
        /// Address of the pending edit, -1 when nothing is pending; a later bufferHolder call
        /// overwrites an edit that has not been sent yet.
        /// </summary>
        private volatile int _Edit_address = -1;
        /// <summary>
        /// Register to write, or -1 to request a parameter-block read instead of a write.
        /// </summary>
        private int _Edit_Param = -1;
        private int _Edit_ParamValue = 0;

        // background worker control
        private readonly object _broadcastWorkerLock = new object();
        private readonly object _onlineRefreshLock = new object();
        /// <summary>
        /// Pause between polling passes, fixed at construction.
        /// </summary>
        private readonly int _broadcastIntervalMs;
        private CancellationTokenSource _broadcastToken;
        private Task _broadcastWorker;
        private Task _onlineRefreshWorker;
        /// <summary>
        /// RefreshOnlineMetersCore compares this source by reference, so a finishing refresh only
        /// clears state it created itself.
        /// </summary>
        private CancellationTokenSource _onlineRefreshToken;

        // serial port
        private SerialPort _serialPort = null;
        /// <summary>
        /// Sink for status and error text; BindPostMessage never stores null here, and Dispose
        /// resets it to a no-op so workers still winding down post nothing.
        /// </summary>
        private Action<string> PostMessage = s => { };
        private CancellationToken _token = CancellationToken.None;

        // dispose state
        private bool disposed = false;
        /// <summary>
        /// Set at the start of Dispose(true) so the worker start methods and the refresh's restart
        /// step stop launching workers during shutdown; volatile because those checks run on worker
        /// threads.
        /// </summary>
        private volatile bool _isDisposing = false;

        // event definitions
        public event EventHandler<ErrorEventArgs> ErrorPost;
        public event EventHandler<MessageEventArgs> MessagePost;
        public event EventHandler<MeterUpdatedEventArgs> MeterUpdated;
        public event EventHandler<OnlineRefreshCompletedEventArgs> OnlineRefreshCompleted;
        public event EventHandler<OnlineRefreshProgressChangedEventArgs> OnlineRefreshProgressChanged;
        /// <summary>
        /// Live meter table keyed "address_channel", e.g. "7_1" for channel 1 of station 7;
        /// TryGetMeter and GetAllMetersSnapshot read it for callers.
        /// </summary>
        public ConcurrentDictionary<string, Tcp_meter> meterDict = new ConcurrentDictionary<string, Tcp_meter>();

        // buffered log queue for async DB writes
        private readonly ConcurrentQueue<LogEntry> _logQueue = new ConcurrentQueue<LogEntry>();
        /// <summary>
        /// Maximum entries LogWorkerLoop takes from the queue in one pass.
        /// </summary>
        private const int LogBatchSize = 200;
        /// <summary>
        /// Once the queue holds this many entries, CSerialIOHandle_OnMeterUpdated drops new ones
        /// instead of queueing them.
        /// </summary>
        private const int LogQueueLimit = 10000;

        // last log times per meter to throttle logging
        private readonly ConcurrentDictionary<string, DateTime> _lastLogTimes = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Minimum gap between two logged readings of the same meter key; zero or less falls back
        /// to 1000 ms when throttling.
        /// </summary>
        public int LogIntervalMs { get; set; }

        // log worker control
        private readonly object _logWorkerLock = new object();
        private CancellationTokenSource _logToken;
        private Task _logWorker;

        // known meter types
        public List<Meter_type> LmeterType;
        /// <summary>Meter register profile: different meter types may use different decode mappings.</summary>
        private sealed class MeterProfile
        {
            /// <summary>
            /// Meter type id, matched against Meter_type.M_id in LmeterType.
            /// </summary>
            public int MeterId;
            /// <summary>
            /// Channel count taken from the type, at least 1; decides how many "address_channel"
            /// keys exist for the address.
            /// </summary>
            public int Channels;
            /// <summary>
            /// Selects the byte layout ParseOneChannel uses for each channel.
            /// </summary>
            public int MetertxKind;
            /// <summary>
            /// Set once ErrorCount exceeds Cinf.errorLimit; cleared by the next frame with a valid
            /// CRC.
            /// </summary>
            public bool Error;
            /// <summary>
            /// Consecutive CRC failures; any valid frame resets this and the timeout counters to
            /// zero.
            /// </summary>
            public int ErrorCount;
            /// <summary>
            /// Set once TimeoutCount exceeds Cinf.timeoutLimit; cleared by the next valid frame.
            /// </summary>
            public bool Timeout;
            public int TimeoutCount;
        }

        /// <summary>Address => profile, keyed by Modbus station address.</summary>
        private readonly ConcurrentDictionary<int, MeterProfile> _profileByAddress = new ConcurrentDictionary<int, MeterProfile>();

        // log entry container
        private class LogEntry
        {
            /// <summary>
            /// Holds the meter's ID_Esp8266 value, which is the Modbus address; batch writes are
            /// grouped by it.
            /// </summary>
            public int EspId;
            public int Channel;
            public int Pv;
            public int PDot;
            /// <summary>
            /// Local time at enqueueing; this is the time written to the database.
            /// </summary>
            public DateTime Timestamp;
        }
        #endregion

        #region constructor & basic methods
        /// <summary>constructor</summary>
        public CSerialIOHandle(string portName, int baudRate, double intervalMilliseconds)
        {
            // The frame format is fixed at 8 data bits, no parity and no handshake; port name and
            // baud come from the arguments, while stop bits and timeouts come from Cinf.
            _serialPort = new SerialPort();
            _serialPort.ReadBufferSize = 1024;
            _serialPort.WriteBufferSize = 64;
            _serialPort.Parity = Parity.None;
            _serialPort.DataBits = 8;
            _serialPort.Handshake = Handshake.None;

            _serialPort.PortName = portName;

            _serialPort.BaudRate = baudRate;
            // A Cinf.stopBits of 1 gives one stop bit; any other value gives two.
            _serialPort.StopBits = Cinf.stopBits == 1 ? StopBits.One : StopBits.Two;
            _serialPort.ReadTimeout = Cinf.readTimeOut;
            // The write timeout reuses the read timeout value.
            _serialPort.WriteTimeout = Cinf.readTimeOut;

            // initialize service-owned collections
            meterDict = new ConcurrentDictionary<string, Tcp_meter>();
            // A null type list becomes empty, so FindMeterTypeById then matches nothing and
            // LoadProfilesFromDb rejects every stored profile.
            LmeterType = Cslite.GetTypes() ?? new List<Meter_type>();

            // default log interval
            LogIntervalMs = 60000;

            // load persisted address/profile mapping from database
            LoadProfilesFromDb();

            // A failed open is only posted; the port stays closed and EnsureOpen retries it on
            // every Read and Write the polling loop makes.
            Open();
            // The class subscribes to its own event, so each UpdateMeterInfo call also feeds the
            // log queue; entries reach the database only while the log worker runs or when the
            // queue is flushed.
            this.MeterUpdated += CSerialIOHandle_OnMeterUpdated;


            // Convert.ToInt32 rounds to the nearest even number, so 250.5 ms becomes 250; zero or
            // a negative value becomes 300 ms.
            _broadcastIntervalMs = intervalMilliseconds <= 0 ? 300 : Convert.ToInt32(intervalMilliseconds);
            // Polling starts right away; the interval must already be set because BroadcastLoop
            // reads it on its first wait.
            StartBroadcastWorker();
        }

        /// <summary>Bind UI post message delegate, automatically ignored when null.</summary>
        public void BindPostMessage(Action<string> postMessage)
        {
            try
            {
                // A null delegate is replaced with a no-op, so posting never needs its own null
                // handling.
                PostMessage = postMessage ?? (s => { });
            }
            catch
            {
                PostMessage = s => { };
            }
        }

        /// <summary>Cancels the current online-meter refresh if one is running.</summary>
        public bool CancelOnlineMeterRefresh()
        {
            lock (_onlineRefreshLock)
            {
                // No source means no refresh is running, or one finished and cleared its state, so
                // there is nothing to cancel.
                if (_onlineRefreshToken == null) return false;
                try
                {
                    // Cancellation is cooperative: the refresh and the scan loops check the token
                    // between steps, so an address probe already on the wire completes first.
                    _onlineRefreshToken.Cancel();
                    SafePost("Cancel request sent for online meter refresh...");
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
        /// <summary>Queue a Modbus write request for the background send loop</summary>
        public void bufferHolder(int address, int param = -1, int p_value = 0)
        {
            // One slot only: a second call before the next Broadcast pass replaces the first
            // request; param -1 turns the request into a parameter read.
            lock (_bufferLock)
            {
                _Edit_address = address;
                _Edit_Param = param;
                _Edit_ParamValue = p_value;
            }
        }

        private void BroadcastLoop(CancellationToken token)
        {
            // Each pass polls all profiled addresses and then waits the interval; a cancel wakes
            // the wait and ends the loop without sitting out the full interval.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // An exception from one pass is posted and polling carries on with the next
                    // pass.
                    Broadcast();
                }
                catch (Exception ex)
                {
                    SafePost($"ERROR:1010-{ex.Message}");
                }

                try
                {
                    if (token.WaitHandle.WaitOne(_broadcastIntervalMs))
                        break;
                }
                catch
                {
                    // WaitHandle throws once the token's source is disposed; the loop then falls
                    // back to a plain sleep and rechecks IsCancellationRequested.
                    Thread.Sleep(_broadcastIntervalMs);
                }
            }
        }

        private void StartBroadcastWorker()
        {
            lock (_broadcastWorkerLock)
            {
                // Returns without starting when disposed, when no port exists or when a worker is
                // still running, so repeated StartTimer calls start at most one loop.
                if (disposed || _isDisposing) return;
                if (_serialPort == null) return;
                if (_broadcastWorker != null && !_broadcastWorker.IsCompleted) return;
                // A source left over from a completed worker is disposed before a fresh one
                // replaces it.
                if (_broadcastToken != null)
                {
                    try { _broadcastToken.Dispose(); } catch { }
                    _broadcastToken = null;
                }

                _broadcastToken = new CancellationTokenSource();
                var token = _broadcastToken.Token;
                // LongRunning gives the loop its own thread, since it blocks on serial reads and
                // timed waits.
                _broadcastWorker = Task.Factory.StartNew(() => BroadcastLoop(token),
                    token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
        }

        private void StopBroadcastWorker()
        {
            Task workerToWait = null;
            CancellationTokenSource tokenToCancel = null;

            lock (_broadcastWorkerLock)
            {
                if (_broadcastToken == null && _broadcastWorker == null)
                    return;

                tokenToCancel = _broadcastToken;
                workerToWait = _broadcastWorker;

                // Cancel happens under the lock, but the wait below happens outside it, so start
                // calls are not blocked for up to five seconds.
                try { if (tokenToCancel != null) tokenToCancel.Cancel(); }
                catch { }
            }

            try
            {
                if (workerToWait != null)
                    workerToWait.Wait(5000);
            }
            catch { }
            finally
            {
                bool lockTaken = false;
                try
                {
                    // lockTaken guarantees Monitor.Exit runs only if the lock was actually
                    // acquired.
                    Monitor.Enter(_broadcastWorkerLock, ref lockTaken);
                    try
                    {
                        // Clears only the source and task this call cancelled; if another thread
                        // started a new worker during the wait, its state is left intact.
                        if (ReferenceEquals(_broadcastToken, tokenToCancel) && _broadcastToken != null)
                        {
                            _broadcastToken.Dispose();
                            _broadcastToken = null;
                        }
                    }
                    catch { }

                    if (ReferenceEquals(_broadcastWorker, workerToWait))
                        _broadcastWorker = null;
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(_broadcastWorkerLock);
                }
            }
        }

        /// <summary>
        /// Public entry for starting the polling worker.
        /// </summary>
        public void StartTimer()
        {
            StartBroadcastWorker();
        }

        /// <summary>
        /// Public entry for stopping the polling worker; waits up to five seconds for it.
        /// </summary>
        public void StopTimer()
        {
            StopBroadcastWorker();
        }
        #endregion
        #region on_line_meter get
        /// <summary>
        /// Start a background scan for online meters.
        /// The method returns immediately so the UI thread stays responsive.
        /// </summary>
        public void Get_OnlineMeter()
        {
            // Checked before the lock and again inside it, so a Dispose that races this call is
            // still caught.
            if (disposed)
            {
                SafePost("Serial service has been disposed. Cannot refresh online meters.");
                return;
            }

            lock (_onlineRefreshLock)
            {
                if (disposed)
                {
                    SafePost("Serial service has been disposed. Cannot refresh online meters.");
                    return;
                }

                // Only one refresh runs at a time; a second request posts a wait message and
                // returns.
                if (_onlineRefreshWorker != null && !_onlineRefreshWorker.IsCompleted)
                {
                    SafePost("Refreshing online meters, please wait...");
                    return;
                }

                if (_onlineRefreshToken != null)
                {
                    try { _onlineRefreshToken.Dispose(); } catch { }
                    _onlineRefreshToken = null;
                }

                _onlineRefreshToken = new CancellationTokenSource();
                // The worker receives the source itself, not just its token, so its finally block
                // can tell whether _onlineRefreshToken still belongs to it.
                var refreshCts = _onlineRefreshToken;
                _onlineRefreshWorker = Task.Factory.StartNew(() => RefreshOnlineMetersCore(refreshCts),
                    refreshCts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Background refresh implementation.
        /// </summary>
        private void RefreshOnlineMetersCore(CancellationTokenSource refreshCts)
        {
            int foundCount = 0;
            bool success = false;
            string statusMessage = "";
            // Addresses that answered with a known meter type; after a successful scan the
            // profiles of all other addresses are deleted.
            var foundAddresses = new HashSet<int>();
            // Port and baud in use before scanning, restored when the scan finds nothing.
            string lastPort = null;
            int lastBaud = 0;

            try
            {
                SafePost("Starting background online meter refresh...");
                RaiseOnlineRefreshProgressChanged(new OnlineRefreshProgressChangedEventArgs
                {
                    Percent = 0,
                    ProcessedSteps = 0,
                    TotalSteps = 0,
                    Message = "Preparing refresh..."
                });
                if (refreshCts.IsCancellationRequested) throw new OperationCanceledException();

                // Polling and logging stop first so the scan has the port to itself and queued log
                // entries are flushed; the finally block restarts polling only, and logging
                // resumes when StartLogging is called again.
                try { StopTimer(); } catch { }
                try { StopLogWorkerAndFlush(); } catch { }

                if (refreshCts.IsCancellationRequested) throw new OperationCanceledException();

                // The port must be closed before scanPorts assigns PortName, which SerialPort
                // rejects while the port is open.
                try { SafeCloseSerialPort(); }
                catch (Exception ex) { SafePost($"ERROR:1005-{ex.Message}"); }

                if (refreshCts.IsCancellationRequested) throw new OperationCanceledException();

                lock (_serialLock) { if (_serialPort != null) { lastPort = _serialPort.PortName; lastBaud = _serialPort.BaudRate; } }
                // On a find, scanPorts leaves the port open on that port and baud and restarts
                // polling itself; otherwise the port ends up closed.
                foundCount = scanPorts(refreshCts.Token, foundAddresses);

                if (refreshCts.IsCancellationRequested) throw new OperationCanceledException();

                // Success means at least one known meter answered on some port.
                success = foundCount > 0;

                if (success)
                {
                    // Pruning only follows a success, so a scan that finds nothing keeps the
                    // existing profiles and their meters.
                    try { RemoveProfilesNotIn(foundAddresses); } catch { }
                }

                statusMessage = success
                    ? $"Online meter refresh complete: {foundCount} found"
                    : "Online meter refresh complete: no meters found";

                RaiseOnlineRefreshProgressChanged(new OnlineRefreshProgressChangedEventArgs
                {
                    Percent = 100,
                    ProcessedSteps = 1,
                    TotalSteps = 1,
                    Message = statusMessage
                });

                RaiseOnlineRefreshCompleted(new OnlineRefreshCompletedEventArgs
                {
                    Success = success,
                    Canceled = false,
                    FoundCount = foundCount,
                    Message = statusMessage
                });
            }
            catch (OperationCanceledException)
            {
                // Raised by the checkpoints above when CancelOnlineMeterRefresh was called;
                // foundCount is nonzero only if cancellation came after scanPorts returned.
                statusMessage = "Online meter refresh canceled";
                RaiseOnlineRefreshProgressChanged(new OnlineRefreshProgressChangedEventArgs
                {
                    Percent = 0,
                    ProcessedSteps = 0,
                    TotalSteps = 1,
                    Message = statusMessage
                });
                RaiseOnlineRefreshCompleted(new OnlineRefreshCompletedEventArgs
                {
                    Success = false,
                    Canceled = true,
                    FoundCount = foundCount,
                    Message = statusMessage
                });
            }
            catch (Exception ex)
            {
                // Any other failure is posted, and the exception is passed to subscribers in the
                // completion event.
                SafePost($"ERROR:1021-{ex.Message}");
                statusMessage = $"Online meter refresh failed: {ex.Message}";
                RaiseOnlineRefreshProgressChanged(new OnlineRefreshProgressChangedEventArgs
                {
                    Percent = 0,
                    ProcessedSteps = 0,
                    TotalSteps = 1,
                    Message = statusMessage
                });
                RaiseOnlineRefreshCompleted(new OnlineRefreshCompletedEventArgs
                {
                    Success = false,
                    Canceled = false,
                    FoundCount = foundCount,
                    Message = statusMessage,
                    Error = ex
                });
            }
            finally
            {
                // Runs on success, cancellation and failure alike, so the refresh state is always
                // released and polling restarted.
                bool restartBroadcast = false;

                // The scan leaves the port at its last candidate. A refresh that found nothing or
                // was cancelled puts back the port and baud it started with before polling restarts.
                if (!success && lastPort != null)
                {
                    // Example: the refresh started on COM3 at 9600 and the scan ended on COM1 at
                    // 19200 with nothing found, so COM3 at 9600 is put back and the next Read
                    // reopens it; this applies only while the port is closed.
                    try { lock (_serialLock) { if (_serialPort != null && !_serialPort.IsOpen) { _serialPort.PortName = lastPort; _serialPort.BaudRate = lastBaud; } } } catch { }
                }

                lock (_onlineRefreshLock)
                {
                    // A matching reference means no newer refresh has replaced this one; only then
                    // is the state cleared and polling restarted.
                    if (ReferenceEquals(_onlineRefreshToken, refreshCts))
                    {
                        // No restart while the object is being disposed.
                        restartBroadcast = !disposed && !_isDisposing;

                        try { _onlineRefreshToken.Dispose(); } catch { }
                        _onlineRefreshToken = null;
                        _onlineRefreshWorker = null;
                    }
                }

                try
                {
                    if (restartBroadcast)
                        StartBroadcastWorker();
                }
                catch { }
            }
        }

        /// <summary>
        /// Raise completion event safely.
        /// </summary>
        private void RaiseOnlineRefreshCompleted(OnlineRefreshCompletedEventArgs args)
        {
            // The handler is copied before the null check, and subscriber exceptions are
            // swallowed; it runs on the refresh worker thread, so UI subscribers must marshal
            // their own updates.
            var handler = OnlineRefreshCompleted;
            if (handler == null) return;

            try { handler.Invoke(this, args); } catch { }
        }

        /// <summary>
        /// Raise progress event safely.
        /// </summary>
        private void RaiseOnlineRefreshProgressChanged(OnlineRefreshProgressChangedEventArgs args)
        {
            // Same pattern as the completion event: runs on the worker thread and ignores
            // subscriber exceptions.
            var handler = OnlineRefreshProgressChanged;
            if (handler == null) return;

            try { handler.Invoke(this, args); } catch { }
        }

        /// <summary>
        /// Remove stale profiles after a successful refresh.
        /// Keeps only meters that were confirmed online in this refresh.
        /// </summary>
        private void RemoveProfilesNotIn(HashSet<int> keepAddresses)
        {
            // A null set counts as empty, which would remove every profile.
            if (keepAddresses == null) keepAddresses = new HashSet<int>();

            // Keys are copied to an array first because RemoveProfileByAddress edits the
            // dictionary during the loop.
            foreach (var addr in _profileByAddress.Keys.ToArray())
            {
                if (!keepAddresses.Contains(addr))
                    RemoveProfileByAddress(addr);
            }
        }

        /// <summary>
        /// Returns the number of known meters found on the first port and baud where any answered;
        /// that pair is saved to the configuration and polling restarts there, otherwise the result
        /// is zero.
        /// </summary>
        private int scanPorts(CancellationToken token, HashSet<int> foundAddresses)
        {
            if (disposed || _serialPort == null)
            {
                SafePost("ERROR:1006-Serial port object unavailable");
                return 0;
            }

            int ret = 0;
            // The outer loop runs over baud rates, so every candidate port is tried at 9600 before
            // any is tried at 19200.
            int[] baudRates = new[] { 9600, 19200 };

            string[] availablePorts;
            try
            {
                availablePorts = SerialPort.GetPortNames();
            }
            catch (Exception ex)
            {
                SafePost($"ERROR:1006-Failed to read serial ports: {ex.Message}");
                return 0;
            }

            if (availablePorts == null || availablePorts.Length == 0)
            {
                SafePost("No available serial ports detected");
                return 0;
            }

            // Sort available ports by COM number, highest first
            var portCandidates = availablePorts
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Example: COM3, COM12, COM1 sort to COM12, COM3, COM1; names that are not "COMn"
            // share int.MinValue and come last, in descending name order.
            portCandidates = portCandidates
                .OrderByDescending(p => GetPortSortNumber(p))
                .ThenByDescending(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // If a portName is configured and it exists in the current port list,
            // try it first, then continue with the sorted list.
            if (!string.IsNullOrWhiteSpace(Cinf.portName))
            {
                // Moves the configured port to the front; index 0 needs no move, and -1 (not
                // present) leaves the order as sorted.
                var preferredIndex = portCandidates.FindIndex(p =>
                    string.Equals(p, Cinf.portName, StringComparison.OrdinalIgnoreCase));

                if (preferredIndex > 0)
                {
                    var preferredPort = portCandidates[preferredIndex];
                    portCandidates.RemoveAt(preferredIndex);
                    portCandidates.Insert(0, preferredPort);
                }
            }

            // Remember ports that are abnormal or occupied during this scan session
            var blockedPorts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The progress total is the per-port address count, so the percentage starts again
            // from zero on each port.
            int totalScanSteps = (Cinf.addressLimit > 0 ? Cinf.addressLimit : 1);
            RaiseOnlineRefreshProgressChanged(new OnlineRefreshProgressChangedEventArgs
            {
                Percent = 0,
                ProcessedSteps = 0,
                TotalSteps = totalScanSteps,
                Message = "Start scanning ports and addresses..."
            });

            foreach (int baud in baudRates)
            {
                if (disposed || token.IsCancellationRequested) break;

                foreach (var port in portCandidates)
                {
                    if (disposed || token.IsCancellationRequested) break;

                    // A port blocked after an exception at 9600 is not retried at 19200.
                    if (blockedPorts.Contains(port)) continue;

                    try
                    {
                        lock (_serialLock)
                        {
                            // The port object was disposed meanwhile; the scan stops with what it
                            // has.
                            if (_serialPort == null) return ret;
                            _serialPort.PortName = port;
                            _serialPort.BaudRate = baud;
                        }

                        // Open swallows and posts its own failures, so the IsOpen check below
                        // decides whether this port gets probed.
                        Open();

                        bool openSucceeded;
                        lock (_serialLock)
                        {
                            openSucceeded = _serialPort != null && _serialPort.IsOpen;
                        }

                        if (!openSucceeded) continue;

                        SafePost($"Opened serial port {port} @ {baud}bps");
                        RaiseOnlineRefreshProgressChanged(new OnlineRefreshProgressChangedEventArgs
                        {
                            Percent = 0,
                            ProcessedSteps = 0,
                            TotalSteps = totalScanSteps,
                            Message = $"Start scanning {port} @ {baud}bps"
                        });

                        bool hasReadableFrame = false;
                        // Detect whether a reply frame was received
                        ret = scanMeter(token, foundAddresses, port, baud, out hasReadableFrame);

                        // If no valid reply was seen, skip this port and try the next one.
                        if (!hasReadableFrame)
                        {
                            SafePost($"Port {port} @ {baud}bps has no valid response. Skipped.");
                            // A silent port is closed so the next candidate's PortName can be
                            // assigned.
                            SafeCloseSerialPort();
                            continue;
                        }

                        // Port opened and has readable data; record current port/baud even if UI value is not confirmed yet.
                        if (token.IsCancellationRequested)
                        {
                            // After a cancel the port is closed and zero returned, and the refresh
                            // then reports cancellation.
                            try { SafeCloseSerialPort(); } catch { }
                            return 0;
                        }

                        // The search stops at the first port with a known meter; the remaining
                        // ports and baud rates are not tried.
                        if (ret > 0)
                        {
                            // This count is meterDict's size, which includes every channel and any
                            // entries from earlier profiles, so it can differ from ret.
                            SafePost($"Found {meterDict.Count} online meter(s) on {port} @ {baud}bps");

                            // Save only after confirming readable data.
                            Cinf.portName = port;
                            Cinf.baudRate = baud;
                            // The found port and baud are written to Cinf and the application
                            // config so the next start uses them.
                            saveConfig();

                            // Polling restarts from inside the scan.
                            StartTimer();
                            return ret;
                        }
                        else
                        {
                            SafePost($"No online meters found on {port} @ {baud}bps");
                            SafeCloseSerialPort();
                        }
                    }
                    catch (Exception ex)
                    {
                        SafePost($"ERROR:1006-Failed to open {port} @ {baud}bps: {ex.Message}");

                        // If port access is denied or abnormal, stop retrying the same port at other baud rates.
                        if (ex is UnauthorizedAccessException || ex is System.IO.IOException || ex is InvalidOperationException)
                        {
                            // These exception types mark the port as unusable for the rest of this
                            // scan, at every baud rate.
                            blockedPorts.Add(port);
                            SafePost($"Port {port} is abnormal or occupied, excluded");
                            continue; // skip current port, try next port
                        }
                    }
                }
            }
            // Reached only when no port returned a known meter, so the result is zero.
            return ret;
        }

        private static int GetPortSortNumber(string portName)
        {
            // Blank names sort last, with the other names that are not COM ports.
            if (string.IsNullOrWhiteSpace(portName))
                return int.MinValue;

            var match = System.Text.RegularExpressions.Regex.Match(
                portName.Trim(),
                @"^COM(\d+)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            int num;
            // Example: "COM12" gives 12, and " com5 " gives 5 after trimming and the
            // case-insensitive match.
            if (match.Success && int.TryParse(match.Groups[1].Value, out num))
                return num;

            // Non-COM ports sort after COM ports.
            return int.MinValue;
        }

        private void SafeCloseSerialPort()
        {
            // Only closes; the port object stays so its PortName and BaudRate can be reassigned
            // and reopened.
            lock (_serialLock)
            {
                if (_serialPort == null) return;
                if (_serialPort.IsOpen) _serialPort.Close();
            }
        }

        /// <summary>save port settings to the application's appSettings</summary>
        private void saveConfig()
        {
            try
            {
                // The baudRate and portName keys must already exist in appSettings; any failure is
                // posted, and the values already set in Cinf stay as they are.
                var Cfg = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
                Cfg.AppSettings.Settings["baudRate"].Value = Cinf.baudRate.ToString();
                Cfg.AppSettings.Settings["portName"].Value = Cinf.portName;
                Cfg.Save(System.Configuration.ConfigurationSaveMode.Modified);
                // Refreshing the section makes later ConfigurationManager.AppSettings reads return
                // the saved values.
                System.Configuration.ConfigurationManager.RefreshSection("appSettings");
            }
            catch (Exception ex)
            {
                SafePost($"ERROR:1007-Failed to save config: {ex.Message}");
            }
        }

        /// <summary>
        /// scan meters
        /// </summary>
        /// <param name="foundAddresses">Return successfully scanned addresses</param>
        private int scanMeter(CancellationToken token, HashSet<int> foundAddresses, string port, int baud, out bool hasReadableFrame)
        {
            // Probes addresses 1 up to the limit in order and registers a profile for each reply
            // of a known type; hasReadableFrame reports whether any well-formed reply arrived.
            int ret = 0;
            hasReadableFrame = false;
            int continuousInvalidReads = 0;

            // A Cinf.addressLimit of zero or less probes only address 1.
            int addressLimit = Cinf.addressLimit > 0 ? Cinf.addressLimit : 1;
            for (int i = 1; i <= addressLimit; i++)
            {
                if (token.IsCancellationRequested) break;

                lock (_serialLock)
                {
                    if (_serialPort == null || !_serialPort.IsOpen)
                    {
                        SafePost($"Port {port} disconnected. Skipping this port.");
                        break;
                    }
                }

                try
                {
                    // Register 0x00FF is the probe register; no profile is required because an
                    // address has none until this probe succeeds.
                    var rxByts = Read(i, 0x00, 0xff, false);

                    // Only count whether a reply frame existed, not whether it contained physical-layer data
                    if (IsReadableScanFrame(rxByts))
                    {
                        hasReadableFrame = true;
                        continuousInvalidReads = 0;
                    }
                    else if (hasReadableFrame)
                    {
                        // Misses count only after a readable frame has been seen. A port that
                        // never answers is scanned to the end, while one that answered and then
                        // gives three bad replies in a row is dropped: a good reply at address 1
                        // followed by misses at 2, 3 and 4 stops the scan after 4.
                        continuousInvalidReads++;
                    }

                    // ParseAndGetmid registers the profile itself when the type is known.
                    if (ParseAndGetmid(i, rxByts))
                    {
                        if (foundAddresses != null)
                            foundAddresses.Add(i);
                        ret++;
                    }

                    // ACK-only scanning should not treat CRC errors as readable data.
                    if (hasReadableFrame && continuousInvalidReads >= 3)
                    {
                        SafePost($"Port {port} returned consecutive unreadable data. Skipping this port.");
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Any read parsing exception indicates invalid reading
                    RaiseError(ex);
                    SafePost($"ERROR:1011-{ex.Message}");

                    // Exceptions count toward the same three-miss limit, again only after a
                    // readable frame.
                    if (hasReadableFrame)
                    {
                        continuousInvalidReads++;
                        if (continuousInvalidReads >= 3)
                        {
                            SafePost($"Port {port} read exception. Skipping this port.");
                            break;
                        }
                    }
                }

                if (token.IsCancellationRequested) break;

                int processedSteps = i;
                // Example: address 8 of 32 gives 25 percent; the long cast keeps the
                // multiplication from overflowing for large limits.
                int percent = addressLimit > 0
                    ? (int)((long)processedSteps * 100 / addressLimit)
                    : 0;
                if (percent < 0) percent = 0;
                if (percent > 100) percent = 100;

                RaiseOnlineRefreshProgressChanged(new OnlineRefreshProgressChangedEventArgs
                {
                    Percent = percent,
                    ProcessedSteps = processedSteps,
                    TotalSteps = addressLimit,
                    Message = $"Scanning {port} @ {baud}bps, address {i}/{addressLimit}"
                });

                // Pause of Cinf.Refresh ms between probes, none when it is zero or less; a cancel
                // during the pause ends the scan at once.
                int refreshMs = Cinf.Refresh > 0 ? Convert.ToInt32(Cinf.Refresh) : 0;
                if (refreshMs > 0)
                {
                    try
                    {
                        if (token.WaitHandle.WaitOne(refreshMs)) break;
                    }
                    catch
                    {
                        Thread.Sleep(refreshMs);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Only determines whether a complete reply frame was received; data may contain 0xC8
        /// </summary>
        private static bool IsReadableScanFrame(byte[] data)
        {
            // Checks for at least 7 bytes, function code 3 and a non-zero byte count; the CRC is
            // not checked here, but synReceiveData replaces bad-CRC and timeout replies with
            // six-byte frames, which this length test rejects.
            return data != null && data.Length >= 7 && data[1] == 0x03 && data[2] > 0;
        }

        /// <summary>
        /// parse meter packet, determine meter type by the 5th byte
        /// </summary>
        /// <param name="packet">meter packet</param>
        private bool ParseAndGetmid(int address, byte[] packet)
        {
            bool isGetit = false;

            // Frames shorter than seven bytes, such as the six-byte frames from synReceiveData,
            // are rejected before packet[4] is read.
            if (packet == null || packet.Length < 7) return isGetit;
            if (packet[1] != 3 || packet[2] <= 0) return isGetit;

            // The type id is the low byte of the first returned register; packet[3] is its high
            // byte.
            int metertype = packet[4] & 0xff;
            Meter_type matchedType = FindMeterTypeById(metertype);
            // An unknown type id is ignored and leaves any existing profile for the address
            // untouched.
            if (matchedType != null)
            {
                RegisterMeterProfile(address, metertype);
                isGetit = true;
            }

            return isGetit;
        }

        #endregion

        #region meter register profile
        /// <summary>
        /// Register/override the current parse profile for a meter address.
        /// </summary>
        public void RegisterMeterProfile(int address, int meterId)
        {
            // Addresses of zero or less are ignored.
            if (address <= 0) return;

            var type = FindMeterTypeById(meterId);
            if (type == null)
            {
                // Registering an unknown type id removes the address from the database, the
                // profile table and meterDict.
                RemoveProfileByAddress(address);
                return;
            }

            var normalized = CreateProfileFromType(type);
            // The database is written first; if that fails the method returns and memory keeps the
            // old profile, so the two stay aligned.
            try
            {
                Cslite.SaveMeterAddressProfile(address, normalized.MeterId, normalized.Channels, normalized.MetertxKind);
            }
            catch (Exception ex)
            {
                SafePost("ERROR:1014-" + ex.Message);
                return;
            }

            // Updating in place keeps the same MeterProfile instance, so its error and timeout
            // counters survive re-registration.
            _profileByAddress.AddOrUpdate(
                address,
                k => new MeterProfile
                {
                    MeterId = normalized.MeterId,
                    Channels = normalized.Channels,
                    MetertxKind = normalized.MetertxKind
                },
                (k, old) =>
                {
                    old.MeterId = normalized.MeterId;
                    old.Channels = normalized.Channels;
                    old.MetertxKind = normalized.MetertxKind;
                    return old;
                }
            );

            // Brings meterDict's keys and meter objects in line with the new channel count and
            // layout.
            SyncMetersByProfile(address, normalized.MeterId, normalized.Channels, normalized.MetertxKind);
        }

        /// <summary>
        /// Ensure meterDict keys and profile channel count are consistent.
        /// </summary>
        private void SyncMetersByProfile(int address, int meterId, int channels, int metertxKind)
        {
            if (meterDict == null || address <= 0) return;
            // Zero or negative channels and layout default to 1, the same as in
            // CreateProfileFromType.
            if (channels <= 0) channels = 1;
            if (metertxKind <= 0) metertxKind = 1;

            for (int ch = 0; ch < channels; ch++)
            {
                string key = $"{address}_{ch}";
                Tcp_meter existing;
                // A missing channel is added directly, without raising MeterUpdated.
                if (!meterDict.TryGetValue(key, out existing) || existing == null)
                {
                    var newMeter = new Tcp_meter(address, meterId, ch);
                    newMeter.MetertxKind = metertxKind;
                    newMeter.client_IP = _serialPort != null ? _serialPort.PortName : null;
                    meterDict[key] = newMeter;
                    continue;
                }

                // A changed type or layout replaces the meter through UpdateMeterInfo, which
                // raises MeterUpdated; the last readings and the error and timeout state carry
                // over to the new instance.
                if (existing.ID_Meter != meterId || existing.MetertxKind != metertxKind)
                {
                    var normalized = new Tcp_meter(address, meterId, ch)
                    {
                        meterPD = existing.meterPD,
                        Pv = existing.Pv,
                        sv = existing.sv,
                        MetertxKind = metertxKind,
                        alm = existing.alm,
                        mout = existing.mout,
                        halm = existing.halm,
                        hout = existing.hout,
                        client_IP = existing.client_IP,
                        _error = existing._error,
                        _timeout = existing._timeout
                    };
                    UpdateMeterInfo(normalized);
                }
            }

            // Removes channels at or above the new count: address 3 going from 4 channels to 2
            // loses "3_2" and "3_3". The "3_" prefix does not match "13_0".
            string prefix = $"{address}_";
            var staleKeys = meterDict.Keys
                .Where(k => k != null && k.StartsWith(prefix))
                .ToList();

            for (int i = 0; i < staleKeys.Count; i++)
            {
                var key = staleKeys[i];
                var lastSep = key.LastIndexOf('_');
                int chVal;
                // The channel is parsed from the text after the last underscore; keys without a
                // numeric suffix are kept.
                if (lastSep >= 0 && lastSep + 1 < key.Length && int.TryParse(key.Substring(lastSep + 1), out chVal) && chVal >= channels)
                {
                    Tcp_meter removed;
                    meterDict.TryRemove(key, out removed);
                }
            }
        }

        /// <summary>Ensure placeholder slots exist in meterDict for address scanning/persistence.</summary>
        public void InitializeMetersForAddress(int address, int meterId, int channels)
        {
            // TryAdd never replaces an existing meter, so this only fills missing slots, and it
            // raises no event.
            if (meterDict == null) return;
            if (channels <= 0) channels = 1;

            for (int ch = 0; ch < channels; ch++)
            {
                string key = $"{address}_{ch}";
                meterDict.TryAdd(key, new Tcp_meter(address, meterId, ch));
            }
        }
        #endregion
        #region OPEN CLOSE WRITE READ
        /// <summary>
        /// Poll every registered address; a pending write or parameter read for that address is sent first.
        /// </summary>
        private void Broadcast()
        {
            // The pending edit is taken and cleared in one step, so bufferHolder calls during the
            // pass go into a new slot.
            int editAddress, editParam, editValue;
            lock (_bufferLock)
            {
                editAddress = _Edit_address;
                editParam = _Edit_Param;
                editValue = _Edit_ParamValue;
                _Edit_address = -1;
                _Edit_Param = -1;
                _Edit_ParamValue = 0;
            }

            // Keys are copied, so profiles a concurrent change adds or removes do not affect this
            // pass.
            foreach (var addr in _profileByAddress.Keys.ToArray())
            {
                try
                {
                    // There is only one pending edit. It is taken and cleared under the lock
                    // before the loop. If its address is not in _profileByAddress during this
                    // pass, the edit is dropped and not retried; a write that fails is retried.
                    if (editAddress == addr)
                    {
                        // A register of zero or more means a write; -1 means a parameter read.
                        if (editParam >= 0)
                        {
                            // A failed write is reported and queued again unless a newer edit
                            // has been queued meanwhile.
                            if (!Write(addr, editParam, editValue))
                            {
                                SafePost($"ERROR:1003-Write of parameter {editParam} to address {addr} failed");
                                lock (_bufferLock)
                                {
                                    if (_Edit_address == -1) { _Edit_address = addr; _Edit_Param = editParam; _Edit_ParamValue = editValue; }
                                }
                            }
                        }
                        else
                        {
                            // Reads register 0x00FD and passes the raw reply to MessagePost
                            // subscribers, tagged with CmdSID 11 and the port name. That reply can
                            // be one of the six-byte frames synReceiveData returns on a timeout or
                            // CRC failure; only null, from a port failure or a missing profile,
                            // posts nothing.
                            var paramBytes = Read(addr, 0x00, 0xfd, true);
                            if (paramBytes != null)
                            {
                                var handler = MessagePost;
                                if (handler != null)
                                {
                                    try
                                    {
                                        handler(this, new MessageEventArgs
                                        {
                                            CmdSID = 11,
                                            rxBytes = paramBytes,
                                            clientID = addr,
                                            userIP = _serialPort != null ? _serialPort.PortName : null
                                        });
                                    }
                                    catch { /* ignore subscriber error */ }
                                }
                            }
                        }
                    }

                    // The regular poll of register 0x00FE follows any edit, so an edited address
                    // is still polled in the same pass.
                    var rxBytes = Read(addr, 0x00, 0xfe, true);
                    ParseAndUpdate(addr, rxBytes);
                }
                catch (Exception ex)
                {
                    // An exception for one address is reported and the pass moves on to the next
                    // address.
                    RaiseError(ex);
                    SafePost($"ERROR:1012-{ex.Message}");
                }
            }
        }

        /// <summary>
        /// (re)open the serial port
        /// </summary>
        private void Open()
        {
            lock (_serialLock)
            {
                try
                {
                    if (_serialPort == null) return;
                    // Closing first turns this into a reopen, which also applies a changed
                    // PortName or BaudRate.
                    if (_serialPort.IsOpen) _serialPort.Close();
                    _serialPort.Open();
                }
                catch (Exception ex)
                {
                    SafePost($"ERROR:1001-{ex.Message}");
                }
            }
        }

        /// <summary>
        /// Open the serial port if it is closed; returns whether it is open.
        /// </summary>
        private bool EnsureOpen()
        {
            // The lock is released before calling Open, which takes the same lock itself; the open
            // state is read again afterwards.
            lock (_serialLock)
            {
                if (_serialPort == null) return false;
                if (_serialPort.IsOpen) return true;
            }

            Open();

            lock (_serialLock)
            {
                return _serialPort != null && _serialPort.IsOpen;
            }
        }

        /// <summary>
        /// Builds a Modbus read request (function code 0x03) without performing any I/O.
        /// </summary>
        /// <param name="addr">The Modbus slave address to read from.</param>
        /// <param name="hparam">The high byte of the starting register address (used as the register offset high byte).</param>
        /// <param name="lparam">The low byte of the starting register address (used as the register offset low byte).</param>
        private static byte[] MODBUS_Read(int addr, int hparam, int lparam)
        {
            // Eight-byte request: address, function 3, register high byte, register low byte,
            // quantity 0x0001, then CRC. Address 5 and register 0x00FE give 05 03 00 FE 00 01
            // followed by two CRC bytes; an address outside 0 to 255 makes Convert.ToByte throw
            // OverflowException.
            byte[] data = new byte[8];
            data[0] = Convert.ToByte(addr);
            data[1] = 0x03;
            data[2] = Convert.ToByte(hparam);
            data[3] = Convert.ToByte(lparam);
            data[4] = 0x00;
            data[5] = 0x01;
            CRC_MODBUS(data, 6);
            return data;
        }

        /// <summary>
        /// Builds a Modbus write request (function code 0x06) with the specified values.
        /// </summary>
        /// <param name="addr">The Modbus slave address.</param>
        /// <param name="values">The value to write to the holding register.</param>
        /// <param name="param">The starting register address (used as register offset).</param>
        private static byte[] MODBUS_Write(int addr, int values, int param)
        {
            // Function 6 request with register and value each sent high byte first: register
            // 0x0010 and value 300 give 00 10 01 2C after the address and function bytes. Masking
            // to 16 bits sends -1 as FF FF.
            byte[] data = new byte[8];
            data[0] = Convert.ToByte(addr);
            data[1] = 0x06;
            data[2] = Convert.ToByte((param >> 8) & 0xff);
            data[3] = Convert.ToByte(param & 0xff);
            data[4] = Convert.ToByte((values >> 8) & 0xff);
            data[5] = Convert.ToByte(values & 0xff);
            CRC_MODBUS(data, 6);
            return data;
        }

        /// <summary>
        /// Verifies the Modbus CRC of a data array.
        /// </summary>
        /// <param name="data">The data array to check; must contain 2 bytes of CRC after dataLenWithoutCrc.</param>
        /// <param name="dataLenWithoutCrc">Number of content bytes excluding the 2-byte CRC.</param>
        private static bool verify_MODBUS(byte[] data, int dataLenWithoutCrc)
        {
            // Needs at least one content byte plus the two CRC bytes.
            if (data == null || data.Length < dataLenWithoutCrc + 2 || dataLenWithoutCrc <= 0)
                return false;

            // Standard Modbus CRC-16: reflected polynomial 0xA001 and start value 0xFFFF. Despite
            // the names, crchi holds the CRC's low byte and crclo its high byte; the shift carries
            // crclo's lowest bit into crchi's top bit.
            byte crchi = 0xff;
            byte crclo = 0xff;
            byte l = 0x01;
            byte h = 0xa0;
            for (int i = 0; i < dataLenWithoutCrc; i++)
            {
                crchi ^= data[i];
                for (int j = 0; j <= 7; j++)
                {
                    var j1 = crclo;
                    var j2 = crchi;
                    crclo >>= 1;
                    crchi >>= 1;
                    if ((j1 & 0x01) == 0x01) crchi = (byte)(crchi | 0x80);
                    if ((j2 & 0x01) == 0x01)
                    {
                        crclo = (byte)(crclo ^ h);
                        crchi = (byte)(crchi ^ l);
                    }
                }
            }
            var crc0 = data[dataLenWithoutCrc];
            var crc1 = data[dataLenWithoutCrc + 1];
            // Modbus RTU sends the CRC low byte first, which is the order crchi and crclo are
            // compared in.
            return (crc0 == crchi && crc1 == crclo);
        }

        /// <summary>
        /// Calculates the Modbus CRC for the given data and appends the 2-byte checksum.
        /// </summary>
        /// <param name="data">The byte array to calculate CRC for. CRC is written at data[len] and data[len+1].</param>
        /// <param name="len">The number of content bytes (excluding the 2-byte CRC) used for calculation.</param>
        private static void CRC_MODBUS(byte[] data, int len)
        {
            // Same register arrangement as verify_MODBUS: crchi is the CRC low byte, so it is
            // written first, as Modbus RTU expects.
            byte crchi = 0xff;
            byte crclo = 0xff;
            byte l = 0x01;
            byte h = 0xa0;
            for (int i = 0; i < len; i++)
            {
                crchi ^= data[i];
                for (int j = 0; j <= 7; j++)
                {
                    var j1 = crclo;
                    var j2 = crchi;
                    crclo >>= 1; crchi >>= 1;
                    if ((j1 & 0x01) == 0x01) crchi = (byte)(crchi | 0x80);
                    if ((j2 & 0x01) == 0x01)
                    {
                        crclo = (byte)(crclo ^ h);
                        crchi = (byte)(crchi ^ l);
                    }
                }
            }
            // data must have room for len + 2 bytes.
            data[len++] = crchi;
            data[len] = crclo;
        }

        /// <summary>
        /// Sends a Modbus read request to the device at the given address and returns the raw response.
        /// Returns null if the port cannot be opened or an error occurs during communication.
        /// </summary>
        /// <param name="addr">The Modbus slave address to read from.</param>
        /// <param name="hparam">The high byte of the starting register address.</param>
        /// <param name="lparam">The low byte of the starting register address.</param>
        /// <returns>The raw response bytes, a placeholder frame on timeout / CRC failure, or null on port error.</returns>
        private byte[] Read(int addr, int hparam, int lparam, bool requireProfile = true)
        {
            // Returns null before sending anything when the port cannot be opened.
            if (!EnsureOpen()) return null;

            var writeBytes = MODBUS_Read(addr, hparam, lparam);

            lock (_serialLock)
            {
                try
                {
                    // The UITime pause before sending and the UsbTime pause after it both happen
                    // while holding the lock, so the exchange owns the port throughout and every
                    // poll takes longer by their sum.
                    WaitCancelable(Cinf.UITime, "Thread aborted");
                    _serialPort.Write(writeBytes, 0, writeBytes.Length);
                    WaitCancelable(Cinf.UsbTime, "Thread aborted");
                    // synReceiveData reads the reply while the lock is still held.
                    return synReceiveData(addr, requireProfile);
                }
                catch (System.IO.IOException)
                {
                    // An IOException here is reported as monitoring stopping; the next call tries
                    // to reopen the port through EnsureOpen.
                    SafePost("Monitoring stopped");
                    return null;
                }
                catch (Exception ex)
                {
                    SafePost($"ERROR:1002-{ex.Message}");
                    return null;
                }
            }
        }

        /// <summary>
        /// Sends a Modbus write request to the device at the given address.
        /// Returns true if the device acknowledged the write correctly.
        /// Returns false on timeout, CRC mismatch, or port error.
        /// </summary>
        /// <param name="addr">The Modbus slave address.</param>
        /// <param name="param">The register index to write to.</param>
        /// <param name="value">The value to write to the register.</param>
        private bool Write(int addr, int param, int value)
        {
            // Returns false without sending when the port cannot be opened.
            if (!EnsureOpen()) return false;

            var writeBytes = MODBUS_Write(addr, value, param);
            lock (_serialLock)
            {
                try
                {
                    WaitCancelable(Cinf.UITime, "Thread aborted");
                    _serialPort.Write(writeBytes, 0, writeBytes.Length);
                    WaitCancelable(Cinf.UsbTime, "Thread aborted");
                    // True means only that an 8-byte reply with a valid CRC arrived; the reply is
                    // not compared with the request.
                    return synReceiveWriteData() == 0;
                }
                catch (Exception ex)
                {
                    SafePost($"ERROR:1003-{ex.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads the 8-byte Modbus write response from the serial port and verifies its CRC.
        /// Returns 0 on success; 1 without port; 2 on timeout; 3 on stream stop; 4 on read error; 5 on CRC error.
        /// </summary>
        private int synReceiveWriteData()
        {
            // Function 6 replies are exactly 8 bytes long.
            int len = 8;

            if (_serialPort == null) return 1;

            byte[] data = new byte[len];
            try
            {
                for (int i = 0; i < len; i++)
                    data[i] = (byte)_serialPort.ReadByte();
            }
            catch (TimeoutException)
            {
                // A timeout returns without draining the input buffer.
                return 2;
            }
            catch (System.IO.IOException)
            {
                SafePost("Monitoring stopped");
                return 3;
            }
            catch (Exception ex)
            {
                SafePost($"ERROR:1004-{ex.Message}");
                return 4;
            }

            bool crc = verify_MODBUS(data, 6);
            if (crc == false)
            {
                return 5;
            }

            // Trailing bytes are discarded so the next exchange starts on a frame boundary.
            try { _serialPort.ReadExisting(); } catch { }
            return 0;
        }

        /// <summary>
        /// Reads and validates a Modbus read response from the serial port for the given slave address.
        /// Uses the address-profile registry to track communication errors and timeouts.
        /// Returns null on communication error.
        /// </summary>
        /// <param name="addr">The Modbus slave address being queried.</param>
        private byte[] synReceiveData(int addr, bool requireProfile)
        {
            // Must be called while holding _serialLock, as Read does.
            if (_serialPort == null) return null;

            // Resolve meter profile through the address-profile registry
            MeterProfile profile = null;
            if (requireProfile)
            {
                // ResolveProfile also drops profiles whose type has vanished; the method then
                // returns null without reading, leaving the reply in the input buffer.
                profile = ResolveProfile(addr);
                if (profile == null) return null;
            }

            // Large enough for any frame: a byte count of at most 255 gives 3 + 255 + 2 = 260
            // bytes.
            byte[] data = new byte[512];
            int len = 0;

            try
            {
                data[0] = (byte)_serialPort.ReadByte();
                data[1] = (byte)_serialPort.ReadByte();
                data[2] = (byte)_serialPort.ReadByte();
                int byteCount = data[2] & 0xff;
                // Example: a byte count of 12 gives len 17, made of 3 header bytes, 12 data bytes
                // and 2 CRC bytes.
                len = 3 + byteCount + 2;
                // A byte count of zero gives len 5 and returns null.
                if (len <= 5 || len > data.Length) return null;
                for (int i = 3; i < len; i++)
                    data[i] = (byte)_serialPort.ReadByte();
            }
            catch (TimeoutException)
            {
                if (profile != null)
                {
                    // Counts consecutive timeouts: with Cinf.timeoutLimit 3, the flag is set on
                    // the fourth timeout in a row.
                    profile.TimeoutCount++;
                    if (profile.TimeoutCount > Cinf.timeoutLimit)
                        profile.Timeout = true;

                    SyncAddressCommStateToMeters(addr, profile);
                }
                // A fixed six-byte frame is returned instead of null; its length fails the
                // seven-byte checks in IsReadableScanFrame, ParseAndGetmid and ParseAndUpdate, so
                // no reading changes.
                return new byte[]{ 0x01, 0x03, 0x01, 0xe1, 0x71, 0xc8 };
            }
            catch (System.IO.IOException)
            {
                SafePost("Monitoring stopped");
                return null;
            }
            catch (Exception ex)
            {
                SafePost($"ERROR:1004-{ex.Message}");
                return null;
            }

            // The CRC covers everything except the last two bytes.
            bool crc = verify_MODBUS(data, len - 2);
            if (!crc)
            {
                if (profile != null)
                {
                    profile.ErrorCount++;
                }
                // Input is drained after a bad CRC so the next reply is read from its first byte.
                try { _serialPort.ReadExisting(); } catch { }
                if (profile != null && profile.ErrorCount > Cinf.errorLimit)
                {
                    profile.Error = true;
                }

                if (profile != null)
                {
                    SyncAddressCommStateToMeters(addr, profile);
                }

                // The bad-CRC frame is also six bytes long, so parsers reject it the same way as
                // the timeout frame.
                return new byte[]{ 0x01, 0x03, 0x01, 0xe2, 0x71, 0xc8 };
            }

            if (profile != null)
            {
                // Any valid frame clears both counters and both flags.
                profile.ErrorCount = 0;
                profile.TimeoutCount = 0;
                profile.Error = false;
                profile.Timeout = false;

                // Called on every good frame; SyncAddressCommStateToMeters only replaces meters
                // whose flags differ, so a steady state causes no updates.
                SyncAddressCommStateToMeters(addr, profile);
            }

            byte[] result = new byte[len];
            // A trimmed copy holding exactly len bytes is returned.
            Array.Copy(data, 0, result, 0, len);
            return result;
        }

        private void SyncAddressCommStateToMeters(int address, MeterProfile profile)
        {
            if (profile == null || meterDict == null) return;

            // Makes sure every channel slot exists, then replaces each channel whose error or
            // timeout flags differ from the profile.
            int channels = profile.Channels > 0 ? profile.Channels : 1;
            InitializeMetersForAddress(address, profile.MeterId, channels);

            for (int ch = 0; ch < channels; ch++)
            {
                string key = $"{address}_{ch}";
                Tcp_meter existing;
                if (!meterDict.TryGetValue(key, out existing) || existing == null)
                {
                    // Fallback instance, used only if the key disappeared between
                    // InitializeMetersForAddress and this lookup.
                    existing = new Tcp_meter(address, profile.MeterId, ch);
                    existing.MetertxKind = profile.MetertxKind;
                    existing.client_IP = _serialPort != null ? _serialPort.PortName : null;
                }

                if (existing._error != profile.Error || existing._timeout != profile.Timeout)
                {
                    // The replacement prefers the meter's own id, layout and port name when set,
                    // keeps its readings and takes the profile's flags.
                    var normalized = new Tcp_meter(address, existing.ID_Meter > 0 ? existing.ID_Meter : profile.MeterId, ch)
                    {
                        meterPD = existing.meterPD,
                        Pv = existing.Pv,
                        sv = existing.sv,
                        MetertxKind = existing.MetertxKind > 0 ? existing.MetertxKind : profile.MetertxKind,
                        alm = existing.alm,
                        mout = existing.mout,
                        halm = existing.halm,
                        hout = existing.hout,
                        client_IP = !string.IsNullOrEmpty(existing.client_IP) ? existing.client_IP : (_serialPort != null ? _serialPort.PortName : null),
                        _error = profile.Error,
                        _timeout = profile.Timeout
                    };
                    UpdateMeterInfo(normalized);
                }
            }
        }
        #endregion
        #region parse and update
        /// <summary>
        /// Parse poll response and update the meters of this address in meterDict.
        /// </summary>
        private void ParseAndUpdate(int address, byte[] packet)
        {
            // Frames shorter than seven bytes, with a wrong function code or with a zero byte
            // count are ignored, which covers the six-byte timeout and CRC frames.
            if (packet == null || packet.Length < 7) return;
            if (packet[1] != 0x03) return;
            int byteCount = packet[2] & 0xff;
            if (byteCount <= 0) return;

            // Channel data starts at packet[5], because packet[3] and packet[4] hold the first
            // register (the type id).
            int baseOffset = 5;
            // expectedEnd + 2 equals 5 + byteCount, the full frame length, so a complete frame
            // passes; a byte count of 14 needs 19 bytes.
            int expectedEnd = baseOffset + byteCount - 2;  // exclude CRC
            if (expectedEnd + 2 > packet.Length) return;

            // Without a valid profile nothing is parsed.
            var profile = ResolveProfile(address);
            if (profile == null) return;

            int channels = profile.Channels > 0 ? profile.Channels : 1;
            int meterId = profile.MeterId;
            int meterTxKind = profile.MetertxKind;

            InitializeMetersForAddress(address, meterId, channels);

            for (int ch = 0; ch < channels; ch++)
            {
                try
                {
                    // Each channel is parsed on its own; a frame too short for a channel returns
                    // null there, and that channel keeps its previous values.
                    var parsed = ParseOneChannel(packet, baseOffset, ch, address, meterId, meterTxKind);
                    if (parsed == null) continue;
                    // Inherit communication state from profile
                    parsed._error = profile.Error;
                    parsed._timeout = profile.Timeout;

                    UpdateMeterInfo(parsed);
                }
                catch { /* silent single channel parse error */ }
            }
        }

        /// <summary>
        /// Parse one channel data by the meter's transfer kind. Returns null if length is insufficient.
        /// </summary>
        private Tcp_meter ParseOneChannel(byte[] packs, int baseOffset, int channel,
                                          int address, int meterId, int meterTxKind)
        {
            // Builds a new meter for the channel with the current port name, then fills the fields
            // the layout provides; fields a layout does not carry keep the constructor's values.
            var m = new Tcp_meter(address, meterId, channel);
            m.client_IP = _serialPort != null ? _serialPort.PortName : null;
            m.MetertxKind = meterTxKind;

            byte[] buf;
            byte temp;
            switch (meterTxKind)
            {
                case 1: // 6 bytes/channel: pv, sv, output, status
                    // Six bytes per channel: channel 1 starts at offset 11 and needs a packet of
                    // at least 19 bytes according to HasBytes.
                    if (!HasBytes(packs, baseOffset + channel * 6, 6)) return null;
                    // The bytes are swapped before BitConverter, so on a little-endian host the
                    // pair is read high byte first: 0x01, 0x2C gives 300, and values come through
                    // as signed 16-bit.
                    buf = new byte[] { packs[baseOffset + channel * 6 + 1], packs[baseOffset + channel * 6] };
                    m.Pv = BitConverter.ToInt16(buf, 0);
                    buf = new byte[] { packs[baseOffset + channel * 6 + 3], packs[baseOffset + channel * 6 + 2] };
                    m.sv = BitConverter.ToInt16(buf, 0);
                    m.mout = packs[baseOffset + channel * 6 + 4];
                    // Status bits 0-1 go to meterPD, bits 4-5 to alm, bit 6 to hout and bit 7 to
                    // halm, and bit 3 forces meterPD to 1. For 0x5A: meterPD 1 because bit 3
                    // overrides bits 0-1 (which are 2), alm 1, hout true, halm false.
                    temp = packs[baseOffset + channel * 6 + 5];
                    m.meterPD = (byte)(temp & 0x03);
                    m.alm = (byte)((temp >> 4) & 0x03);
                    m.hout = (temp & 0x40) == 0x40;
                    m.halm = (temp & 0x80) == 0x80;
                    if ((temp & 0x08) == 0x08) m.meterPD = 1;
                    break;

                case 2: // 3 bytes/channel: pv, status
                    // Three bytes per channel; bit 3 of the status byte again forces meterPD to 1.
                    if (!HasBytes(packs, baseOffset + channel * 3, 3)) return null;
                    buf = new byte[] { packs[baseOffset + channel * 3 + 1], packs[baseOffset + channel * 3] };
                    m.Pv = BitConverter.ToInt16(buf, 0);
                    temp = packs[baseOffset + channel * 3 + 2];
                    m.meterPD = (byte)(temp & 0x03);
                    m.alm = (byte)((temp >> 4) & 0x03);
                    if ((temp & 0x08) == 0x08) m.meterPD = 1;
                    break;

                case 3: // 5 bytes/channel: pv, sv, status
                    // Five bytes per channel; meterPD is fixed at 1, and bit 7 of the status byte
                    // sets hout.
                    if (!HasBytes(packs, baseOffset + channel * 5, 5)) return null;
                    buf = new byte[] { packs[baseOffset + channel * 5 + 1], packs[baseOffset + channel * 5] };
                    m.Pv = BitConverter.ToInt16(buf, 0);
                    buf = new byte[] { packs[baseOffset + channel * 5 + 3], packs[baseOffset + channel * 5 + 2] };
                    m.sv = BitConverter.ToInt16(buf, 0);
                    temp = packs[baseOffset + channel * 5 + 4];
                    m.hout = (temp & 0x80) == 0x80;
                    m.alm = (byte)((temp >> 4) & 0x03);
                    m.meterPD = 1;
                    break;

                case 4:
                case 6: // shared layout, 5 bytes/channel: pv, output, status, alarm
                    if (!HasBytes(packs, baseOffset + channel * 5, 5)) return null;
                    buf = new byte[] { packs[baseOffset + channel * 5 + 1], packs[baseOffset + channel * 5] };
                    m.Pv = BitConverter.ToInt16(buf, 0);
                    m.mout = packs[baseOffset + channel * 5 + 2];
                    temp = packs[baseOffset + channel * 5 + 3];
                    m.meterPD = (byte)(temp & 0x03);
                    if ((temp & 0x08) == 0x08) m.meterPD = 1;
                    // Here alm takes the whole fifth byte, not two bits.
                    m.alm = packs[baseOffset + channel * 5 + 4];
                    break;

                case 5: // 6 bytes/channel: pv, output, decimal point
                    if (!HasBytes(packs, baseOffset + channel * 6, 6)) return null;
                    buf = new byte[] { packs[baseOffset + channel * 6 + 1], packs[baseOffset + channel * 6] };
                    m.Pv = BitConverter.ToInt16(buf, 0);
                    m.mout = packs[baseOffset + channel * 6 + 2];
                    // Only the low two bits of the fourth byte are kept; the last two bytes of the
                    // six are not read.
                    m.meterPD = (byte)(packs[baseOffset + channel * 6 + 3] & 0x03);
                    break;

                default: // single value
                    // For an unknown layout every channel reads the same first two data bytes,
                    // whatever its index.
                    if (!HasBytes(packs, baseOffset, 2)) return null;
                    buf = new byte[] { packs[baseOffset + 1], packs[baseOffset] };
                    m.Pv = BitConverter.ToInt16(buf, 0);
                    m.meterPD = 0;
                    break;
            }

            return m;
        }

        private MeterProfile ResolveProfile(int address)
        {
            MeterProfile profile;
            // A stored profile counts only while its type is still in LmeterType.
            if (_profileByAddress.TryGetValue(address, out profile) && profile != null)
            {
                if (FindMeterTypeById(profile.MeterId) != null)
                {
                    // Channels and layout are refreshed from the current type on each lookup, so a
                    // changed type list takes effect on the next poll.
                    NormalizeProfile(profile);
                    return profile;
                }

                // If the configured profile no longer exists, drop the stale profile.
                RemoveProfileByAddress(address);
            }
            return null;
        }

        /// <summary>
        /// Remove profile by address and clean up meterDict and database.
        /// </summary>
        private void RemoveProfileByAddress(int address)
        {
            // The database row is deleted first; if that fails, nothing in memory changes, and the
            // next ResolveProfile on this address tries again.
            if (address <= 0) return;

            try { Cslite.DeleteMeterAddressProfile(address); }
            catch (Exception ex) { SafePost("ERROR:1015-" + ex.Message); return; }

            MeterProfile removed;
            _profileByAddress.TryRemove(address, out removed);

            if (meterDict != null)
            {
                string prefix = $"{address}_";
                // Every channel key of the address is removed, without MeterUpdated events.
                var keysToRemove = meterDict.Keys
                    .Where(k => k != null && k.StartsWith(prefix))
                    .ToList();
                for (int i = 0; i < keysToRemove.Count; i++)
                {
                    Tcp_meter removedMeter;
                    meterDict.TryRemove(keysToRemove[i], out removedMeter);
                }
            }
        }

        /// <summary>
        /// Find meter type by menu code ID.
        /// </summary>
        private Meter_type FindMeterTypeById(int meterId)
        {
            // Ids of zero or less never match; if the list holds duplicates, the first match wins.
            if (meterId <= 0 || LmeterType == null) return null;
            return LmeterType.FirstOrDefault(t => t != null && t.M_id == meterId);
        }

        /// <summary>
        /// Build profile from Meter_type with safe defaults.
        /// </summary>
        private MeterProfile CreateProfileFromType(Meter_type type)
        {
            // Zero or negative channel counts and layouts become 1; the counters and flags start
            // at zero.
            if (type == null) return null;
            return new MeterProfile
            {
                MeterId = type.M_id,
                Channels = type.M_channels > 0 ? type.M_channels : 1,
                MetertxKind = type.M_txkind > 0 ? type.M_txkind : 1
            };
        }

        /// <summary>
        /// Sync channel/type fields with Meter_type defaults to avoid stale profile data.
        /// </summary>
        private void NormalizeProfile(MeterProfile profile)
        {
            if (profile == null) return;
            var type = FindMeterTypeById(profile.MeterId);
            if (type == null) return;

            // Only channels and layout change; counters and flags are left as they are.
            profile.Channels = type.M_channels > 0 ? type.M_channels : 1;
            profile.MetertxKind = type.M_txkind > 0 ? type.M_txkind : 1;
        }

        /// <summary>
        /// Load persisted meter address profiles from database.
        /// Addresses whose profile fails validation are deleted from the database.
        /// </summary>
        private void LoadProfilesFromDb()
        {
            try
            {
                // Only Address and MeterId of each saved row are used; channels and layout come
                // from the current type list.
                List<MeterAddressProfile> saved = Cslite.GetMeterAddressProfiles();
                if (saved == null) return;
                for (int i = 0; i < saved.Count; i++)
                {
                    var item = saved[i];
                    if (item != null && item.Address > 0)
                    {
                        // Validate that the saved meter type still exists in configuration.
                        var type = FindMeterTypeById(item.MeterId);
                        if (type == null)
                        {
                            // Profile is invalid: the meter type no longer exists — delete it
                            try { Cslite.DeleteMeterAddressProfile(item.Address); }
                            catch { /* ignore */ }
                            continue;
                        }

                        var profile = CreateProfileFromType(type);
                        // Loaded profiles start with zero counters and cleared flags.
                        _profileByAddress[item.Address] = profile;
                        InitializeMetersForAddress(item.Address, profile.MeterId, profile.Channels);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops loading, and the rows after it are skipped.
                SafePost("ERROR:1013-" + ex.Message);
            }
        }

        /// <summary>
        /// Check byte array range security. Array total length = dataLen + 2.
        /// </summary>
        private bool HasBytes(byte[] src, int start, int count)
        {
            if (src == null) return false;
            if (start < 0 || count <= 0) return false;
            // The last two bytes are the CRC: a 19-byte packet allows start 11 with count 6,
            // because 17 <= 17.
            return (start + count) <= (src.Length - 2);
        }

        #endregion

        #region  meterDict helpers
        /// <summary>
        /// Create or update meter info in thread-safe dictionary.
        /// Key: "deviceAddress_channel".
        /// </summary>
        public Tcp_meter UpdateMeterInfo(Tcp_meter updated)
        {
            // A null meter returns null; the stored instance is the one passed in.
            if (updated == null) return null;
            if (meterDict == null) return updated;

            // The key is built from ID_Esp8266 and Channel in the same "address_channel" format
            // used everywhere else.
            string key = $"{updated.ID_Esp8266}_{updated.Channel}";
            Tcp_meter oldMeter = null;
            Tcp_meter newMeter = null;

            // The delegates record the previous meter for the event; under contention
            // ConcurrentDictionary may run them more than once, and the locals keep the last run's
            // values.
            var result = meterDict.AddOrUpdate(
                key,
                k => { newMeter = updated; return updated; },
                (k, old) => { oldMeter = old; newMeter = updated; return updated; }
            );

            // Subscribers run synchronously on the caller's thread, usually the polling or refresh
            // worker, and their exceptions are swallowed.
            var handler = MeterUpdated;
            if (handler != null)
            {
                try
                {
                    handler(this, new MeterUpdatedEventArgs
                    {
                        Key = key,
                        EspId = updated.ID_Esp8266,
                        Channel = updated.Channel,
                        OldMeter = oldMeter,
                        NewMeter = newMeter
                    });
                }
                catch { /* ignore subscriber error */ }
            }

            return result;
        }

        /// <summary>
        /// MeterUpdated event subscriber for database logging.
        /// </summary>
        private void CSerialIOHandle_OnMeterUpdated(object sender, MeterUpdatedEventArgs e)
        {
            try
            {
                // Events without a new meter are skipped.
                if (e == null || e.NewMeter == null) return;

                var espId = e.EspId;
                var channel = e.Channel;
                var pv = e.NewMeter.Pv;
                var pdot = e.NewMeter.meterPD;
                var now = DateTime.UtcNow;
                string key = $"{espId}_{channel}";

                bool shouldLog = false;
                // Example with LogIntervalMs 60000: updates for "4_0" at 0 s, 30 s and 61 s are
                // logged at 0 s and 61 s; the first update for a key is always logged.
                int effectiveIntervalMs = LogIntervalMs > 0 ? LogIntervalMs : 1000;
                // shouldLog is set inside the delegates, and the stored time advances only when an
                // entry is logged.
                _lastLogTimes.AddOrUpdate(key, k => { shouldLog = true; return now; }, (k, old) =>
                {
                    if ((now - old).TotalMilliseconds >= effectiveIntervalMs)
                    {
                        shouldLog = true;
                        return now;
                    }
                    return old;
                });

                // Backpressure: drop new entries while the queue is full
                if (shouldLog && _logQueue.Count < LogQueueLimit)
                {
                    // The entry is stamped with local time, while throttling uses UTC times.
                    _logQueue.Enqueue(new LogEntry { EspId = espId, Channel = channel, Pv = pv, PDot = pdot, Timestamp = DateTime.Now });
                }
            }
            catch { }
        }

        /// <summary>
        /// Background worker: consumes queued log entries and writes them to DB in batches.
        /// </summary>
        private void StartLogWorker()
        {
            lock (_logWorkerLock)
            {
                // Returns without starting when disposing or when a worker is already running, so
                // StartLogging can be called repeatedly.
                if (disposed || _isDisposing) return;
                if (_logWorker != null && !_logWorker.IsCompleted) return;
                if (_logToken != null)
                {
                    try { _logToken.Dispose(); } catch { }
                    _logToken = null;
                }

                _logToken = new CancellationTokenSource();
                var token = _logToken.Token;
                // The task gets its own thread because the loop blocks on database writes and
                // timed waits.
                _logWorker = Task.Factory.StartNew(() => LogWorkerLoop(token), token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
        }

        /// <summary>
        /// Start log background worker (idempotent).
        /// </summary>
        public void StartLogging()
        {
            // The only starter of the log worker; the constructor does not call it.
            try { StartLogWorker(); } catch { }
        }

        /// <summary>
        /// Stop log worker and flush remaining queue to database.
        /// </summary>
        public void StopLogging()
        {
            try { StopLogWorkerAndFlush(); } catch { }
        }

        /// <summary>
        /// Indicates whether the log worker is currently running.
        /// </summary>
        public bool IsLogging
        {
            get
            {
                // Reads the task reference once so the null check and the IsCompleted check see
                // the same task.
                var w = _logWorker;
                return w != null && !w.IsCompleted;
            }
        }

        /// <summary>
        /// Save remaining queued entries synchronously.
        /// This method will drain the in-memory queue and write grouped batches to the database.
        /// </summary>
        public void SaveCacheToDatabase()
        {
            try
            {
                // Drains the whole queue at once and writes one batch per EspId with no retry; a
                // batch that fails is lost.
                var items = new List<LogEntry>();
                LogEntry tmp;
                while (_logQueue.TryDequeue(out tmp)) items.Add(tmp);
                if (items.Count > 0)
                {
                    var groups = items.GroupBy(x => x.EspId);
                    foreach (var g in groups)
                    {
                        int esp = g.Key;
                        try
                        {
                            // Each entry's raw Pv and meterPD are formatted by
                            // Cinf.FormatDisplayValue before writing.
                            var itemsToWrite = g.ToList().Select(x => new Cslite.BatchItem { Channel = x.Channel, Value = Cinf.FormatDisplayValue(x.Pv, x.PDot), Time = x.Timestamp }).ToList();
                            try { Cslite.WriteBatch(esp, itemsToWrite); }
                            catch { /* ignore DB errors */ }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                SafePost("ERROR:1020-" + ex.Message);
            }
        }

        /// <summary>
        /// Cancel log worker, wait for completion, then flush queued entries at once.
        /// </summary>
        private void StopLogWorkerAndFlush()
        {
            // Same cancel, wait and clear pattern as StopBroadcastWorker, followed by a final
            // flush of the queue.
            Task workerToWait = null;
            CancellationTokenSource tokenToCancel = null;

            lock (_logWorkerLock)
            {
                tokenToCancel = _logToken;
                workerToWait = _logWorker;
                try { if (tokenToCancel != null) tokenToCancel.Cancel(); } catch { }
            }

            try
            {
                if (workerToWait != null)
                    workerToWait.Wait(5000); // wait up to 5s
            }
            catch { }
            finally
            {
                bool lockTaken = false;
                try
                {
                    Monitor.Enter(_logWorkerLock, ref lockTaken);
                    try
                    {
                        // The source is disposed only if no new worker replaced it during the
                        // wait.
                        if (ReferenceEquals(_logToken, tokenToCancel) && _logToken != null)
                        {
                            _logToken.Dispose();
                            _logToken = null;
                        }
                    }
                    catch { }

                    if (ReferenceEquals(_logWorker, workerToWait))
                        _logWorker = null;
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(_logWorkerLock);
                }

                // attempt to synchronously flush any remaining items
                try { SaveCacheToDatabase(); } catch { }
                // Clearing the throttle times makes the first update of each meter after logging
                // resumes log immediately.
                try { _lastLogTimes.Clear(); } catch { }
                // Runs after the final flush, so the queued entries are written first.
                try { Cslite.ShutdownWriters(); } catch { }
            }
        }

        /// <summary>
        /// Worker loop that dequeues log entries and batches them to DB.
        /// </summary>
        private void LogWorkerLoop(CancellationToken token)
        {
            var buffer = new List<LogEntry>(LogBatchSize);
            while (!token.IsCancellationRequested)
            {
                try
                {
                    buffer.Clear();
                    LogEntry item;
                    // Takes up to LogBatchSize entries per pass; the rest wait for the next pass.
                    while (buffer.Count < LogBatchSize && _logQueue.TryDequeue(out item))
                    {
                        buffer.Add(item);
                    }

                    if (buffer.Count == 0)
                    {
                        // When idle, the loop checks the queue every 300 ms, or stops at once on
                        // cancel.
                        try { token.WaitHandle.WaitOne(300); } catch { Thread.Sleep(300); }
                        continue;
                    }

                    // Group by EspId/deviceAddress and batch write per group
                    var groups = buffer.GroupBy(x => x.EspId);
                    foreach (var g in groups)
                    {
                        int esp = g.Key;
                        var itemsToWrite = g.ToList().Select(x => new Cslite.BatchItem { Channel = x.Channel, Value = Cinf.FormatDisplayValue(x.Pv, x.PDot), Time = x.Timestamp }).ToList();
                        // retry around batch write (up to 3 attempts)
                        bool ok = false;
                        int attempt = 0;
                        // Up to three attempts, 200 ms apart; after the third failure, or on
                        // cancel, that group's entries are dropped.
                        while (!ok && attempt < 3 && !token.IsCancellationRequested)
                        {
                            attempt++;
                            try
                            {
                                Cslite.WriteBatch(esp, itemsToWrite);
                                ok = true;
                            }
                            catch
                            {
                                try { token.WaitHandle.WaitOne(200); } catch { Thread.Sleep(200); }
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { break; }
                catch
                {
                    // Unexpected errors pause the loop for 500 ms before the next pass.
                    try { token.WaitHandle.WaitOne(500); } catch { Thread.Sleep(500); }
                }
            }
        }
        #endregion

        #region  error and message helpers
        private void WaitCancelable(int ms, string cancelText)
        {
            // Sleeps for ms unless the token can be cancelled; then it waits on the token and only
            // posts cancelText when cancelled early, and the caller carries on either way.
            if (ms <= 0) return;
            try
            {
                if (!_token.CanBeCanceled)
                {
                    Thread.Sleep(ms);
                }
                else if (_token.WaitHandle.WaitOne(ms))
                {
                    SafePost(cancelText);
                }
            }
            catch
            {
                Thread.Sleep(ms);
            }
        }

        private void SafePost(string msg)
        {
            // Exceptions from the message sink are swallowed so they never reach the serial or
            // worker code.
            try { if (PostMessage != null) PostMessage(msg); }
            catch { }
        }

        private void RaiseError(Exception ex)
        {
            // Null exceptions and missing subscribers are skipped; subscriber exceptions are
            // swallowed.
            if (ex == null) return;
            var handler = ErrorPost;
            if (handler == null) return;
            try { handler(this, new ErrorEventArgs { error = ex }); } catch { }
        }

        /// <summary>Get a snapshot of one meter.</summary>
        public bool TryGetMeter(string key, out Tcp_meter meter)
        {
            meter = null;
            if (meterDict == null || string.IsNullOrEmpty(key)) return false;
            // Returns false for an empty key or a missing entry.
            return meterDict.TryGetValue(key, out meter);
        }

        /// <summary>Get a snapshot list of all meters. Copies key-value pairs to avoid modification during iteration.</summary>
        public List<KeyValuePair<string, Tcp_meter>> GetAllMetersSnapshot()
        {
            if (meterDict == null) return new List<KeyValuePair<string, Tcp_meter>>();
            // ToArray takes a point-in-time copy of the pairs, so later changes to meterDict do
            // not affect the returned list.
            return meterDict.ToArray().ToList();
        }
        #endregion

        #region IDisposable / cleanup
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose call returns here.
            if (disposed) return;

            if (disposing)
            {
                _isDisposing = true;

                // The message sink is silenced first, so workers stopping below post nothing.
                try { PostMessage = s => { }; } catch { }
                // Shutdown order: cancel the refresh, stop polling, then stop logging and flush,
                // and only then close the port, so no worker uses it during Close.
                try { CancelOnlineMeterRefresh(); } catch { }
                try { StopTimer(); } catch { }
                try { StopLogWorkerAndFlush(); } catch { }

                // close serial resources under sync lock
                try
                {
                    lock (_serialLock)
                    {
                        if (_serialPort != null)
                        {
                            // SafeCloseSerialPort takes _serialLock again, which works because
                            // Monitor locks are reentrant.
                            SafeCloseSerialPort();
                            _serialPort.Dispose();
                            _serialPort = null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    SafePost($"ERROR:1005-{ex.Message}");
                }

                // clear dictionary
                try { if (meterDict != null) meterDict.Clear(); } catch { }

                // release online meter refresh token
                lock (_onlineRefreshLock)
                {
                    try
                    {
                        if (_onlineRefreshToken != null)
                        {
                            _onlineRefreshToken.Dispose();
                            _onlineRefreshToken = null;
                        }
                    }
                    catch { }

                    // The refresh task is not awaited, only forgotten; its finally block sees the
                    // cleared source and does not restart polling.
                    _onlineRefreshWorker = null;
                }
            }

            // Also set on the finalizer path, which releases nothing itself.
            disposed = true;
        }

        ~CSerialIOHandle()
        {
            // The finalizer passes false, so no managed cleanup runs from the finalizer thread.
            Dispose(false);
        }
        #endregion
    }
}
