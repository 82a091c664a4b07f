/*
 * Defines the base for channel tiles, the interface for tiles that take alarm images, and an
 * owner-drawn output bar. Tiles receive readings through UpdateData and report a click through
 * Selected, which FMain uses to open the parameter page for that channel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObveZa.app
{
    /// <summary>
    /// 仪表通道磁贴的基类（MeterControl2/3/4/6）
    /// </summary>
    public abstract class MeterControl : UserControl
    {
        public int EspId { get; set; }
        public int Channel { get; set; }
        public int MeterID { get; set; }

        // 名称框未编辑/编辑时的背景色
        protected Color _nameNormalBack = Color.FromArgb(227, 227, 227);
        protected Color _nameFocusBack = Color.FromArgb(255, 255, 225);

        /// <summary>
        /// 点击“设定参数”：模块号、通道、仪表类型号、小数位数、附加值
        /// </summary>
        public event Action<int, int, int, int, int> Selected;

        public abstract void UpdateData(Tcp_meter meter);

        protected void OnSelected(int espId, int channel, int meterId, int dot, int value)
        {
            // Nothing happens when no handler is attached.
            Selected?.Invoke(espId, channel, meterId, dot, value);
        }
    }

    /// <summary>
    /// 接收报警灯图片的磁贴
    /// </summary>
    public interface IAlarmLabelConsumer
    {
        void SetAlarmIcons(Image offImage, Image onImage);
    }

    /// <summary>
    /// 轻量进度条：按 Value（0-100，仪表输出%）画出一条横条，自动填满父容器
    /// </summary>
    public class LightweightProgress : Control
    {
        private int _value;

        public LightweightProgress()
        {
            // Double-buffered user painting with redraw on resize keeps the bar from flickering as
            // values and size change.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            Dock = DockStyle.Fill;
        }

        public int Value
        {
            get { return _value; }
            set
            {
                // An unchanged value skips Invalidate, so repeated identical readings cause no
                // repaint.
                if (_value == value) return;
                _value = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Clamping applies only to drawing, and Value keeps the raw number. For example, Value
            // 150 draws a full bar labelled "OUT 100%", while 37 on a 200-pixel-wide bar fills 74
            // pixels.
            int percent = Math.Max(0, Math.Min(100, _value));
            var rect = ClientRectangle;
            e.Graphics.FillRectangle(Brushes.Gainsboro, rect);
            e.Graphics.FillRectangle(Brushes.SeaGreen, 0, 0, rect.Width * percent / 100, rect.Height);
            TextRenderer.DrawText(e.Graphics, string.Format("OUT {0}%", percent), Font, rect, Color.Black);
        }
    }
}
