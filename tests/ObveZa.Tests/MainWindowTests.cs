/*
 * End-to-end tests of the main window: each test starts FMain on a free port, connects simulated
 * modules that answer its requests, then reads the form's private state by reflection and waits
 * for it with TestUtil.Pump. FourChannel and TwoLoop build reply functions for two module types.
 * Both read the shared pv field on every request, so changing pv moves the live value of both
 * modules. The parameter block comes from regs. The tests cover tile creation and live updates,
 * the log written on close, the parameter editor's read, clamp and write path, and the grid view
 * with its offline marking.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ObveZa.app;
using Xunit;

namespace ObveZa.Tests
{
    public class MainWindowTests : IDisposable
    {
        readonly FMain form;
        readonly List<FakeModule> modules = new List<FakeModule>();
        /// <summary>
        /// Live dictionary from the form, keyed by the module id in decimal plus "_" and the
        /// zero-based channel: 0x0A000001 channel 0 is "167772161_0".
        /// </summary>
        readonly Dictionary<string, MeterControl> tiles;
        // 模块寄存器：设定值 100.0、偏差报警 5.0、比例带 10.0、积分时间 120
        readonly short[] regs = { 1000, 50, 0, 0, 100, 120 };
        /// <summary>
        /// Raw channel-0 value sent by both fake module types; at one decimal 1234 shows as "123.4"
        /// and -55 as "-5.5".
        /// </summary>
        int pv = 1234;

        public MainWindowTests()
        {
            TestUtil.Init();
            // Connect dials Cinf.ServerPort, so the port and polling interval are set before the
            // form is created and shown.
            Cinf.ServerPort = TestUtil.FreePort();
            Cinf.Interval = 100;
            form = new FMain();
            form.Show();
            tiles = TestUtil.Field<Dictionary<string, MeterControl>>(form, "tiles");
        }

        public void Dispose()
        {
            // ClosingTheWindowFlushesTheLog closes the form itself, so Close is skipped when it is
            // already disposed.
            if (!form.IsDisposed) form.Close();
            modules.ForEach(m => m.Dispose());
        }

        // 类型 1（四路巡检仪，传输类型 2）：每通道 pv、状态
        FakeModule FourChannel(int id)
        {
            // Bytes after the pv pair are three per remaining channel: 0,100 then 0,200 then 0,250
            // become "10.0", "20.0" and "25.0" at one decimal.
            return Connect(id, req => TestUtil.ReadReply(id, 0, 1, (byte)(pv >> 8), (byte)pv, 0x11, 0, 100, 0x01, 0, 200, 0x01, 0, 250, 0x21));
        }

        // 类型 3（两路温控仪，传输类型 4）：每通道 pv、输出、状态、报警；参数块；写回显
        FakeModule TwoLoop(int id)
        {
            return Connect(id, req =>
            {
                // A write request (function 0x06) is answered by echoing its 8 bytes plus 4 bytes
                // that WithId fills with the module id.
                if (req[1] == 0x06) return TestUtil.WithId(req.Concat(new byte[4]).ToArray(), id);
                // Each register is sent high byte first, so 1000 becomes 0x03,0xE8.
                if (req[3] == 0xFD) return TestUtil.ReadReply(id, new byte[] { 0, 3 }.Concat(regs.SelectMany(r => new[] { (byte)(r >> 8), (byte)r })).ToArray());
                // Channel 1 sends 0x03E8 = 1000, shown as "100.0"; only channel 0 follows pv.
                return TestUtil.ReadReply(id, 0, 3, (byte)(pv >> 8), (byte)pv, 40, 0x01, 0x01, 0x03, 0xE8, 60, 0x01, 0x00);
            });
        }

        FakeModule Connect(int id, Func<byte[], byte[]> respond)
        {
            var module = new FakeModule(Cinf.ServerPort, respond);
            modules.Add(module);
            return module;
        }

        [Fact]
        public void TilesFollowTheModules()
        {
            FourChannel(0x0A000001);
            TwoLoop(0x0B000002);
            // Six tiles means four from the four-channel module and two from the two-loop module.
            Assert.True(TestUtil.Pump(() => tiles.Count == 6));

            Assert.Equal(4, tiles.Values.OfType<MeterControl2>().Count());
            Assert.Equal(2, tiles.Values.OfType<MeterControl4>().Count());
            var tile = tiles["167772161_0"];
            Assert.Equal("123.4", TestUtil.Text(tile, "tx_pv"));
            // The display name is the id as 8 hex digits plus the channel counted from 1.
            Assert.Equal("0A000001_1", TestUtil.Text(tile, "text_meterName"));
            Assert.Equal("四路温度巡检仪", TestUtil.Text(tile, "Label_mtype"));
            Assert.Equal("25.0", TestUtil.Text(tiles["167772161_3"], "tx_pv"));
            Assert.Equal("100.0", TestUtil.Text(tiles["184549378_1"], "tx_pv"));

            pv = -55;
            // Changing pv affects the next reply of every fake module, so both modules' channel 0
            // must follow.
            Assert.True(TestUtil.Pump(() => TestUtil.Text(tile, "tx_pv") == "-5.5"));
            Assert.Equal("-5.5", TestUtil.Text(tiles["184549378_0"], "tx_pv"));
        }

        [Fact]
        public void ClosingTheWindowFlushesTheLog()
        {
            int id = 0x0C000003;
            // The module's database file is deleted first so the log holds only rows written in
            // this run.
            System.IO.File.Delete("data/" + id + ".db");
            FourChannel(id);
            Assert.True(TestUtil.Pump(() => tiles.Count == 4));

            form.Close();
            var now = DateTime.Now;
            // The query covers one minute either side of now for this module id.
            var log = Cslite.Get_dataLog(new string[16], now.AddMinutes(1), now.AddMinutes(-1), -1, id.ToString());
            // Four rows, one per channel of the four-channel module, saved by closing the form.
            Assert.Equal(4, log.Count);
            Assert.Contains(log, r => r.Chid == 0 && r.Pvvalue == "123.4");
        }

        [Fact]
        public void ParameterEditorReadsAndWritesTheModule()
        {
            var module = TwoLoop(0x0D000004);
            Assert.True(TestUtil.Pump(() => tiles.Count == 2));
            // Clicking the tile's button3 hosts the parameter editor inside the main form.
            TestUtil.Field<Button>(tiles["218103812_0"], "button3").PerformClick();

            var editor = TestUtil.Field<Form>(form, "hostedForm") as FBDTable;
            Assert.NotNull(editor);
            var panel = TestUtil.Field<Panel>(editor, "parameter_Panel");
            // Each parameter text box carries its Meter_Parameter in Tag; Single throws if a
            // caption is missing or repeated.
            Func<string, TextBox> box = caption => panel.Controls.OfType<TextBox>().Single(t => ((Meter_Parameter)t.Tag).param_Caption == caption);
            // The register values come from regs at one decimal, so 1000 becomes "100.0"; integral
            // time is shown without a decimal.
            Assert.True(TestUtil.Pump(() => box("设定值").Text == "100.0"));
            Assert.Equal("5.0", box("偏差报警").Text);
            Assert.Equal("10.0", box("比例带").Text);
            Assert.Equal("120", box("积分时间").Text);

            // 超过上限 400.0 的值被限制，写给模块；修改成功的提示框由测试关闭
            var closer = new Timer { Interval = 50 };
            closer.Tick += (s, e) =>
            {
                // This is a WinForms timer, so it ticks on the UI thread inside the modal box's
                // message loop; setting DialogResult closes the box, and the Leave call can
                // return.
                foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) f.DialogResult = DialogResult.OK;
            };
            closer.Start();
            box("设定值").Text = "999";
            TestUtil.Call(editor, "ParameterTextBox_Leave", box("设定值"), EventArgs.Empty);
            closer.Stop();
            Assert.Equal("400.0", box("设定值").Text);
            var write = module.Next(r => r[1] == 0x06);
            // The clamped 400.0 goes out at one decimal as 4000 = 0x0FA0, written to register 0.
            Assert.Equal(new byte[] { 0x01, 0x06, 0x00, 0x00, 0x0F, 0xA0 }, write.Take(6));

            box("积分时间").Text = "1-2";
            TestUtil.Call(editor, "ParameterTextBox_Leave", box("积分时间"), EventArgs.Empty);
            // Text that does not parse is rejected and the box goes back to the module's value.
            Assert.Equal("120", box("积分时间").Text);

            // 模块不应答参数读取：选择另一通道后树先禁用，超过离线超时后恢复
            Cinf.readTimeOut = 1500;
            var answer = module.Respond;
            // Returning null makes FakeModule send nothing, so parameter reads go unanswered while
            // live polling continues.
            module.Respond = req => req[3] == 0xFD ? null : answer(req);
            var tree = TestUtil.Field<TreeView>(editor, "treeView1");
            tree.SelectedNode = tree.Nodes[0].Nodes[1];
            Assert.False(tree.Enabled);
            // Pump waits up to 5000 ms, longer than the 1500 ms readTimeOut, so the tree must be
            // enabled again in that time.
            Assert.True(TestUtil.Pump(() => tree.Enabled));

            // 没有服务器时也能打开
            new FBDTable(0, 3, 0, 1, null).Dispose();
        }

        [Fact]
        public void GridShowsMetersAndMarksSilentModuleOffline()
        {
            Cinf.readTimeOut = 1500;
            var module = FourChannel(0x0E000005);
            Assert.True(TestUtil.Pump(() => tiles.Count == 4));
            TestUtil.Field<Button>(form, "button_grid").PerformClick();
            var grid = TestUtil.Field<Form>(form, "hostedForm") as FShow_Grid;
            Assert.NotNull(grid);

            Func<string[,]> cells = () => TestUtil.Field<string[,]>(grid, "gridValues");
            // Row 0 of gridValues holds meter names and row 1 their values, one column per meter.
            Assert.True(TestUtil.Pump(() => cells() != null && cells()[1, 3] != null));
            Assert.Equal(new[] { "0E000005_1", "0E000005_2", "0E000005_3", "0E000005_4" }, Enumerable.Range(0, 4).Select(c => cells()[0, c]));
            Assert.Equal(new[] { "123.4", "10.0", "20.0", "25.0" }, Enumerable.Range(0, 4).Select(c => cells()[1, c]));
            var tree = TestUtil.Field<TreeView>(grid, "treeView1");
            Assert.StartsWith("M0E000005", tree.Nodes[0].Text);
            Assert.Equal("CH1 PV:123.4 ", tree.Nodes[0].Nodes[0].Text);
            Assert.DoesNotContain("离线", tree.Nodes[0].Text);

            module.Dispose();
            // The module disconnects, so the node must gain the offline mark; the longer 8000 ms
            // wait allows for the 1500 ms timeout and polling.
            Assert.True(TestUtil.Pump(() => tree.Nodes[0].Text.Contains("(离线)"), 8000));
            Assert.Equal(Color.Red, tree.Nodes[0].ForeColor);

            // 之后上线的模块占新的格子，不覆盖已有的仪表
            TwoLoop(0x0F000006);
            Assert.True(TestUtil.Pump(() => cells().Cast<string>().Contains("0F000006_2")));
            Assert.Contains("0F000006_1", cells().Cast<string>());
            // The first module's four columns are unchanged after the new module is added.
            Assert.Equal(new[] { "0E000005_1", "0E000005_2", "0E000005_3", "0E000005_4" }, Enumerable.Range(0, 4).Select(c => cells()[0, c]));

            // 回到仪表显示时关闭表格窗体
            TestUtil.Field<Button>(form, "button_meter").PerformClick();
            // Returning to the meter view must dispose the hosted grid form, not just hide it.
            Assert.True(grid.IsDisposed);
        }
    }
}
