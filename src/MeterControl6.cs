/*
 * Shows one meter's Pv reading and eight alarm indicators, ALM1 to ALM8, in a fixed 384×250 tile
 * with an editable name box and a settings button. Indicator images come from SetAlarmIcons, and
 * each UpdateData call picks on or off for every indicator from the bits of meter.alm. UpdateData
 * may run on any thread and re-posts itself to the UI thread; it also records the meter's decimal
 * count in _dot, which the settings button passes to OnSelected. A changed, non-blank name is
 * saved through Cslite and into Cinf.Lmeteruname.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ObveZa.app;

namespace ObveZa
{
    public class MeterControl6 : MeterControl, IAlarmLabelConsumer
    {
        private System.ComponentModel.IContainer components = null;
        private Label alm2;
        private Label tx_pv;
        private Label alm1;
        private Button button3;
        private Label alm3;
        private Label alm4;
        private Label alm8;
        private Label alm6;
        private Label alm7;
        private Label alm5;
        private Label Label_mtype;
        private TextBox text_meterName;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.alm2 = new System.Windows.Forms.Label();
            this.tx_pv = new System.Windows.Forms.Label();
            this.alm1 = new System.Windows.Forms.Label();
            this.button3 = new System.Windows.Forms.Button();
            this.alm3 = new System.Windows.Forms.Label();
            this.alm4 = new System.Windows.Forms.Label();
            this.alm8 = new System.Windows.Forms.Label();
            this.alm6 = new System.Windows.Forms.Label();
            this.alm7 = new System.Windows.Forms.Label();
            this.alm5 = new System.Windows.Forms.Label();
            this.Label_mtype = new System.Windows.Forms.Label();
            this.text_meterName = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // alm2
            // 
            this.alm2.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alm2.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.alm2.Location = new System.Drawing.Point(103, 133);
            this.alm2.Name = "alm2";
            this.alm2.Size = new System.Drawing.Size(79, 25);
            this.alm2.TabIndex = 22;
            this.alm2.Text = "ALM2";
            this.alm2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // tx_pv
            // 
            this.tx_pv.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(246)))), ((int)(((byte)(248)))));
            this.tx_pv.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tx_pv.Font = new System.Drawing.Font("Arial", 30F);
            this.tx_pv.Location = new System.Drawing.Point(14, 57);
            this.tx_pv.Name = "tx_pv";
            this.tx_pv.Size = new System.Drawing.Size(267, 70);
            this.tx_pv.TabIndex = 20;
            this.tx_pv.Text = "999.9";
            this.tx_pv.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // alm1
            // 
            this.alm1.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alm1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.alm1.Location = new System.Drawing.Point(11, 133);
            this.alm1.Name = "alm1";
            this.alm1.Size = new System.Drawing.Size(79, 25);
            this.alm1.TabIndex = 16;
            this.alm1.Text = "ALM1";
            this.alm1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // button3
            // 
            this.button3.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(174)))), ((int)(((byte)(219)))));
            this.button3.FlatAppearance.BorderSize = 0;
            this.button3.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold);
            this.button3.ForeColor = System.Drawing.Color.White;
            this.button3.Location = new System.Drawing.Point(130, 198);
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
            this.alm3.Location = new System.Drawing.Point(195, 133);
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
            this.alm4.Location = new System.Drawing.Point(287, 133);
            this.alm4.Name = "alm4";
            this.alm4.Size = new System.Drawing.Size(79, 25);
            this.alm4.TabIndex = 22;
            this.alm4.Text = "ALM4";
            this.alm4.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // alm8
            // 
            this.alm8.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alm8.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.alm8.Location = new System.Drawing.Point(287, 165);
            this.alm8.Name = "alm8";
            this.alm8.Size = new System.Drawing.Size(79, 25);
            this.alm8.TabIndex = 25;
            this.alm8.Text = "ALM8";
            this.alm8.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // alm6
            // 
            this.alm6.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alm6.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.alm6.Location = new System.Drawing.Point(103, 165);
            this.alm6.Name = "alm6";
            this.alm6.Size = new System.Drawing.Size(79, 25);
            this.alm6.TabIndex = 26;
            this.alm6.Text = "ALM6";
            this.alm6.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // alm7
            // 
            this.alm7.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alm7.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.alm7.Location = new System.Drawing.Point(195, 165);
            this.alm7.Name = "alm7";
            this.alm7.Size = new System.Drawing.Size(79, 25);
            this.alm7.TabIndex = 23;
            this.alm7.Text = "ALM7";
            this.alm7.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // alm5
            // 
            this.alm5.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alm5.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.alm5.Location = new System.Drawing.Point(11, 165);
            this.alm5.Name = "alm5";
            this.alm5.Size = new System.Drawing.Size(79, 25);
            this.alm5.TabIndex = 24;
            this.alm5.Text = "ALM5";
            this.alm5.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // Label_mtype
            // 
            this.Label_mtype.BackColor = System.Drawing.Color.Transparent;
            this.Label_mtype.Font = new System.Drawing.Font("微软雅黑", 10.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.Label_mtype.Location = new System.Drawing.Point(211, 15);
            this.Label_mtype.Name = "Label_mtype";
            this.Label_mtype.Size = new System.Drawing.Size(155, 30);
            this.Label_mtype.TabIndex = 28;
            this.Label_mtype.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // text_meterName
            // 
            this.text_meterName.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.text_meterName.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.text_meterName.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(45)))), ((int)(((byte)(60)))), ((int)(((byte)(80)))));
            this.text_meterName.Location = new System.Drawing.Point(19, 15);
            this.text_meterName.Name = "text_meterName";
            this.text_meterName.Size = new System.Drawing.Size(186, 30);
            this.text_meterName.TabIndex = 27;
            this.text_meterName.Enter += new System.EventHandler(this.text_meterName_Enter);
            this.text_meterName.Leave += new System.EventHandler(this.text_meterName_Leave);
            // 
            // MeterControl6
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.Controls.Add(this.Label_mtype);
            this.Controls.Add(this.text_meterName);
            this.Controls.Add(this.alm8);
            this.Controls.Add(this.alm6);
            this.Controls.Add(this.alm7);
            this.Controls.Add(this.alm5);
            this.Controls.Add(this.alm4);
            this.Controls.Add(this.alm2);
            this.Controls.Add(this.tx_pv);
            this.Controls.Add(this.alm3);
            this.Controls.Add(this.alm1);
            this.Controls.Add(this.button3);
            this.Name = "MeterControl6";
            this.Size = new System.Drawing.Size(384, 250);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// These images are set by SetAlarmIcons; while either is null, UpdateData assigns null and
        /// that indicator shows no image.
        /// </summary>
        private Image _almOffImage;
        private Image _almOnImage;



        private bool h_alm;

        /// <summary>
        /// _dot has no initializer, so it is 0 until the first UpdateData, and the settings button
        /// passes 0 before then.
        /// </summary>
        public int _dot { get; set; }
        public string _uName { get; set; }

        public MeterControl6(int espid, int chid, int meterID, string meterType)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();
            InitializeComponent();
            EspId = espid;
            Channel = chid;
            this.MeterID = meterID;
            var Muname = Cinf.Lmeteruname.FirstOrDefault(r => r.Chid == chid && r.Espid == espid);
            // For example, espid 255 and chid 2 give the fallback name 000000FF_3.
            _uName = Muname != null ? Muname.Uname : string.Format("{0:X8}_{1}", espid, chid + 1);
            text_meterName.Text = _uName;
            text_meterName.BackColor = _nameNormalBack;
            Label_mtype.Text = meterType;
        }

        public override void UpdateData(Tcp_meter meter)
        {
            if (meter == null)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateData(meter)));
                return;
            }

            if (_dot != meter.meterPD)
            {
                _dot = meter.meterPD;
            }

            var pvDisplay = Cinf.FormatDisplayValue(meter.Pv, meter.meterPD);
            if (tx_pv.Text != pvDisplay)
            {
                tx_pv.Text = pvDisplay;
            }

            // Bit n of alm drives the ALM(n+1) state. For example, alm = 2 lights only ALM2.
            h_alm = meter.halm;

            // Bits above bit 7 are ignored; for example, alm = 0x81 (129) lights ALM1 and ALM8 and
            // clears the other six.
            this.alm1.Image = (meter.alm & (1 << 0)) != 0 ? _almOnImage : _almOffImage;
            this.alm2.Image = (meter.alm & (1 << 1)) != 0 ? _almOnImage : _almOffImage;
            this.alm3.Image = (meter.alm & (1 << 2)) != 0 ? _almOnImage : _almOffImage;
            this.alm4.Image = (meter.alm & (1 << 3)) != 0 ? _almOnImage : _almOffImage;
            this.alm5.Image = (meter.alm & (1 << 4)) != 0 ? _almOnImage : _almOffImage;
            this.alm6.Image = (meter.alm & (1 << 5)) != 0 ? _almOnImage : _almOffImage;
            this.alm7.Image = (meter.alm & (1 << 6)) != 0 ? _almOnImage : _almOffImage;
            this.alm8.Image = (meter.alm & (1 << 7)) != 0 ? _almOnImage : _almOffImage;
        }

        private void text_meterName_Leave(object sender, EventArgs e)
        {
            text_meterName.BackColor = _nameNormalBack;
            if (text_meterName.Text.Trim() == string.Empty)
                return;
            // Only a trimmed name that differs from _uName is written, so an unchanged name causes
            // no Cslite call.
            if (_uName != text_meterName.Text.Trim())
            {
                Cslite.EditMeterName(EspId, Channel, text_meterName.Text.Trim());
                _uName = text_meterName.Text.Trim();
                if (Cinf.Lmeteruname.Find(r => r.Chid == Channel && r.Espid == EspId) == null)
                {
                    Cinf.Lmeteruname.Add(new MeterUname(_uName, EspId, Channel));
                }
                else
                {
                    Cinf.Lmeteruname.Find(r => r.Chid == Channel && r.Espid == EspId).Uname = _uName;
                }
            }
        }

        private void text_meterName_Enter(object sender, EventArgs e)
        {
            text_meterName.BackColor = _nameFocusBack;
        }

        private void button3_Click(object sender, EventArgs e)
        {
            OnSelected(EspId, Channel, MeterID, _dot, 0);
        }

        public void SetAlarmIcons(Image offImage, Image onImage)
        {
            // A null argument keeps the image set earlier, so the two images can be supplied in
            // separate calls.
            _almOffImage = offImage ?? _almOffImage;
            _almOnImage = onImage ?? _almOnImage;

            // ALM1 and ALM2 are reset to the off image only once both images exist; the other six
            // indicators change on the next UpdateData.
            if (_almOffImage != null && _almOnImage != null)
            {
                alm1.Image = _almOffImage;
                alm2.Image = _almOffImage;
            }
        }
    }
}
