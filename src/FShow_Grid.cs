/*
 * Shows live meter readings in a grid and a tree of gateways, using a form that runs in virtual
 * mode. Server events only queue updates and stamp each gateway's last-seen time. A UI timer
 * drains the queue, keeps the newest update per meter and sorts the meters by gateway and channel.
 * It gives each meter a fixed column on a label row with the value row beneath it, and writes both
 * texts into the gridValues array that CellValueNeeded reads. After each tick it also updates the
 * tree nodes and marks each gateway root red with an offline note once it has been silent longer
 * than Cinf.readTimeOut.
 */
using ObveZa.app;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ObveZa
{
    public partial class FShow_Grid : Form
    {
        /// <summary>
        /// Source of MeterUpdated events and of GetAllMetersSnapshot; when null, no events are
        /// subscribed and the tree is never built.
        /// </summary>
        private CTcpServer server;

        // 使用二维数组存储单元格内容，在虚拟模式下按需返回值
        private string[,] gridValues;                // 主数组，按 [物理行数, 列数] 存储，每组占两行
        /// <summary>
        /// Holds the old array only while the tick copies it into the larger one.
        /// </summary>
        private string[,] prevGridValues;            // 前一次数组，用于行列扩容时复制
        /// <summary>
        /// Only grows, so columns already shown are never taken away when fewer meters report.
        /// </summary>
        private int currentColsPerGroup = 0;         // 当前每组列数
        /// <summary>
        /// Number of label/value row pairs; only grows, and the grid's physical row count is twice
        /// this.
        /// </summary>
        private int currentGroups = 0;               // 当前组数（两行为一组）

        // 绑定更新队列、绑定列表和 UI 定时器，用于在 UI 线程顺序更新控件
        private readonly ConcurrentQueue<MeterUpdatedEventArgs> updateQueue = new ConcurrentQueue<MeterUpdatedEventArgs>();
        private readonly BindingList<MeterRow> rows = new BindingList<MeterRow>();
        private readonly Timer uiTimer = new Timer();

        // 维护每个 ESP 最后接收时间（线程安全）
        private readonly ConcurrentDictionary<int, DateTime> espLastSeen = new ConcurrentDictionary<int, DateTime>();

        // 记录每个 meter 的固定行列坐标（key: "esp_ch"）
        private readonly Dictionary<string, Point> meterPositions = new Dictionary<string, Point>();
        /// <summary>
        /// Guards meterPositions and freePositions during position assignment in the timer tick.
        /// </summary>
        private readonly object meterPositionsLock = new object();

        // 空闲坐标池，用于优先填充表格的固定位置
        private readonly Queue<Point> freePositions = new Queue<Point>();

        /// <summary>
        /// 当窗体加载且后台数据准备完毕时发出一次通知（非模态）。
        /// </summary>
        public event EventHandler<EventArgs> formLoaded;
        /// <summary>
        /// Set on the first tick that finds queued updates, so formLoaded fires at most once.
        /// </summary>
        private bool formLoadedRaised = false;

        /// <summary>
        /// The timer starts here, before Load subscribes to the server, so early ticks find an
        /// empty queue and only run the offline check.
        /// </summary>
        public FShow_Grid(CTcpServer server)
        {
            // Stored before InitializeComponent so the Load handler can subscribe to it.
            this.server = server;
            InitializeComponent();

            // 启用 DataGridView 的双缓冲（反射设置受保护属性），减少绘制闪烁
            TryEnableDoubleBuffer(dataGridView1);

            // 基本外观设置
            dataGridView1.EnableHeadersVisualStyles = false;
            // The alternating style covers odd rows, which are the value rows, so only values get
            // this bold font; label rows keep the designer's row style.
            dataGridView1.RowHeadersVisible = false;
            dataGridView1.AlternatingRowsDefaultCellStyle.Font = new Font("微软雅黑", Cinf.Font_Size, FontStyle.Bold);
            // 确保 DataGridView 没有被设置为 DataSource，改为虚拟模式
            try { dataGridView1.DataSource = null; } catch { }
            dataGridView1.AllowUserToAddRows = false;

            // 启用 VirtualMode，采用 CellValueNeeded + gridValues 数组渲染
            dataGridView1.VirtualMode = true;
            // In virtual mode the grid stores no cell values and asks this handler for each cell
            // it paints.
            dataGridView1.CellValueNeeded += DataGridView1_CellValueNeeded;

            // 初始化 UI 定时器
            uiTimer.Interval = Cinf.Refresh;
            // Cinf.Refresh is the tick interval in milliseconds; a Windows Forms timer ticks on
            // the UI thread, so the tick can touch controls directly.
            uiTimer.Tick += UiTimer_Tick;
            uiTimer.Start();
        }

        /// <summary>
        /// Subscribing here and not in the constructor means events only arrive once the form's
        /// handle exists, which BeginInvoke in the tick depends on.
        /// </summary>
        private void FShow_Grid_Load(object sender, EventArgs e)
        {
            // 订阅更新事件
            if (server != null)
            {
                server.MeterUpdated += Server_MeterUpdated;

                // 初始化树形表单，显示所有仪表信息
                try
                {
                    // Builds the whole tree from the server snapshot once; later ticks only update
                    // single nodes.
                    RefreshTreeView();
                }
                catch
                {
                    // 忽略初始化错误
                }
            }
        }

        /// <summary>
        /// Odd rows hold the values, so each is forced to a height of 65 pixels after it paints;
        /// the check skips the setter when the height is already right.
        /// </summary>
        private void dataGridView1_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            if ((e.RowIndex % 2) != 0)
            {
                if (dataGridView1.Rows[e.RowIndex].Height != 65)
                {
                    dataGridView1.Rows[e.RowIndex].Height = 65;
                }
            }
        }

        private void 参数设置ToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }

        

        private void dataGridView1_CellContextMenuStripNeeded(object sender, DataGridViewCellContextMenuStripNeededEventArgs e)
        {

        }
        /// <summary>
        /// Does no UI work, so it can run on any thread; the queue and the concurrent dictionary
        /// carry the data to the UI timer.
        /// </summary>
        private void Server_MeterUpdated(object sender, MeterUpdatedEventArgs e)
        {
            try
            {
                // 将事件加入队列，交给 UI 定时器轮询处理
                updateQueue.Enqueue(e);

                // 记录该 ESP 的最后接收时间（用于离线判断）
                try
                {
                    // Stamps the gateway at arrival time, so a backlog waiting in the queue does
                    // not make it look offline.
                    espLastSeen.AddOrUpdate(e.EspId, DateTime.Now, (k, v) => DateTime.Now);
                }
                catch
                {
                    // ignore logging/time update failures
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Drains the queue, places each meter in the grid, repaints only changed cells, then
        /// updates the tree and the gateways' offline state.
        /// </summary>
        private void UiTimer_Tick(object sender, EventArgs e)
        {
            // With no new updates the tick only re-checks offline state, so a gateway that stops
            // sending is still marked red.
            if (updateQueue.IsEmpty)
            {
                // 即使没有新包，也要评估已知的 ESP 是否已经离线（防止静默断开）
                try
                {
                    var now = DateTime.Now;
                    // 合并来自历史计时与当前快照，避免快照先变化时漏判
                    var candidateSet = new HashSet<int>(espLastSeen.Keys);
                    if (server != null)
                    {
                        try
                        {
                            var snapshotAll = server.GetAllMetersSnapshot();
                            foreach (var kv in snapshotAll)
                            {
                                // Each snapshot entry adds its meter's gateway id; duplicates
                                // collapse in the set.
                                try { candidateSet.Add(kv.Value.ID_Esp8266); } catch { }
                            }
                        }
                        catch { }
                    }

                    foreach (var espId in candidateSet)
                    {
                        bool offline = false;
                        DateTime last;
                        // Offline when never seen, or when the gap in milliseconds exceeds
                        // Cinf.readTimeOut; for example, with a timeout of 5000, a stamp 6 seconds
                        // old is offline.
                        if (!espLastSeen.TryGetValue(espId, out last)) offline = true;
                        else
                        {
                            var diff = now - last;
                            offline = diff.TotalMilliseconds > Cinf.readTimeOut;
                        }

                        try
                        {
                            UpdateRootOfflineStatus(espId, offline);
                        }
                        catch { }
                    }
                }
                catch { }

                return;
            }

            // 第一次处理队列时通知外部表单已加载/数据准备
            if (!formLoadedRaised)
            {
                formLoadedRaised = true;
                // Posted rather than raised directly, so handlers run after this tick has finished
                // updating the grid.
                BeginInvoke(new Action(() =>
                {
                    try { formLoaded?.Invoke(this, EventArgs.Empty); } catch { }
                }));
            }

            // 取出批量事件并以 key 去重，保留最新的版本
            var latestByKey = new Dictionary<string, MeterUpdatedEventArgs>();
            // Later events overwrite earlier ones with the same key, so a meter that updated three
            // times in one interval is placed and drawn once with its last values.
            while (updateQueue.TryDequeue(out var ev))
            {
                // 保持后入队的版本（覆盖旧的）
                latestByKey[ev.Key] = ev;
            }

            // The tick only reaches here when the queue was not empty, so this return covers the
            // case where another reader emptied the queue first.
            if (latestByKey.Count == 0) return;

            // 按 ID_Esp8266 排序（同时按 Channel 可选），保证整个网关的仪表按从小到大的顺序
            var meters = latestByKey.Values
                .Select(a => a.NewMeter ?? a.OldMeter ?? new Tcp_meter(a.EspId, 0, a.Channel) { Pv = 0 })
                .ToList();

            // Sorting by gateway then channel decides which new meter gets which free cell, so
            // meters of one gateway fill the grid in channel order.
            meters.Sort((x, y) =>
            {
                var c = x.ID_Esp8266.CompareTo(y.ID_Esp8266);
                if (c != 0) return c;
                return x.Channel.CompareTo(y.Channel);
            });

            // 仪表总数：已有固定位置的仪表加上本批中新出现的仪表（本批可能只含部分仪表）
            int totalMeters;
            // Counts meters that already hold a fixed position plus meters in this batch that do
            // not, so a batch carrying only part of the meters still sizes the grid for all of
            // them.
            lock (meterPositionsLock) totalMeters = meterPositions.Count + meters.Count(m => !meterPositions.ContainsKey(string.Format("{0}_{1}", m.ID_Esp8266, m.Channel)));

            // 每组列数取仪表总数与 Cinf.ColumnsCount 中的较小值
            var desiredColsFromMeters = totalMeters <= Cinf.ColumnsCount ? totalMeters : Cinf.ColumnsCount;

            // 计算期望列数：保证目标 `desiredColsFromMeters` 不小于已经显示的列数（防止已扩的列被缩回）
            var desiredColsPerGroup = currentColsPerGroup > 0 ? Math.Max(desiredColsFromMeters, currentColsPerGroup) : desiredColsFromMeters;

            // 计算期望的行对数（每组两行）
            var desiredGroups = (totalMeters + desiredColsPerGroup - 1) / desiredColsPerGroup;

            // Checked after the group division, so it only stops the tick when the column count is
            // zero and the division has not already failed.
            if (desiredColsPerGroup == 0) return;

            // 期望的实际物理行数（标签行 + 数据行）：每组 2 行
            var desiredRowCount = desiredGroups * 2;

            // 判断列数/行数是否需要扩容
            var colsNeedExpand = gridValues == null || desiredColsPerGroup > currentColsPerGroup;
            // For example, 7 meters with Cinf.ColumnsCount 4 give 4 columns and (7+3)/4 = 2
            // groups, so 4 physical rows; an eighth meter still fits, a ninth makes 3 groups.
            var rowsNeedExpand = gridValues == null || desiredGroups > currentGroups;

            // Columns, rows and the array only grow, and together they decide whether the fixed
            // positions must be checked again.
            if (colsNeedExpand || rowsNeedExpand)
            {
                // Layout is paused while columns and rows are added, so the grid lays out once
                // when the work is done.
                dataGridView1.SuspendLayout();
                try
                {
                    // Also covers a grid whose columns were cleared while the array already
                    // existed.
                    if (gridValues == null || dataGridView1.Columns.Count == 0)
                    {
                        // 首次创建列
                        dataGridView1.Columns.Clear();
                        for (int i = 0; i < desiredColsPerGroup; i++)
                        {
                            var col = new DataGridViewTextBoxColumn();
                            col.Name = string.Format("C{0}", i + 1);
                            col.HeaderText = string.Empty;
                            col.Width = 120;
                            // Column names C1, C2 and so on number the columns from one; headers
                            // are hidden by the designer.
                            dataGridView1.Columns.Add(col);
                        }
                    }
                    else if (colsNeedExpand)
                    {
                        // 仅增加新增的列
                        for (int i = currentColsPerGroup; i < desiredColsPerGroup; i++)
                        {
                            var col = new DataGridViewTextBoxColumn();
                            col.Name = string.Format("C{0}", i + 1);
                            col.HeaderText = string.Empty;
                            col.Width = 120;
                            dataGridView1.Columns.Add(col);
                        }
                    }

                    // 设置期望的行数（总行数包括每组的两行）
                    if (rowsNeedExpand)
                    {
                        // Max keeps rows that already exist; in virtual mode setting RowCount only
                        // creates empty rows whose values come from CellValueNeeded.
                        dataGridView1.RowCount = Math.Max(dataGridView1.RowCount, desiredRowCount);
                    }

                    // 复制老数组到新数组以保留未变化的条目
                    prevGridValues = gridValues;

                    // 数组按 [物理行数, 列数] 存储，第一维保存总物理行数（每组2行）
                    var needPhysicalRows = Math.Max(desiredRowCount, gridValues != null ? gridValues.GetLength(0) : 0);
                    // Each dimension is the larger of the old array's size and the target, so the
                    // copy below never drops a stored cell.
                    var needCols = Math.Max(desiredColsPerGroup, gridValues != null ? gridValues.GetLength(1) : 0);

                    // New cells are null, which the free-cell checks treat as empty.
                    var newGrid = new string[needPhysicalRows, needCols];

                    if (prevGridValues != null)
                    {
                            // 复制全部旧数据
                            var prevRows = Math.Min(prevGridValues.GetLength(0), needPhysicalRows);
                            var prevCols = Math.Min(prevGridValues.GetLength(1), needCols);

                            for (int r = 0; r < prevRows; r++)
                            {
                                for (int c = 0; c < prevCols; c++)
                                {
                                    // Copies cell by cell into the same row and column, so every
                                    // meter's label and value stay where its stored position
                                    // points.
                                    newGrid[r, c] = prevGridValues[r, c];
                                }
                            }
                    }

                    // 更新 gridValues 指向新数组
                    gridValues = newGrid;

                    // 更新当前列数和组数（注意：currentGroups 代表组数，每组形成两行）
                    currentColsPerGroup = Math.Max(currentColsPerGroup, desiredColsPerGroup);
                    // Kept in step with the array, so the next tick only expands when more meters
                    // appear.
                    currentGroups = Math.Max(currentGroups, desiredGroups);

                        // 扩容后重建位置的空闲池（仅取偶数行作为起始坐标）
                        lock (meterPositionsLock)
                        {
                            // Rebuilt only after an expansion, from the empty label cells of the
                            // new array, scanned row by row from left to right; cells taken later
                            // are removed from the queue as they are handed out.
                            freePositions.Clear();
                            var rowCount = gridValues.GetLength(0);
                            var colCount = gridValues.GetLength(1);
                            for (int r = 0; r < rowCount; r += 2) // 仅扫描偶行
                            {
                                for (int c = 0; c < colCount; c++)
                                {
                                    // A label cell counts as free when it is null or empty; the
                                    // value cell below it is not checked.
                                    if (string.IsNullOrEmpty(gridValues[r, c]))
                                    {
                                        freePositions.Enqueue(new Point(r, c));
                                    }
                                }
                            }
                        }
                 }
                finally
                 {
                    // Passing false resumes without forcing an immediate layout; the changed cells
                    // are repainted further down.
                    dataGridView1.ResumeLayout(false);
                }
            }

            // Read after any expansion, so every bounds check below uses the current array.
            var gridRows = gridValues.GetLength(0); // 物理总行数
            var gridCols = gridValues.GetLength(1);

            // 增量刷新已渲染的单元格
            var changedCells = new List<Point>();

            foreach (var m in meters)
            {
                // 优先采用固定的坐标
                var key = string.Format("{0}_{1}", m.ID_Esp8266, m.Channel);
                // The true argument selects the grid's label format; the tree calls the same
                // method with false.
                var uname = Cinf.FormatUname(m.ID_Esp8266, m.Channel, true);
                var valText = Cinf.FormatDisplayValue(m.Pv, m.meterPD);

                // 分配起点坐标（每个仪表占同一列的上下两行：label 在上，value 在下）
                int r0 = -1, c0 = -1; // r0 是 label 行索引（应为偶数），c0 是列索引
                bool assigned = false;

                // 1) 如果已有记录，尝试复用（校验是否仍然有效）
                lock (meterPositionsLock)
                {
                    // A stored position is reused only while both its label row and the value row
                    // below it lie inside the array; otherwise it is dropped and the meter is
                    // placed again.
                    if (meterPositions.TryGetValue(key, out var pos))
                    {
                        if (pos.X >= 0 && pos.X + 1 < gridRows && pos.Y >= 0 && pos.Y < gridCols)
                        {
                            r0 = pos.X; c0 = pos.Y; assigned = true;
                        }
                        else
                        {
                            // 之前的位置已失效，移除以便重新分配
                            meterPositions.Remove(key);
                        }
                    }

                    // 先从 freePositions 池里取
                    if (!assigned)
                    {
                        while (freePositions.Count > 0)
                        {
                            var p = freePositions.Dequeue();
                            // A pooled cell is used only if it is still inside the array and its
                            // label cell is still empty; a cell that fails is dropped for good.
                            if (p.X >= 0 && p.X + 1 < gridRows && p.Y >= 0 && p.Y < gridCols && string.IsNullOrEmpty(gridValues[p.X, p.Y]))
                            {
                                r0 = p.X; c0 = p.Y; meterPositions[key] = new Point(r0, c0); assigned = true; break;
                            }
                            // 无效的坐标直接丢弃（不要回队列）
                        }
                    }
                }

                // 2) 否则扫描第一个空闲的（行优先），仅扫描偶数行并确保下一行可存放 value
                if (!assigned)
                {
                    bool foundFree = false;
                    // Scans label rows up to the current group count and columns up to the current
                    // column count, taking the first empty label cell it finds.
                    for (int rr = 0; rr < desiredGroups && !foundFree; rr++)
                    {
                        int r = rr * 2; // 偶数行 index
                        if (r + 1 >= gridRows)
                        {
                            // 如果剩余空间不足（下一行无法存储 value），终止
                            break;
                        }

                        for (int c = 0; c < desiredColsPerGroup; c++)
                        {
                            if (c >= gridCols) break;
                            if (string.IsNullOrEmpty(gridValues[r, c]))
                            {
                                // 原子性地声明这个位置为我们的固定位置
                                    lock (meterPositionsLock)
                                    {
                                        // Checks the cell again inside the lock, so a cell taken
                                        // between the first check and the lock is skipped.
                                        if (string.IsNullOrEmpty(gridValues[r, c]))
                                        {
                                            r0 = r; c0 = c; meterPositions[key] = new Point(r0, c0); foundFree = true; break;
                                        }
                                    }
                            }
                        }
                    }

                    if (!foundFree)
                    {
                        // 无空闲位置，降级到确定性位置（无法放置时写到最左上的安全位置）
                            lock (meterPositionsLock)
                            {
                                // With no free cell, the meter is pinned to the top-left pair, and
                                // its label and value overwrite whatever that pair holds.
                                r0 = 0; c0 = 0; meterPositions[key] = new Point(r0, c0);
                            }
                    }
                }

                // 计算 label/value 行（label 在上，value 在下）
                int labelRow = r0;
                int labelCol = c0;
                // The value always sits one row below its label, on an odd row that gets the value
                // style and the 65-pixel height.
                int valueRow = r0 + 1;

                // A cell is written and marked for repaint only when its text changed, so a meter
                // whose reading is unchanged causes no repaint.
                if (!string.Equals(gridValues[labelRow, labelCol], uname))
                {
                    gridValues[labelRow, labelCol] = uname;
                        changedCells.Add(new Point(labelRow, labelCol));
                }
                if (!string.Equals(gridValues[valueRow, labelCol], valText))
                {
                    gridValues[valueRow, labelCol] = valText;
                        changedCells.Add(new Point(valueRow, labelCol));
                }
            }

            // 刷新发生变化的单元格
            foreach (var cell in changedCells)
            {
                // Each changed cell is repainted on its own instead of the whole grid.
                try
                {
                    // InvalidateCell 的参数顺序为 (col, row)，此处 Point 的 X 为行、Y 为列
                    dataGridView1.InvalidateCell(cell.Y, cell.X);
                }
                catch
                {
                }
            }

            // 在更新表格后，按需更新 TreeView 中对应的仪表节点信息
            try
            {
                foreach (var m in meters)
                {
                    try
                    {
                        // The key built here matches the key format of the grid and of the tree's
                        // child nodes.
                        UpdateTreeNodeInTreeView($"{m.ID_Esp8266}_{m.Channel}", m);
                    }
                    catch { }
                }
            }
            catch { }

            // 刷新每个 ESP 的最后接收时间（基于本次处理的 keys）
            try
            {
                foreach (var m in meters)
                {
                    try
                    {
                        // Stamps every gateway processed in this tick at the time of drawing, as
                        // well as the stamp taken when its event arrived.
                        espLastSeen.AddOrUpdate(m.ID_Esp8266, DateTime.Now, (k, v) => DateTime.Now);
                    }
                    catch { }
                }
            }
            catch { }

            // 额外扫描所有已知 ESP：如果某个 ESP 长时间没有数据，也将其根节点标记为离线
            try
            {
                // The same offline check as on an idle tick, so gateways missing from this batch
                // are still judged against the timeout.
                var now = DateTime.Now;
                var candidateSet = new HashSet<int>(espLastSeen.Keys);
                if (server != null)
                {
                    try
                    {
                        var snapshotAll = server.GetAllMetersSnapshot();
                        foreach (var kv in snapshotAll)
                        {
                            try { candidateSet.Add(kv.Value.ID_Esp8266); } catch { }
                        }
                    }
                    catch { }
                }

                foreach (var espId in candidateSet)
                {
                    bool offline = false;
                    DateTime last;
                    if (!espLastSeen.TryGetValue(espId, out last)) offline = true;
                    else
                    {
                        var diff = now - last;
                        offline = diff.TotalMilliseconds > Cinf.readTimeOut;
                    }

                    try
                    {
                        UpdateRootOfflineStatus(espId, offline);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// 尝试通过反射启用受保护的 DoubleBuffered 属性，以减少重绘闪烁。
        /// </summary>
        private void TryEnableDoubleBuffer(Control c)
        {
            // A null control is left alone, and any reflection error is ignored.
            if (c == null) return;
            try
            {
                // DoubleBuffered is a protected instance property of Control, so it can only be
                // set from outside through reflection with NonPublic binding.
                var pi = typeof(Control).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (pi != null) pi.SetValue(c, true, null);
            }
            catch
            {
                // ignore if property not available
            }
        }

        /// <summary>
        /// CellValueNeeded 处理器：从二维数组中返回对应的单元格内容。
        /// 仅返回非空单元格；空单元格为避免重绘异常，返回空字符串。
        /// </summary>
        private void DataGridView1_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
        {
            // Every path sets a value, so an empty string is shown before the array exists,
            // outside its bounds, for null cells or on any error.
            try
            {
                if (gridValues == null)
                {
                    e.Value = string.Empty;
                    return;
                }

                // The grid may ask for rows or columns the array lacks, for example during an
                // expansion, and these show as blank.
                if (e.RowIndex < 0 || e.RowIndex >= gridValues.GetLength(0) || e.ColumnIndex < 0 || e.ColumnIndex >= gridValues.GetLength(1))
                {
                    e.Value = string.Empty;
                    return;
                }

                // 空单元格返回空字符串，避免虚拟模式下的某些绘制问题
                e.Value = gridValues[e.RowIndex, e.ColumnIndex] ?? string.Empty;
            }
            catch
            {
                e.Value = string.Empty;
            }
        }

        private void FShow_Grid_FormClosing(object sender, FormClosingEventArgs e)
        {
            // 取消订阅以避免泄漏
            if (server != null)
            {
                // Unsubscribing stops new updates; stopping the timer ends the ticks, but both
                // only happen when a server was given.
                try { server.MeterUpdated -= Server_MeterUpdated; uiTimer.Stop(); } catch { }
            }
        }

        /// <summary>
        /// 在后台线程安全地更新 TreeView 中指定仪表（key: "id_ch"）的节点文本。
        /// 会在 UI 线程执行实际的控件操作。
        /// </summary>
        private void UpdateTreeNodeInTreeView(string key, Tcp_meter meter)
        {
            // Finds the tree by its control name, searching child controls too; with no tree or no
            // meter nothing happens.
            var tree = this.Controls.Find("treeView1", true).FirstOrDefault() as TreeView;
            if (tree == null) return;
            if (meter == null) return;

            // When called off the UI thread it posts itself to the UI thread and returns at once.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => UpdateTreeNodeInTreeView(key, meter)));
                return;
            }

            // 构建根节点和子节点文本，和 RefreshTreeView 中的格式一致
            var espKey = meter.ID_Esp8266.ToString();
            var ipInfo = string.IsNullOrEmpty(meter.client_IP) ? string.Empty : $" ({meter.client_IP})";
            var espText = $"M{meter.ID_Esp8266:X8}{ipInfo}";
            var text = $"{Cinf.FormatUname(meter.ID_Esp8266, meter.Channel, false)} PV:{Cinf.FormatDisplayValue(meter.Pv, meter.meterPD)} ";
            var cached = tree as CachedTreeView;
            if (cached != null)
            {
                // 在缓存视图中批量创建/更新并保证根节点展开
                cached.BeginBatch();
                try
                {
                    // The cached tree creates the root and child only when missing, otherwise
                    // updating them, and expands the root, all in one batch.
                    var root = cached.GetOrCreateRoot(espKey, espText);
                    if (root != null)
                    {
                        cached.GetOrCreateChild(root, key, text);
                        cached.EnsureExpanded(root);
                    }
                }
                finally
                {
                    cached.EndBatch();
                }
            }
            else
            {
                TreeNode espNode = null;
                // The plain tree finds nodes by comparing each Tag as text with the key, so the
                // integer tags set by RefreshTreeView also match.
                foreach (TreeNode n in tree.Nodes) if (n.Tag != null && n.Tag.ToString() == espKey) { espNode = n; break; }
                if (espNode == null)
                {
                    espNode = new TreeNode(espText) { Tag = espKey };
                    tree.Nodes.Add(espNode);
                }

                TreeNode child = null;
                foreach (TreeNode n in espNode.Nodes) if (n.Tag != null && n.Tag.ToString() == key) { child = n; break; }

                if (child == null)
                {
                    child = new TreeNode(text) { Tag = key };
                    espNode.Nodes.Add(child);
                }
                else
                {
                    // An existing child keeps its place and only gets new text.
                    child.Text = text;
                }

                // 确保根节点文本也被刷新（以防 IP 信息在后续才写入）
                try { espNode.Text = espText; } catch { }

                // Expands the root so newly added meters are visible at once.
                espNode.Expand();
            }
        }

        /// <summary>
        /// 更新树中指定 ESP 根节点的在线/离线显示（颜色与文本注记）。
        /// 会在 UI 线程上执行实际的控件操作。
        /// </summary>
        private void UpdateRootOfflineStatus(int espId, bool offline)
        {
            // Called for every known gateway on every tick, so it must stay cheap when nothing
            // changed.
            var tree = this.Controls.Find("treeView1", true).FirstOrDefault() as TreeView;
            if (tree == null) return;

            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => UpdateRootOfflineStatus(espId, offline)));
                return;
            }

            var cached = tree as CachedTreeView;
            var espKey = espId.ToString();

            // 使用当前快照取最新 IP（若可用）
            var ipInfo = string.Empty;
            try
            {
                // The IP comes from the first meter of this gateway in the snapshot that has one;
                // with none, the text has no brackets.
                var snapshotAll = server != null ? server.GetAllMetersSnapshot() : null;
                if (snapshotAll != null)
                {
                    var any = snapshotAll.Select(k => k.Value).FirstOrDefault(v => v != null && v.ID_Esp8266 == espId && !string.IsNullOrEmpty(v.client_IP));
                    if (any != null && !string.IsNullOrEmpty(any.client_IP)) ipInfo = $" ({any.client_IP})";
                }
            }
            catch { }

            var baseText = $"M{espId:X8}{ipInfo}";

            if (cached != null)
            {
                // 使用缓存视图直接更新根节点文本与颜色
                var color = offline ? Color.Red : SystemColors.WindowText;
                // The cached tree updates the text and color itself; when this returns false the
                // plain node search below runs instead.
                if (cached.UpdateRootText(espKey, offline ? baseText + " (离线)" : baseText, color)) return;
            }

            foreach (TreeNode espNode in tree.Nodes)
            {
                if (espNode.Tag != null && espNode.Tag.ToString() == espKey)
                {
                    // The offline note is added to the text, so it stays readable even if setting
                    // the color fails.
                    espNode.Text = offline ? baseText + " (离线)" : baseText;
                    try { espNode.ForeColor = offline ? Color.Red : SystemColors.WindowText; } catch { }
                    break;
                }
            }
        }

        /// <summary>
        /// 完整刷新 TreeView：以当前 server 的所有仪表为基础重新构建条目。
        /// 在后台线程触发时会调度到 UI 线程执行。
        /// </summary>
        private void RefreshTreeView()
        {
            // Builds nodes from the server snapshot; does nothing without a tree or a server.
            var tree = this.Controls.Find("treeView1", true).FirstOrDefault() as TreeView;
            if (tree == null || server == null) return;

            // 预取当前数据快照
            var snapshot = server.GetAllMetersSnapshot();

            // 在 UI 线程中进行差异化更新，避免清空导致的闪烁
            if (this.InvokeRequired)
            {
                // When posted to the UI thread, the new call takes its own snapshot, so the one
                // taken above is discarded.
                this.BeginInvoke(new Action(() => RefreshTreeView()));
                return;
            }

            var cached = tree as CachedTreeView;
            if (cached != null)
            {
                cached.BeginBatch();
                try
                {
                    var rootKeys = new HashSet<string>();
                    // One root per gateway in ascending id order, with its meters sorted by
                    // channel below it.
                    var groups = snapshot.GroupBy(kv => kv.Value.ID_Esp8266).OrderBy(g => g.Key);

                    foreach (var g in groups)
                    {
                        var espKey = g.Key.ToString();
                        rootKeys.Add(espKey);
                        var ipInfo = string.Empty;
                        try
                        {
                            // The root shows the first IP found among the gateway's meters.
                            var any = g.Select(k => k.Value).FirstOrDefault(v => v != null && !string.IsNullOrEmpty(v.client_IP));
                            if (any != null && !string.IsNullOrEmpty(any.client_IP)) ipInfo = $" ({any.client_IP})";
                        }
                        catch { }
                        var espText = $"M{g.Key:X8}{ipInfo}";

                        var espNode = cached.GetOrCreateRoot(espKey, espText);
                        var childKeys = new HashSet<string>();

                        foreach (var kv in g.OrderBy(k => k.Value.Channel))
                        {
                            var meter = kv.Value;
                            var key = kv.Key;
                            childKeys.Add(key);
                            var text = $"{Cinf.FormatUname(meter.ID_Esp8266, meter.Channel, false)} PV:{Cinf.FormatDisplayValue(meter.Pv, meter.meterPD)} ";

                            if (espNode != null)
                            {
                                // The snapshot key is used as the child key, the same key
                                // UpdateTreeNodeInTreeView looks up.
                                cached.GetOrCreateChild(espNode, key, text);
                            }
                        }

                        // 移除多余的子节点
                        cached.RemoveMissingChildren(espKey, childKeys);
                    }

                    // 移除多余的根节点
                    cached.RemoveMissingRoots(rootKeys);
                }
                finally
                {
                    cached.EndBatch();
                }
            }
            else
            {
                // 回退：使用普通 TreeView 的 BeginUpdate/EndUpdate
                tree.BeginUpdate();
                try
                {
                    // Without the cached tree, all nodes are cleared and rebuilt, with BeginUpdate
                    // keeping the redraw to one.
                    tree.Nodes.Clear();
                    var groups = snapshot.GroupBy(kv => kv.Value.ID_Esp8266).OrderBy(g => g.Key);

                    foreach (var g in groups)
                    {
                        var ipInfo = string.Empty;
                        try
                        {
                            var any = g.Select(k => k.Value).FirstOrDefault(v => v != null && !string.IsNullOrEmpty(v.client_IP));
                            if (any != null && !string.IsNullOrEmpty(any.client_IP)) ipInfo = $" ({any.client_IP})";
                        }
                        catch { }
                        // Here the root tag is the integer id, not a string; lookups elsewhere
                        // compare Tag.ToString(), which gives the same decimal text.
                        var espNode = new TreeNode($"M{g.Key:X8}{ipInfo}") { Tag = g.Key };
                        foreach (var kv in g.OrderBy(k => k.Value.Channel))
                        {
                            var meter = kv.Value;
                            var text = $"{Cinf.FormatUname(meter.ID_Esp8266, meter.Channel, false)} PV:{Cinf.FormatDisplayValue(meter.Pv, meter.meterPD)} ";
                            var node = new TreeNode(text) { Tag = kv.Key };
                            espNode.Nodes.Add(node);
                        }
                        tree.Nodes.Add(espNode);
                    }
                }
                finally
                {
                    try { tree.EndUpdate(); } catch { }
                }
            }
        }
    }
}
