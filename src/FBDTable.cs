/*
 * Shows the meters reported by a TCP server as a tree of ESP devices and their channels, and lets
 * the user read and edit one meter channel's parameters in a grid of text boxes. Server events
 * arrive off the UI thread. Meter updates are queued and applied in batches by a WinForms timer,
 * which also marks devices offline when they stop reporting; raw parameter messages are decoded
 * into list_Parameter and written into the text boxes. Selecting a channel node loads its
 * parameter definitions, rebuilds the grid, disables the tree and requests fresh values through
 * bufferHolder; the next message or a timeout re-enables the tree. Leaving an edited box scales
 * and clamps the value and passes it to the server.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ObveZa.app;
using System.Drawing;
using System.Reflection;

namespace ObveZa
{
    public partial class FBDTable : Form
    {
        /// <summary>
        /// Parameter definitions and current raw values for the channel being shown; replaced as a
        /// whole when another channel is selected, and each entry is also the Tag of its text box.
        /// </summary>
        public List<Meter_Parameter> list_Parameter;
        /// <summary>
        /// Filled by Server_MeterUpdated on the server's thread and drained only by UiTimer_Tick,
        /// so tree nodes are changed only on the UI thread.
        /// </summary>
        private readonly ConcurrentQueue<MeterUpdatedEventArgs> updateQueue = new ConcurrentQueue<MeterUpdatedEventArgs>();
        /// <summary>
        /// Local time of the last update seen per ESP id; an id missing here, or seen longer ago
        /// than Cinf.readTimeOut milliseconds, counts as offline.
        /// </summary>
        private readonly ConcurrentDictionary<int, DateTime> espLastSeen = new ConcurrentDictionary<int, DateTime>();
        // last known offline status per ESP
        private readonly ConcurrentDictionary<int, bool> espOffline = new ConcurrentDictionary<int, bool>();
        /// <summary>
        /// A System.Windows.Forms timer, so its Tick handler runs on the UI thread; the first tick
        /// uses Cinf.Refresh and each later one 3000 ms.
        /// </summary>
        private readonly Timer uiTimer = new Timer();
        /// <summary>
        /// Tag text of the last node handled by TreeView1_AfterSelect; for a channel node this is
        /// the snapshot key used to find its meter.
        /// </summary>
        string selectedKey = null;

        /// <summary>
        /// Display names of the channels of the last selected ESP node, in channel order; cleared
        /// before each refill.
        /// </summary>
        private readonly string[] uName = new string[16];

        /// <summary>
        /// ESP id that parameter reads and writes are addressed to; set here at construction and
        /// replaced when a channel of another ESP is selected.
        /// </summary>
        private int _esp8266ID;
        /// <summary>
        /// May be null; each use below is guarded, and with no server the tree stays empty.
        /// </summary>
        private CTcpServer _server;

        // Suppress AfterSelect handling while waiting for the device to answer a selection
        private bool _suspendAfterSelect = false;

        // True after a selection was made while we're waiting for device feedback
        // before re-enabling treeView1.
        private bool _awaitingFirstMessage = false;
        // When the selection started waiting. A device that has not answered within
        // Cinf.readTimeOut no longer keeps the tree disabled.
        private DateTime _awaitingSince;

        /// <summary>
        /// The channel argument is zero-based; GetParameters and the title both get channel+1, so
        /// channel 0 appears as CH 1.
        /// </summary>
        public FBDTable(int esp8266ID, int meterid, int channel, int  dot, CTcpServer server)
        {
            InitializeComponent();
            
            // load parameters; a Param_Dot of 1 takes the meter's dot, -1 becomes 1
            list_Parameter = Cslite.GetParameters(string.Format("m_{0}", meterid),channel+1);
            list_Parameter.ForEach(r => {
                if (r.param_Dot == 1) r.param_Dot = dot;
                else if (r.param_Dot == -1) r.param_Dot = 1;
            });

            _server = server;
            if (_server != null)
            {
                // Handlers are attached before any request is sent, so the reply to the read
                // request at the end of the constructor can reach tcpServer_OnMessage.
                _server.ErrorPost += tcpServer_ErrorPostForm;
                _server.MessagePost += tcpServer_OnMessage;
                _server.MeterUpdated += Server_MeterUpdated;
                // initial population
                RefreshTreeView();
                // AfterSelect is hooked only after the initial population, so selection changes
                // during that fill do not start a parameter load.
                if (treeView1 != null) treeView1.AfterSelect += TreeView1_AfterSelect;
            }
            _esp8266ID = esp8266ID;
            
            // _esp8266ID must be assigned first because this read request is addressed with it;
            // param_ID -1 with value 0 is the same request the refresh button and a channel
            // selection send.
            if (_server != null) _server.bufferHolder(_esp8266ID, -1, 0);
            
            uiTimer.Interval = Cinf.Refresh;
            uiTimer.Tick += UiTimer_Tick;
            uiTimer.Start();

            // With a null server the type lookup yields null and the model part of the title is
            // left blank.
            this.label_type.Text = string.Format("仪表：{0} CH {1} 参数修改", server?.LmeterType.Find(r => r.M_id == meterid)?.M_metertype,channel+1);
        }


        #region Error Message
        private void tcpServer_ErrorPostForm(object sender, ErrorEventArgs e)
        {
            // Only the exception message is shown; an event without an error shows a fixed
            // fallback text.
            string msg = (e != null && e.error != null) ? e.error.Message : "未知错误";
            if (this.labelError != null)
            {
                try
                {
                    // The server may raise this on another thread, so the text is posted with
                    // BeginInvoke; any exception, such as from a label already disposed, is
                    // swallowed.
                    if (this.labelError.InvokeRequired)
                        this.labelError.BeginInvoke((Action)(() => this.labelError.Text = msg));
                    else
                        this.labelError.Text = msg;
                }
                catch { }
            }
        }
        //on Receive Message
        private void tcpServer_OnMessage(object sender, MessageEventArgs e)
        {
            // A new selection may replace list_Parameter on the UI thread meanwhile.
            var parameters = list_Parameter;
            if (parameters == null || this.parameter_Panel == null) return;
            // On a little-endian machine each parameter's 16-bit signed value is read high byte
            // first from byte offsets param_ID*2+5 and param_ID*2+6; bytes past the end of the
            // message, or a null message, read as 0.
            for (int i = 0; i < parameters.Count; i++)
            {
                var param = parameters[i];
                var hb = new byte[2];

                int highIndex = param.param_ID * 2 + 6;
                int lowIndex = param.param_ID * 2 + 5;

                // hb holds the bytes in reverse because BitConverter.ToInt16 takes hb[0] as the
                // low byte. Example: param_ID 3 reads bytes 11 and 12; with 0x01 at 11 and 0x2C at
                // 12 the value is 0x012C = 300, and 0xFF, 0xFF gives -1.
                if (e.rxBytes != null && e.rxBytes.Length > highIndex) hb[0] = e.rxBytes[highIndex];
                else hb[0] = 0x00;

                if (e.rxBytes != null && e.rxBytes.Length > lowIndex) hb[1] = e.rxBytes[lowIndex];
                else hb[1] = 0x00;

                param.param_Value = BitConverter.ToInt16(hb, 0);
            }

            // update textboxes on UI thread
            this.parameter_Panel.Invoke((Action)(() =>
            {
                // Invoke blocks the server's thread until the UI thread has rewritten every text
                // box from the decoded values; labels are skipped because only text boxes carry a
                // Meter_Parameter tag.
                foreach (Control c in this.parameter_Panel.Controls)
                {
                    var tb = c as TextBox;
                    if (tb != null)
                    {
                        var p = tb.Tag as Meter_Parameter;
                        if (p != null)
                        {
                            tb.Text = FormatDisplayValue(p.param_Value, p.param_Dot);
                        }
                    }
                }
                // This path and the timeout in UiTimer_Tick clear both flags and re-enable the tree
                // after a selection. Any message that arrives counts as the answer.
                if (_awaitingFirstMessage)
                {
                    _awaitingFirstMessage = false;
                    _suspendAfterSelect = false;
                    try { if (treeView1 != null) treeView1.Enabled = true; } catch { }
                }
            }));
        }
        #endregion
        #region 界面 
        /// <summary>
        /// Builds the grid for the meter given to the constructor; later selections rebuild it from
        /// TreeView1_AfterSelect.
        /// </summary>
        private void FBDTable_Load(object sender, EventArgs e)
        {
            BuildParameterControls();
        }

        /// <summary>
        /// Replaces the panel's contents with one label and one text box per entry of
        /// list_Parameter, two entries per row; callers must assign list_Parameter first, and a
        /// null list leaves the old grid in place.
        /// </summary>
        private void BuildParameterControls()
        {
            if (list_Parameter == null || this.parameter_Panel == null) return;
            // enable double buffering on the panel to reduce flicker
            try
            {
                // DoubleBuffered is protected on Control, so it is set through reflection; a
                // failure only loses the flicker reduction.
                var pi = typeof(Panel).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
                if (pi != null) pi.SetValue(this.parameter_Panel, true, null);
            }
            catch { }

            // Layout stays suspended while controls are removed and added, and is resumed with a
            // single PerformLayout at the end.
            this.parameter_Panel.SuspendLayout();
            // The old labels and textboxes, and the fonts made for them, are released.
            foreach (var old in this.parameter_Panel.Controls.Cast<Control>().ToList())
            {
                // The loop runs over a list copy because disposing a control removes it from the
                // panel's Controls collection during the loop.
                var font = old.Font;
                old.Dispose();
                font.Dispose();
            }
            this.parameter_Panel.Controls.Clear();

            // All layout values are in pixels.
            int startY = 6;
            int rowH = 32;
            int leftX = 6; // left column x offset
            int labelW = 120;
            int maxTextW = 120; // textbox width
            int gap = 20; // horizontal gap between left and right columns

            // split the available panel client width into two columns
            int panelW = Math.Max(300, this.parameter_Panel.ClientSize.Width);
            // Example: a client width of 565 gives colW = (565 - 12 - 20) / 2 = 266 and rightX = 6
            // + 266 + 20 = 292; widths below 300 count as 300, giving colW 134.
            int colW = (panelW - 2 * leftX - gap) / 2; // width of one column
            int rightX = leftX + colW + gap; // x start of right column

            var controlsList = new List<Control>();

            for (int index = 0; index < list_Parameter.Count; index++)
            {
                var p = list_Parameter[index];
                // Entries fill each row left then right: index 5 is row 2, column 1, so with the
                // widths above its text box is at (412, 70) and its label at (292, 74), 4 pixels
                // lower.
                int row = index / 2;
                int col = index % 2; // 0 = left column, 1 = right column
                int y = startY + row * rowH;

                int baseX = (col == 0) ? leftX : rightX;

                var lbl = new Label();
                lbl.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
                lbl.Text = p.param_Caption;
                lbl.Location = new System.Drawing.Point(baseX, y+4);
                lbl.AutoSize = true;
                controlsList.Add(lbl);

                int tx = baseX + labelW;

                var tb = new TextBox();
                tb.Width = maxTextW;
                tb.Font = new System.Drawing.Font("微软雅黑", 10.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
                tb.Location = new System.Drawing.Point(tx, y);
                // The Tag ties the box to its Meter_Parameter; tcpServer_OnMessage and
                // ParameterTextBox_Leave reach the parameter only through it.
                tb.Tag = p;
                tb.Text = FormatDisplayValue(p.param_Value, p.param_Dot);

                // numeric-only enforcement
                tb.Leave += ParameterTextBox_Leave;
                tb.KeyDown += ParameterTextBox_KeyDown;
                tb.KeyPress += ParameterTextBox_KeyPress;

                controlsList.Add(tb);
            }

            // All new controls are added in one call while layout is still suspended.
            this.parameter_Panel.Controls.AddRange(controlsList.ToArray());
            this.parameter_Panel.ResumeLayout(false);
            this.parameter_Panel.PerformLayout();
        }

        /// <summary>
        /// The scaling of rawValue by dot is done in Cinf.FormatDisplayValue.
        /// </summary>
        private string FormatDisplayValue(int rawValue, int dot)
        {
            return Cinf.FormatDisplayValue(rawValue, dot);
        }

        /// <summary>
        /// Filters typed characters only: control keys, digits, '.' and '-' pass anywhere in the
        /// text, so input like 1-2. still gets in and is then rejected by the decimal parse in
        /// ParameterTextBox_Leave.
        /// </summary>
        private void ParameterTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (char.IsControl(e.KeyChar)) return;
            if (char.IsDigit(e.KeyChar)) return;
            if (e.KeyChar == '.' || e.KeyChar == '-') return;
            e.Handled = true;
        }

        private void ParameterTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits the edit by moving focus to the panel, which raises Leave and so
            // ParameterTextBox_Leave; SuppressKeyPress keeps the Enter character from reaching the
            // box.
            if (e.KeyCode == Keys.Enter)
            {
                var tb = sender as TextBox;
                if (tb != null && tb.Parent != null) tb.Parent.Focus();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Commits an edit: the text is parsed as a decimal in the current culture, scaled to a raw
        /// integer by ten to the power param_Dot, clamped to the parameter's limits and, only if it
        /// differs from the stored raw value, stored and passed on through OnParameterValueChanged.
        /// </summary>
        private void ParameterTextBox_Leave(object sender, EventArgs e)
        {
            var tb = sender as TextBox;
            if (tb == null) return;
            var p = tb.Tag as Meter_Parameter;
            if (p == null) return;

            decimal val = 0;
            string s = tb.Text.Trim();
            // Empty or unparseable text restores the display of the stored value and sends
            // nothing.
            if (!decimal.TryParse(s, out val))
            {
                // revert to previous
                tb.Text = FormatDisplayValue(p.param_Value, p.param_Dot);
                return;
            }

            // convert to raw integer with scaling
            long mul = 1;
            // Example: param_Dot 2 and text 12.35 give mul 100 and raw 1235; a param_Dot of 0 or
            // less leaves mul at 1. Math.Round on a decimal rounds halves to even, so 1.25 with
            // param_Dot 1 becomes 12, not 13.
            for (int i = 0; i < p.param_Dot; i++) mul *= 10;
            long raw = (long)Math.Round(val * mul);

            // clamp to limits
            long lower = p.Param_LowerLimit;
            long upper = p.Param_UpperLimit;
            // Example: with limits 0 and 1000, a raw 1235 is stored as 1000, and the box then
            // shows the clamped value.
            if (raw < lower) raw = lower;
            if (raw > upper) raw = upper;

            int oldValue = p.param_Value;
            // An unchanged value is only reformatted, so leaving a box without editing sends
            // nothing to the device.
            if (oldValue != raw)
            {
                p.param_Value = (int)raw;
                tb.Text = FormatDisplayValue(p.param_Value, p.param_Dot);
                OnParameterValueChanged(p);
            }
            else
            {
                tb.Text = FormatDisplayValue(oldValue, p.param_Dot);
            }
        }

        /// <summary>
        /// Passes the parameter's id and new raw value to the server for the current ESP, then
        /// shows a modal confirmation, which appears even when there is no server.
        /// </summary>
        private void OnParameterValueChanged(Meter_Parameter p)
        {
            if (_server != null) _server.bufferHolder(_esp8266ID, p.param_ID, p.param_Value);
            MessageBox.Show(string.Format("参数：{0} 值已修改！", p.param_Caption));
        }

        /// <summary>
        /// Sends the read request for the current ESP again; the reply refreshes the text boxes
        /// through tcpServer_OnMessage.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            if (_server != null) _server.bufferHolder(_esp8266ID, -1, 0);
        }

        /// <summary>
        /// Unhooking the three server events stops the server from calling into this form after it
        /// closes; stopping the timer ends queue draining and offline checks.
        /// </summary>
        private void FBDTable_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (_server != null)
            {
                try
                {
                    _server.ErrorPost -= tcpServer_ErrorPostForm;
                    _server.MessagePost -= tcpServer_OnMessage;
                    _server.MeterUpdated -= Server_MeterUpdated;
                }
                catch { }
            }
            try
            {
                uiTimer.Stop();
                uiTimer.Tick -= UiTimer_Tick;
            }
            catch { }
        }

        /// <summary>
        /// Runs on whichever thread raises the event and does no UI work: the update is queued for
        /// UiTimer_Tick and the sending ESP's last-seen time is refreshed.
        /// </summary>
        private void Server_MeterUpdated(object sender, MeterUpdatedEventArgs e)
        {
            try
            {
                updateQueue.Enqueue(e);
                espLastSeen.AddOrUpdate(e.EspId, DateTime.Now, (k, v) => DateTime.Now);
            }
            catch { }
        }

        /// <summary>
        /// Each tick first ends a selection wait that has lasted longer than Cinf.readTimeOut, then
        /// either runs only the offline check when nothing is queued, or applies the queued updates
        /// and runs the same check afterwards.
        /// </summary>
        private void UiTimer_Tick(object sender, EventArgs e)
        {
            // Example: with a readTimeOut of 5000, a selection made 6 seconds ago that got no
            // reply re-enables the tree here.
            if (_awaitingFirstMessage && (DateTime.Now - _awaitingSince).TotalMilliseconds > Cinf.readTimeOut)
            {
                _awaitingFirstMessage = false;
                _suspendAfterSelect = false;
                try { if (treeView1 != null) treeView1.Enabled = true; } catch { }
            }
            try
            {
                // If queue is empty, run a lightweight offline-check so ESPs that
                // stop sending updates are detected even without new meter packets.
                if (updateQueue.IsEmpty)
                {
                    var now = DateTime.Now;
                    // Ids come from both espLastSeen and the server snapshot, so an ESP the server
                    // knows but which has sent no update since the form opened is shown as
                    // offline.
                    var checkedIds = new HashSet<int>(espLastSeen.Keys);
                    // include esp ids present in the server snapshot even if espLastSeen lacks them
                    if (_server != null)
                    {
                        try
                        {
                            var snapshot = _server.GetAllMetersSnapshot();
                            foreach (var kv in snapshot)
                            {
                                try { checkedIds.Add(kv.Value.ID_Esp8266); } catch { }
                            }
                        }
                        catch { }
                    }

                    foreach (var id in checkedIds)
                    {
                        bool has = espLastSeen.TryGetValue(id, out var seen);
                        // Example: with a readTimeOut of 3000, an ESP last seen 4 seconds ago is
                        // offline, one seen 1 second ago is online, and one never seen is offline.
                        bool offline = !has || (now - seen).TotalMilliseconds > Cinf.readTimeOut;
                        try { UpdateRootOfflineStatus(id, offline); } catch { }
                    }

                    return;
                }

                // when the first batch of queued updates arrives,
                // raise the formLoaded event (once) so dependent code can
                // operate reliably. It is posted to the UI thread and runs after
                // this batch has been applied.
                if (!formLoadedRaised)
                {
                    formLoadedRaised = true;
                    // invoke on UI thread to be safe
                    this.BeginInvoke((Action)(() =>
                    {
                        try { formLoaded?.Invoke(this, EventArgs.Empty); } catch { }
                    }));
                }

                // Only the newest update per key is kept: three updates for the same channel
                // within one tick cause a single node update with the last of them.
                var latest = new Dictionary<string, MeterUpdatedEventArgs>();
                while (updateQueue.TryDequeue(out var ev))
                {
                    latest[ev.Key] = ev;
                }

                if (latest.Count == 0) return;

                foreach (var kv in latest)
                {
                    // When NewMeter is null, OldMeter supplies the values, so the node is
                    // refreshed rather than removed.
                    var meter = kv.Value.NewMeter ?? kv.Value.OldMeter;
                    try { UpdateTreeNodeInTreeView(kv.Key, meter); } catch { }
                    // Applying an update also counts as seeing its ESP, so the check below finds
                    // that ESP online.
                    try { espLastSeen.AddOrUpdate(meter.ID_Esp8266, DateTime.Now, (k, v) => DateTime.Now); } catch { }
                }
                // After applying meter updates, check any ESP last-seen timestamps
                // to detect devices that stopped sending updates (offline).
                try
                {
                    var now = DateTime.Now;
                    var checkedIds = new HashSet<int>(espLastSeen.Keys);
                    if (_server != null)
                    {
                        try
                        {
                            var snapshot = _server.GetAllMetersSnapshot();
                            foreach (var kv in snapshot)
                            {
                                try { checkedIds.Add(kv.Value.ID_Esp8266); } catch { }
                            }
                        }
                        catch { }
                    }

                    foreach (var id in checkedIds)
                    {
                        bool has = espLastSeen.TryGetValue(id, out var seen);
                        bool offline = !has || (now - seen).TotalMilliseconds > Cinf.readTimeOut;
                        try { UpdateRootOfflineStatus(id, offline); } catch { }
                    }
                }
                catch { }
            }
            catch { }
            uiTimer.Interval = 3000;
        }

        /// <summary>
        /// Creates or refreshes one channel node under its ESP root, creating the root if needed,
        /// and expands the root. Roots are keyed by the ESP id in decimal and shown as M plus eight
        /// uppercase hex digits, so ESP id 255 shows as M000000FF, followed by the client IP in
        /// brackets when one is known.
        /// </summary>
        private void UpdateTreeNodeInTreeView(string key, Tcp_meter meter)
        {
            if (treeView1 == null || meter == null) return;

            // CachedTreeView does the lookups by key; the else branch does the same by a linear
            // search over node Tags for a plain TreeView.
            var ctv = treeView1 as CachedTreeView;
            var rootKey = meter.ID_Esp8266.ToString();
            var ipSuffix = string.IsNullOrEmpty(meter.client_IP) ? string.Empty : string.Format(" ({0})", meter.client_IP);
            var rootText = string.Format("M{0:X8}{1}", meter.ID_Esp8266, ipSuffix);
            var childText = string.Format("{0} PV:{1} ", Cinf.FormatUname(meter.ID_Esp8266, meter.Channel,false), Cinf.FormatDisplayValue(meter.Pv, meter.meterPD));

            if (ctv != null)
            {
                // EndBatch sits in finally, so an exception inside cannot leave the batch open.
                ctv.BeginBatch();
                try
                {
                    var root = ctv.GetOrCreateRoot(rootKey, rootText);
                    if (root != null)
                    {
                        ctv.GetOrCreateChild(root, key, childText);
                        ctv.EnsureExpanded(root);
                    }
                }
                finally { ctv.EndBatch(); }
            }
            else
            {
                TreeNode root = null;
                foreach (TreeNode tn in treeView1.Nodes)
                {
                    if (tn.Tag != null && tn.Tag.ToString() == rootKey) { root = tn; break; }
                }
                if (root == null)
                {
                    root = new TreeNode(rootText) { Tag = rootKey };
                    treeView1.Nodes.Add(root);
                }

                TreeNode child = null;
                foreach (TreeNode cn in root.Nodes)
                {
                    if (cn.Tag != null && cn.Tag.ToString() == key) { child = cn; break; }
                }
                if (child == null)
                {
                    child = new TreeNode(childText) { Tag = key };
                    root.Nodes.Add(child);
                }
                else
                {
                    child.Text = childText;
                }
                // Rewriting the root text drops any offline marker; the next offline check adds it
                // back if the ESP is still late.
                try { root.Text = rootText; } catch { }
                root.Expand();
            }
        }

        /// <summary>
        /// Syncs the tree with the server's full snapshot: ESP roots in ascending id order, channel
        /// children in channel order, and nodes whose keys are no longer in the snapshot removed.
        /// Called from another thread, it posts itself to the UI thread and returns.
        /// </summary>
        private void RefreshTreeView()
        {
            if (treeView1 == null || _server == null) return;

            var snap = _server.GetAllMetersSnapshot();
            // When marshalling, the snapshot just taken is discarded and the posted call takes its
            // own.
            if (this.InvokeRequired) { this.BeginInvoke((Action)(() => RefreshTreeView())); return; }

            var ctv = treeView1 as CachedTreeView;
            if (ctv != null)
            {
                ctv.BeginBatch();
                try
                {
                    var groups = snap.GroupBy(kv => kv.Value.ID_Esp8266).OrderBy(g => g.Key);
                    var rootKeysSeen = new HashSet<string>();

                    foreach (var g in groups)
                    {
                        var rootKey = g.Key.ToString();
                        rootKeysSeen.Add(rootKey);
                        var suffix = string.Empty;
                        try
                        {
                            var v = g.Select(kv => kv.Value).FirstOrDefault(x => x != null && !string.IsNullOrEmpty(x.client_IP));
                            if (v != null && !string.IsNullOrEmpty(v.client_IP)) suffix = string.Format(" ({0})", v.client_IP);
                        }
                        catch { }
                        var rootText = string.Format("M{0:X8}{1}", g.Key, suffix);

                        var root = ctv.GetOrCreateRoot(rootKey, rootText);

                        var childKeysSeen = new HashSet<string>();
                        foreach (var kv in g.OrderBy(k => k.Value.Channel))
                        {
                            var m = kv.Value;
                            var childKey = kv.Key;
                            childKeysSeen.Add(childKey);
                            var childText = string.Format("{0} PV:{1} ", Cinf.FormatUname(m.ID_Esp8266, m.Channel,false), Cinf.FormatDisplayValue(m.Pv, m.meterPD));
                            if (root != null) ctv.GetOrCreateChild(root, childKey, childText);
                        }

                        // Children are pruned per root here, and roots after the loop, so an ESP
                        // absent from the snapshot loses its whole root.
                        ctv.RemoveMissingChildren(rootKey, childKeysSeen);
                    }

                    ctv.RemoveMissingRoots(rootKeysSeen);
                }
                finally { ctv.EndBatch(); }
                return;
            }
            // Fallback for a plain TreeView: rebuild all nodes
            try
            {
                treeView1.BeginUpdate();
                treeView1.Nodes.Clear();

                var fallbackGroups = snap.GroupBy(kv => kv.Value.ID_Esp8266).OrderBy(g => g.Key);
                foreach (var g in fallbackGroups)
                {
                    var suffix = string.Empty;
                    try
                    {
                        var v = g.Select(kv => kv.Value).FirstOrDefault(x => x != null && !string.IsNullOrEmpty(x.client_IP));
                        if (v != null && !string.IsNullOrEmpty(v.client_IP)) suffix = string.Format(" ({0})", v.client_IP);
                    }
                    catch { }

                    // Root Tags here are boxed ints, not strings; every lookup compares
                    // Tag.ToString(), so they still match the decimal keys used elsewhere.
                    var root = new TreeNode(string.Format("M{0:X8}{1}", g.Key, suffix)) { Tag = g.Key };
                    foreach (var kv in g.OrderBy(k => k.Value.Channel))
                    {
                        var m = kv.Value;
                        var item = new TreeNode(string.Format("{0} PV:{1} ", Cinf.FormatUname(m.ID_Esp8266, m.Channel,false), Cinf.FormatDisplayValue(m.Pv, m.meterPD))) { Tag = kv.Key };
                        root.Nodes.Add(item);
                    }
                    treeView1.Nodes.Add(root);
                }
            }
            finally { try { treeView1.EndUpdate(); } catch { } }
        }

        // Update root (M########) text and color to indicate ESP offline status.
        // When offline==true, " (离线)" is appended to the root text and color set to red.
        private void UpdateRootOfflineStatus(int espId, bool offline)
        {
            // The timer calls this on the UI thread; calls from another thread are posted there.
            if (treeView1 == null) return;
            if (this.InvokeRequired) { this.BeginInvoke((Action)(() => UpdateRootOfflineStatus(espId, offline))); return; }

            var ctv = treeView1 as CachedTreeView;
            var rootKey = espId.ToString();
            var suffix = string.Empty;
            try
            {
                // The IP suffix comes from a fresh snapshot so the rebuilt root text matches the
                // text UpdateTreeNodeInTreeView and RefreshTreeView produce.
                var snap = _server != null ? _server.GetAllMetersSnapshot() : null;
                if (snap != null)
                {
                    try
                    {
                        var v = snap.Select(k => k.Value).FirstOrDefault(x => x != null && x.ID_Esp8266 == espId && !string.IsNullOrEmpty(x.client_IP));
                        if (v != null && !string.IsNullOrEmpty(v.client_IP)) suffix = string.Format(" ({0})", v.client_IP);
                    }
                    catch { }
                }
            }
            catch { }

            var rootText = string.Format("M{0:X8}{1}", espId, suffix);

            if (ctv != null)
            {
                var color = offline ? Color.Red : SystemColors.WindowText;
                // espOffline is recorded only when a root for the ESP exists;
                // TreeView1_AfterSelect reads it, so an ESP without a node is never blocked there.
                // If UpdateRootText returns false, the plain node search below runs instead.
                if (ctv.UpdateRootText(rootKey, offline ? rootText + " (离线)" : rootText, color))
                {
                    try { espOffline.AddOrUpdate(espId, offline, (k, v) => offline); } catch { }
                    return;
                }
            }

            foreach (TreeNode tn in treeView1.Nodes)
            {
                if (tn.Tag != null && tn.Tag.ToString() == rootKey)
                {
                    tn.Text = offline ? rootText + " (离线)" : rootText;
                    try { tn.ForeColor = offline ? Color.Red : SystemColors.WindowText; } catch { }
                    try { espOffline.AddOrUpdate(espId, offline, (k, v) => offline); } catch { }
                    break;
                }
            }
        }

        /// <summary>
        /// A channel node loads that meter's parameters and requests its values; an ESP root node
        /// collects its channel names into uName. Both stop early when the ESP is recorded as
        /// offline.
        /// </summary>
        private void TreeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (_server == null) return;
            if (e == null || e.Node == null || e.Node.Tag == null) return;
            // ignore selection events while waiting for the device to answer
            if (_suspendAfterSelect) return;
            selectedKey = e.Node.Tag.ToString();

            // Any node without children is treated as a channel node.
            bool isLeaf = e.Node.Nodes == null || e.Node.Nodes.Count == 0;

            if (isLeaf)
            {
                var snap = _server.GetAllMetersSnapshot();
                Tcp_meter m = null;
                foreach (var kv in snap)
                {
                    if (kv.Key == selectedKey)
                    {
                        m = kv.Value;
                        label_type.Text = string.Format("仪表型号：{0} CH {1} 参数修改", _server.LmeterType.Find(r => r.M_id == m.ID_Meter).M_metertype, m.Channel + 1);
                        break;
                    }
                }

                // If ESP appears offline, suppress parameter UI updates entirely.
                try
                {
                    // For an offline ESP the grid, list_Parameter and _esp8266ID stay as they were
                    // and the tree stays enabled; only the title above has changed.
                    if (m != null && espOffline.TryGetValue(m.ID_Esp8266, out var isOffline)) if (isOffline) return;
                }
                catch { }
                
                if (m != null)
                {
                    // Suppress handling while waiting for the device
                    _suspendAfterSelect = true;
                    // disable tree and wait for device response
                    _awaitingFirstMessage = true;
                    // UiTimer_Tick compares this start time with Cinf.readTimeOut to stop waiting.
                    _awaitingSince = DateTime.Now;
                    try { if (treeView1 != null) treeView1.Enabled = false; } catch { }

                    // Later edits and refreshes go to this ESP; list_Parameter is replaced before
                    // BuildParameterControls because the rebuild reads it.
                    _esp8266ID = m.ID_Esp8266;
                    list_Parameter = Cslite.GetParameters(string.Format("m_{0}", m.ID_Meter), m.Channel+1);
                    list_Parameter.ForEach(r => {
                        // Same placeholder handling as in the constructor, with the selected
                        // meter's meterPD as the dot.
                        if (r.param_Dot == 1) r.param_Dot = m.meterPD;
                        else if (r.param_Dot == -1) r.param_Dot = 1;
                    });

                    // rebuild controls for the newly selected meter
                    BuildParameterControls();

                    //read parameter of meter from eeprom
                    if (_server != null) _server.bufferHolder(_esp8266ID, -1, 0);
                    // keep _suspendAfterSelect true until the next message arrives or readTimeOut passes
                }
            }
            else
            {
                var snap = _server.GetAllMetersSnapshot();
                try
                {
                    var groups = snap.GroupBy(kv => kv.Value.ID_Esp8266).OrderBy(g => g.Key);
                    foreach (var g in groups)
                    {
                        // The root Tag is parsed as the ESP id and compared with each group key of
                        // a fresh snapshot.
                        if (g.Key == int.Parse(e.Node.Tag.ToString()))
                        {
                            // do not change selection or UI if ESP offline
                            try
                            {
                                if (espOffline.TryGetValue(g.Key, out var isOffline)) if (isOffline) return;
                            }
                            catch { }

                            int idx = 0;
                            // uName has 16 slots, filled in channel order from index 0.
                            Array.Clear(uName, 0, uName.Length);
                            foreach (var kv in g.OrderBy(k => k.Value.Channel))
                            {
                                uName[idx] = Cinf.FormatUname(kv.Value.ID_Esp8266, kv.Value.Channel,false);
                                idx++;
                            }
                        }
                    }
                }
                catch { }
            }
        }
        #endregion
    }
}
