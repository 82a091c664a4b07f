/*
 * Shows one meter's two readings, Pv and sv, in a fixed 384×250 tile with an editable name box and
 * a settings button. UpdateData may be called from any thread; it re-posts itself to the UI
 * thread, formats both values with meter.meterPD decimals and stores that count in _dot. Leaving
 * the name box saves a changed name through Cslite and into Cinf.Lmeteruname. The settings button
 * passes EspId, Channel, MeterID and _dot to OnSelected.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ObveZa.app;

namespace ObveZa
{
    public class MeterControl3 : MeterControl
    {
        private System.ComponentModel.IContainer components = null;
        private Label alm2;
        private Label tx_pv;
        private Label tx_sv;
        private Label label4;
        private Label label3;
        private Label alm1;
        private Button button3;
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
            this.tx_sv = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.alm1 = new System.Windows.Forms.Label();
            this.button3 = new System.Windows.Forms.Button();
            this.Label_mtype = new System.Windows.Forms.Label();
            this.text_meterName = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // alm2
            // 
            this.alm2.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alm2.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.alm2.Location = new System.Drawing.Point(230, 157);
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
            this.tx_pv.Location = new System.Drawing.Point(14, 78);
            this.tx_pv.Name = "tx_pv";
            this.tx_pv.Size = new System.Drawing.Size(173, 70);
            this.tx_pv.TabIndex = 20;
            this.tx_pv.Text = "999.9";
            this.tx_pv.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // tx_sv
            // 
            this.tx_sv.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(246)))), ((int)(((byte)(248)))));
            this.tx_sv.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tx_sv.Font = new System.Drawing.Font("Arial", 30F);
            this.tx_sv.Location = new System.Drawing.Point(195, 78);
            this.tx_sv.Name = "tx_sv";
            this.tx_sv.Size = new System.Drawing.Size(173, 70);
            this.tx_sv.TabIndex = 19;
            this.tx_sv.Text = "999.9";
            this.tx_sv.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label4
            // 
            this.label4.Font = new System.Drawing.Font("Arial", 12F);
            this.label4.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.label4.Location = new System.Drawing.Point(14, 51);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(67, 25);
            this.label4.TabIndex = 18;
            this.label4.Text = "温度";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // label3
            // 
            this.label3.Font = new System.Drawing.Font("Arial", 12F);
            this.label3.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.label3.Location = new System.Drawing.Point(195, 51);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(67, 25);
            this.label3.TabIndex = 17;
            this.label3.Text = "湿度";
            this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // alm1
            // 
            this.alm1.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alm1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.alm1.Location = new System.Drawing.Point(51, 157);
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
            this.button3.Location = new System.Drawing.Point(128, 197);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(100, 39);
            this.button3.TabIndex = 12;
            this.button3.Text = "设定参数";
            this.button3.UseVisualStyleBackColor = false;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // Label_mtype
            // 
            this.Label_mtype.BackColor = System.Drawing.Color.Transparent;
            this.Label_mtype.Font = new System.Drawing.Font("微软雅黑", 10.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.Label_mtype.Location = new System.Drawing.Point(208, 14);
            this.Label_mtype.Name = "Label_mtype";
            this.Label_mtype.Size = new System.Drawing.Size(155, 30);
            this.Label_mtype.TabIndex = 24;
            this.Label_mtype.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // text_meterName
            // 
            this.text_meterName.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(227)))), ((int)(((byte)(227)))), ((int)(((byte)(227)))));
            this.text_meterName.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.text_meterName.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(45)))), ((int)(((byte)(60)))), ((int)(((byte)(80)))));
            this.text_meterName.Location = new System.Drawing.Point(16, 14);
            this.text_meterName.Name = "text_meterName";
            this.text_meterName.Size = new System.Drawing.Size(186, 30);
            this.text_meterName.TabIndex = 23;
            this.text_meterName.Enter += new System.EventHandler(this.text_meterName_Enter);
            this.text_meterName.Leave += new System.EventHandler(this.text_meterName_Leave);
            // 
            // MeterControl3
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.ButtonHighlight;
            this.Controls.Add(this.Label_mtype);
            this.Controls.Add(this.text_meterName);
            this.Controls.Add(this.alm2);
            this.Controls.Add(this.tx_pv);
            this.Controls.Add(this.tx_sv);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.alm1);
            this.Controls.Add(this.button3);
            this.Name = "MeterControl3";
            this.Size = new System.Drawing.Size(384, 250);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        public int _dot { get; set; }
        public string _uName { get; set; }

        public MeterControl3(int espid, int chid, int meterID, string meterType)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();
            InitializeComponent();
            EspId = espid;
            Channel = chid;
            MeterID = meterID;
            var Muname = Cinf.Lmeteruname.FirstOrDefault(r => r.Chid == chid && r.Espid == espid);
            // Without a saved name, the fallback is the id as 8 uppercase hex digits plus a
            // 1-based channel; for example, espid 6699 and chid 0 give 00001A2B_1.
            _uName = Muname != null ? Muname.Uname : string.Format("{0:X8}_{1}", espid, chid + 1);
            text_meterName.BackColor = _nameNormalBack;
            text_meterName.Text = _uName;
            Label_mtype.Text = meterType;
            // UpdateData keeps _dot at the meter's decimal count, so the settings button passes 1
            // only before the first reading.
            _dot = 1;
        }

        public override void UpdateData(Tcp_meter meter)
        {
            if (meter == null)
            {
                return;
            }

            // BeginInvoke queues the same call on the UI thread and returns at once; the queued
            // call sees InvokeRequired false and carries on below.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateData(meter)));
                return;
            }

            _dot = meter.meterPD;

            var pvDisplay = Cinf.FormatDisplayValue(meter.Pv, meter.meterPD);
            // Text is reassigned only when the formatted string differs, so repeated identical
            // readings leave the label untouched.
            if (tx_pv.Text != pvDisplay)
            {
                tx_pv.Text = pvDisplay;
            }

            var svDisplay = Cinf.FormatDisplayValue(meter.sv, meter.meterPD);
            if (tx_sv.Text != svDisplay)
            {
                tx_sv.Text = svDisplay;
            }
        }

        private void text_meterName_Leave(object sender, EventArgs e)
        {
            text_meterName.BackColor = _nameNormalBack;
            // A blank or whitespace-only entry is not saved, and _uName keeps the previous name.
            if (text_meterName.Text.Trim() == string.Empty)
                return;
            if (_uName != text_meterName.Text.Trim())
            {
                Cslite.EditMeterName(EspId, Channel, text_meterName.Text.Trim());
                _uName = text_meterName.Text.Trim();
                // Cslite is written first. The in-memory list then either gains an entry for this
                // EspId/Channel pair or has its existing entry renamed, so a tile built later for
                // the same meter finds the new name.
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
    }
}
