/*
 * Shows one meter channel as a WinForms control: its process value, four alarm indicators, an
 * output bar, an editable name and a type label. The constructor ties the control to a device id
 * and channel and takes the name from the shared list in Cinf.Lmeteruname. UpdateData is the entry
 * point for live readings and may be called from any thread. Alarm icons appear only after
 * SetAlarmIcons has supplied both images. Leaving the name box saves a changed name.
 */
using ObveZa.app;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace ObveZa
{
    public class MeterControl4 : MeterControl, IAlarmLabelConsumer
    {
        private Image _almOffImage;
        private Image _almOnImage;
        #region 定义
        /// <summary>
        /// 小数点位数
        /// </summary>
        public int _dot { get; set; }
        public string _uName { get; set; }
        LightweightProgress meterOut;
        private IContainer components;
        private Panel panel1;
        private Label alm2;
        private Label tx_pv;
        private Label label4;
        private Label alm1;
        private Button button3;
        private Label alm3;
        private Label alm4;
        private Label Label_mtype;
        private TextBox text_meterName;
        #endregion

        public MeterControl4(int espid, int chid, int meterID, string meterType)
        {
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);//双缓冲
            this.UpdateStyles();
            InitializeComponent();
            // The output bar is created here rather than in InitializeComponent, so it must follow
            // that call; panel1 is still null before it.
            this.meterOut = new LightweightProgress();
            this.panel1.Controls.Add(this.meterOut);
            this.EspId = espid;
            this.Channel = chid;
            this.MeterID = meterID;
            var uName = Cinf.Lmeteruname.FirstOrDefault(r => r.Chid == chid && r.Espid == espid);
            // With no stored name, a default is built from the device id in eight hex digits and
            // the channel counted from one. For example, espid 255 and chid 0 give "000000FF_1".
            this._uName = uName != null ? uName.Uname : string.Format("{0:X8}_{1}", espid, chid + 1);
            text_meterName.Text = _uName;
            text_meterName.BackColor = _nameNormalBack; //名称恢复未编辑时的背景色
            this.Label_mtype.Text = meterType;
        }
        public void SetAlarmIcons(Image offImage, Image onImage)
        {
            // A null argument keeps the image already stored. All four indicators are reset to
            // "off" only once both images are known.
            _almOffImage = offImage ?? _almOffImage;
            _almOnImage = onImage ?? _almOnImage;
            if (_almOffImage != null && _almOnImage != null)
            {
                alm1.Image = _almOffImage;
                alm2.Image = _almOffImage;
                alm3.Image = _almOffImage;
                alm4.Image = _almOffImage;
            }
        }
        public override void UpdateData(Tcp_meter meter)
        {
            if (meter == null)
                return;
            // BeginInvoke queues the same call on the UI thread and returns at once, so readings
            // arriving from other threads are applied asynchronously.
            if (this.InvokeRequired)
            {
                this.BeginInvoke((Action)(() =>
                {
                    this.UpdateData(meter);
                }));

                return;
            }
            // The decimal-place count from the latest reading is cached so the settings button can
            // pass it to OnSelected.
            if (_dot != meter.meterPD)
                _dot = meter.meterPD;
            string pvText = Cinf.FormatDisplayValue(meter.Pv, meter.meterPD);
            if (tx_pv.Text != pvText)
                tx_pv.Text = pvText;
            // Alarm bits 0 to 3 drive ALM1 to ALM4. For example, alm = 0x05 lights ALM1 and ALM3.
            bool a1 = (meter.alm & 0x01) == 0x01;
            bool a2 = (meter.alm & 0x02) == 0x02;
            bool a3 = (meter.alm & 0x04) == 0x04;
            bool a4 = (meter.alm & 0x08) == 0x08;
            alm1.Image = a1 ? this._almOnImage : this._almOffImage;
            alm2.Image = a2 ? this._almOnImage : this._almOffImage;
            alm3.Image = a3 ? this._almOnImage : this._almOffImage;
            alm4.Image = a4 ? this._almOnImage : this._almOffImage;
            meterOut.Value = meter.mout;


        }
        /// <summary>
        /// 当文本框名称不相同时
        /// 重命名名称文本框
        /// </summary>
        private void text_meterName_Leave(object sender, EventArgs e)
        {
            text_meterName.BackColor = _nameNormalBack; //名称恢复未编辑时的背景色
            // A blank or whitespace-only name is not saved, and _uName keeps its old value.
            if (this.text_meterName.Text.Trim() == string.Empty)
                return;

            if (_uName != text_meterName.Text.Trim())
            {
                // The new name is saved through Cslite. It is also mirrored into Cinf.Lmeteruname,
                // so controls created later for the same device and channel show it.
                Cslite.EditMeterName(EspId, Channel, text_meterName.Text.Trim());
                _uName = text_meterName.Text.Trim();

                if (Cinf.Lmeteruname.Find(r => r.Chid == Channel && r.Espid == EspId) == null)
                    Cinf.Lmeteruname.Add(new MeterUname(_uName, EspId, Channel));
                else
                    Cinf.Lmeteruname.Find(r => r.Chid == Channel && r.Espid == EspId).Uname = _uName;
            }

        }
        /// <summary>
        /// 点击名称文本框时，设置高亮色
        /// </summary>
        private void text_meterName_Enter(object sender, EventArgs e)
        {
            text_meterName.BackColor = _nameFocusBack;
        }

        private void button3_Click(object sender, EventArgs e)
        {
            //编辑数据
            OnSelected(this.EspId, this.Channel, this.MeterID, this._dot, 0);
        }
        #region Dispose
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) { components.Dispose(); }
            base.Dispose(disposing);
        }
        #endregion

        #region InitializeComponent
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.alm2 = new System.Windows.Forms.Label();
            this.tx_pv = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.alm1 = new System.Windows.Forms.Label();
            this.button3 = new System.Windows.Forms.Button();
            this.alm3 = new System.Windows.Forms.Label();
            this.alm4 = new System.Windows.Forms.Label();
            this.Label_mtype = new System.Windows.Forms.Label();
            this.text_meterName = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Location = new System.Drawing.Point(9, 151);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(366, 38);
            this.panel1.TabIndex = 23;
            // 
            // alm2
            // 
            this.alm2.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alm2.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.alm2.Location = new System.Drawing.Point(289, 82);
            this.alm2.Name = "alm2";
            this.alm2.Size = new System.Drawing.Size(79, 25);
            this.alm2.TabIndex = 22;
            this.alm2.Text = "ALM2";
            this.alm2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // tx_pv
            // 
            this.tx_pv.BackColor = System.Drawing.Color.FromArgb(230, 246, 248);
            this.tx_pv.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tx_pv.Font = new System.Drawing.Font("Arial", 30F);
            this.tx_pv.Location = new System.Drawing.Point(14, 78);
            this.tx_pv.Name = "tx_pv";
            this.tx_pv.Size = new System.Drawing.Size(173, 70);
            this.tx_pv.TabIndex = 20;
            this.tx_pv.Text = "999.9";
            this.tx_pv.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label4
            // 
            this.label4.Font = new System.Drawing.Font("Arial", 12F);
            this.label4.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.label4.Location = new System.Drawing.Point(14, 53);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(67, 25);
            this.label4.TabIndex = 18;
            this.label4.Text = "PV";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // alm1
            // 
            this.alm1.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alm1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.alm1.Location = new System.Drawing.Point(195, 82);
            this.alm1.Name = "alm1";
            this.alm1.Size = new System.Drawing.Size(79, 25);
            this.alm1.TabIndex = 16;
            this.alm1.Text = "ALM1";
            this.alm1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // button3
            // 
            this.button3.BackColor = System.Drawing.Color.FromArgb(0, 174, 219);
            this.button3.FlatAppearance.BorderSize = 0;
            this.button3.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold);
            this.button3.ForeColor = System.Drawing.Color.White;
            this.button3.Location = new System.Drawing.Point(134, 195);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(100, 39);
            this.button3.TabIndex = 12;
            this.button3.Text = "设定参数";
            this.button3.UseVisualStyleBackColor = false;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // alm3
            // 
            this.alm3.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alm3.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.alm3.Location = new System.Drawing.Point(195, 120);
            this.alm3.Name = "alm3";
            this.alm3.Size = new System.Drawing.Size(79, 25);
            this.alm3.TabIndex = 16;
            this.alm3.Text = "ALM3";
            this.alm3.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // alm4
            // 
            this.alm4.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alm4.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.alm4.Location = new System.Drawing.Point(289, 120);
            this.alm4.Name = "alm4";
            this.alm4.Size = new System.Drawing.Size(79, 25);
            this.alm4.TabIndex = 22;
            this.alm4.Text = "ALM4";
            this.alm4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // Label_mtype
            // 
            this.Label_mtype.BackColor = System.Drawing.Color.Transparent;
            this.Label_mtype.Font = new System.Drawing.Font("微软雅黑", 10.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.Label_mtype.Location = new System.Drawing.Point(209, 15);
            this.Label_mtype.Name = "Label_mtype";
            this.Label_mtype.Size = new System.Drawing.Size(155, 30);
            this.Label_mtype.TabIndex = 13;
            this.Label_mtype.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // text_meterName
            // 
            this.text_meterName.BackColor = System.Drawing.Color.FromArgb(227, 227, 227);
            this.text_meterName.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.text_meterName.ForeColor = System.Drawing.Color.FromArgb(45, 60, 80);
            this.text_meterName.Location = new System.Drawing.Point(17, 15);
            this.text_meterName.Name = "text_meterName";
            this.text_meterName.Size = new System.Drawing.Size(186, 30);
            this.text_meterName.TabIndex = 12;
            this.text_meterName.Enter += new System.EventHandler(this.text_meterName_Enter);
            this.text_meterName.Leave += new System.EventHandler(this.text_meterName_Leave);
            // 
            // MeterControl4
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.Controls.Add(this.Label_mtype);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.text_meterName);
            this.Controls.Add(this.alm4);
            this.Controls.Add(this.alm2);
            this.Controls.Add(this.tx_pv);
            this.Controls.Add(this.alm3);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.alm1);
            this.Controls.Add(this.button3);
            this.Name = "MeterControl4";
            this.Size = new System.Drawing.Size(384, 250);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

    }
}
