/*
 * Shows one meter channel as a tile with its process value, two alarm lamps and an editable name.
 * The constructor resolves the name from Cinf.Lmeteruname or builds a default. UpdateData
 * refreshes the value and lamps on the UI thread. Leaving the name box saves a changed name, and
 * the button reports this meter through OnSelected.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using ObveZa.app;

namespace ObveZa
{
    public partial class MeterControl2 : MeterControl, IAlarmLabelConsumer
    {
        public int _dot { get; set; }
        public string _uName { get; set; }
        private Image _almOffImage;
        private Image _almOnImage;

        public MeterControl2(int espid, int chid, int meterID,string meterType)
        {
            // Double buffering keeps the tile from flickering when the value is repainted often.
            this.SetStyle(ControlStyles.AllPaintingInWmPaint |
                       ControlStyles.OptimizedDoubleBuffer, true);
            this.UpdateStyles();
       

            InitializeComponent();
            text_meterName.BackColor = _nameNormalBack;
            this.EspId = espid;
            this.Channel = chid;
            this.MeterID = meterID;

            var meterUnameInfo= Cinf.Lmeteruname.FirstOrDefault(r => r.Chid == chid && r.Espid == espid);
            // With no saved name, espid 255 and chid 0 give "000000FF_1": eight hex digits and a
            // 1-based channel.
            _uName = meterUnameInfo==null?string.Format("{0:X8}_{1}",espid,chid+1):meterUnameInfo.Uname;
            text_meterName.Text = _uName;
            label4.Text = string.Format("CH{0} PV", chid + 1);
            Label_mtype.Text = meterType;
        }

        public override void UpdateData(Tcp_meter meter)
        {
            if (meter == null) return;

            // Updates may arrive from another thread, so the call is queued to the UI thread and
            // repeated there.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => UpdateData(meter)));
                return;
            }

            if (_dot != meter.meterPD)
            {
                _dot = meter.meterPD;
            }

            string nextPv = Cinf.FormatDisplayValue(meter.Pv, meter.meterPD);
            // Assigning only on a change avoids needless repaints.
            if (tx_pv.Text != nextPv)
            {
                tx_pv.Text = nextPv;
            }
            // Bit 0 drives ALM1 and bit 1 drives ALM2, so alm = 3 lights both.
            bool alm1On = (meter.alm & 0x01) == 0x01;
            bool alm2On = (meter.alm & 0x02) == 0x02;

            // Until SetAlarmIcons supplies images, these assign null and no lamp is shown.
            alm1.Image = alm1On ? _almOnImage : _almOffImage;
            alm2.Image = alm2On ? _almOnImage : _almOffImage;
        }

        private void text_meterName_Leave(object sender, EventArgs e)
        {
            text_meterName.BackColor = this._nameNormalBack;

            // A blank entry is ignored and the stored name stays as it was.
            if (this.text_meterName.Text.Trim() == string.Empty) return;

            if (_uName != this.text_meterName.Text.Trim())
            {
                Cslite.EditMeterName(EspId, Channel,
                     this.text_meterName.Text.Trim());
                this._uName = this.text_meterName.Text.Trim();

                // Update the cached entry, or add one, so later lookups find the new name.
                if (Cinf.Lmeteruname.Find(r => r.Chid == this.Channel && r.Espid == this.EspId) == null)
                {
                    Cinf.Lmeteruname.Add(new MeterUname(_uName, EspId, Channel));
                }
                else
                {
                    Cinf.Lmeteruname.Find(r => r.Chid == this.Channel && r.Espid == this.EspId).Uname = _uName;
                }
            }
        }

        private void text_meterName_Enter(object sender, EventArgs e)
        {
            this.text_meterName.BackColor = this._nameFocusBack;
        }

        private void button3_Click(object sender, EventArgs e)
        {
            // _dot is the last meterPD seen and is 0 before the first update.
            this.OnSelected(this.EspId, this.Channel,this.MeterID, this._dot, 0);
        }

        public void SetAlarmIcons(Image offImage, Image onImage)
        {
            // A null argument keeps the image set earlier.
            _almOffImage = offImage ?? _almOffImage;
            _almOnImage = onImage ?? _almOnImage;

            // Both lamps reset to off only once both images are known.
            if (_almOffImage != null && _almOnImage != null)
            {
                alm1.Image = _almOffImage;
                alm2.Image = _almOffImage;
            }
        }
    }
}
