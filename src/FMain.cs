/*
 * Runs the monitoring window. On load it builds a CTcpServer from Cinf settings, subscribes to
 * MeterUpdated, and starts listening, polling and logging; if construction throws, it shows the
 * error and closes the window. Each update is posted to the UI thread and handled by ShowMeter,
 * which creates a tile the first time a key is seen and then feeds that tile the reading. The
 * content panel shows one page at a time: the tile flow panel, a grid form, or a parameter form
 * opened from a tile's Selected event. ShowPage closes the previous hosted form before it shows
 * the next page.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ObveZa.app;

namespace ObveZa
{
    /// <summary>
    /// 主窗口：启动 TCP 服务器，内容区每次显示一页（仪表磁贴、表格显示或参数修改）
    /// </summary>
    public partial class FMain : Form
    {
        /// <summary>
        /// Stays null when the constructor in FMain_Load throws; FMain_FormClosing checks for null
        /// to skip all cleanup in that case.
        /// </summary>
        private CTcpServer server;
        // 每个仪表通道一个磁贴，key 为“模块号_通道”
        private readonly Dictionary<string, MeterControl> tiles = new Dictionary<string, MeterControl>();
        // 当前嵌入内容区的窗体（FShow_Grid 或 FBDTable）
        private Form hostedForm;

        public FMain()
        {
            InitializeComponent();
        }

        private void FMain_Load(object sender, EventArgs e)
        {
            try
            {
                server = new CTcpServer(Cinf.ServerIP, Cinf.ServerPort, Cinf.Interval);
            }
            catch (Exception ex)
            {
                CMessageBox.ShowMsg(ex.Message, MessageBoxIcon.Error);
                // Close still raises FormClosing, and there the null server makes the handler
                // return at once.
                Close();
                return;
            }
            // The handler is attached before listening, polling and logging start.
            server.MeterUpdated += Server_MeterUpdated;
            server.multListener();
            server.StartTimer();
            server.StartLogging();
        }

        private void Server_MeterUpdated(object sender, MeterUpdatedEventArgs e)
        {
            // BeginInvoke posts ShowMeter to the UI thread, which owns the tiles dictionary and
            // flowPanel. BeginInvoke throws when the window handle does not exist or has been
            // destroyed, for example while closing; that exception is swallowed so the raising
            // side goes on.
            try { BeginInvoke((Action)(() => ShowMeter(e))); } catch { }
        }

        private void ShowMeter(MeterUpdatedEventArgs e)
        {
            MeterControl tile;
            // Tiles are created on the first update for a key and are never removed, so a channel
            // that stops reporting keeps its last tile.
            if (!tiles.TryGetValue(e.Key, out tile))
            {
                Tcp_meter m = e.NewMeter;
                // The meter's type must be present in LmeterType. Its transfer kind chooses the
                // tile class, and any kind other than 3, 4 or 6 falls back to MeterControl2.
                Meter_type type = server.LmeterType.Find(r => r.M_id == m.ID_Meter);
                switch (type.M_txkind)
                {
                    case 3: tile = new MeterControl3(m.ID_Esp8266, m.Channel, type.M_id, type.M_metertype); break;
                    case 4: tile = new MeterControl4(m.ID_Esp8266, m.Channel, type.M_id, type.M_metertype); break;
                    case 6: tile = new MeterControl6(m.ID_Esp8266, m.Channel, type.M_id, type.M_metertype); break;
                    default: tile = new MeterControl2(m.ID_Esp8266, m.Channel, type.M_id, type.M_metertype); break;
                }
                // Only tiles that implement IAlarmLabelConsumer get the off and on alarm images,
                // which are fetched from ImageCache by key with the resource as the factory.
                var consumer = tile as IAlarmLabelConsumer;
                if (consumer != null)
                {
                    consumer.SetAlarmIcons(ImageCache.Get("alm_off", () => Properties.Resources.alm_off),
                        ImageCache.Get("alm_on", () => Properties.Resources.alm_on));
                }
                tile.Selected += Tile_Selected;
                tiles.Add(e.Key, tile);
                flowPanel.Controls.Add(tile);
            }
            // Runs for both new and existing tiles, so a newly created tile already shows the
            // reading that created it.
            tile.UpdateData(e.NewMeter);
        }

        private void Tile_Selected(int espId, int channel, int meterId, int dot, int value)
        {
            // FBDTable takes the meter type id before the channel, which is the reverse of the
            // order in the Selected event.
            ShowPage(new FBDTable(espId, meterId, channel, dot, server));
        }

        private void button_meter_Click(object sender, EventArgs e)
        {
            ShowPage(null);
        }

        private void button_grid_Click(object sender, EventArgs e)
        {
            ShowPage(new FShow_Grid(server));
        }

        /// <summary>
        /// 关闭当前嵌入的窗体，显示新窗体；form 为 null 时显示仪表磁贴
        /// </summary>
        private void ShowPage(Form form)
        {
            // The previous page is closed before the panel is cleared, so at most one hosted form
            // is open at a time.
            if (hostedForm != null)
            {
                hostedForm.Close();
                hostedForm = null;
            }
            // Clear also removes flowPanel, but it does not dispose it; the same instance, with
            // all its tiles, is added back when form is null.
            panelContent.Controls.Clear();
            if (form == null)
            {
                panelContent.Controls.Add(flowPanel);
                return;
            }
            hostedForm = form;
            // A form must stop being top-level before it can be added as a child control;
            // Controls.Add rejects a top-level form.
            form.TopLevel = false;
            form.Dock = DockStyle.Fill;
            panelContent.Controls.Add(form);
            form.Show();
        }

        private void FMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (server == null) return;
            // The hosted page is closed before the server is disposed.
            if (hostedForm != null) hostedForm.Close();
            server.Dispose();
        }
    }
}
