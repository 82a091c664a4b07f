/*
 * Unit tests of the meter tiles: each test builds one tile type directly, with no server or form,
 * and sends it a Tcp_meter through UpdateData. It then reads the private labels by reflection.
 * Values are checked as text scaled by meterPD, and alarm bits as the lamp images. The theory case
 * checks, for each tile type, that leaving the name box saves a trimmed name through Cslite and
 * Cinf.FormatUname.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ObveZa.app;
using Xunit;

namespace ObveZa.Tests
{
    public class MeterTileTests
    {
        /// <summary>
        /// Two separate bitmaps; Image does not override Equals, so the lamp asserts compare by
        /// reference and tell On from Off.
        /// </summary>
        static readonly Image Off = new Bitmap(4, 4), On = new Bitmap(4, 4);

        public MeterTileTests()
        {
            TestUtil.Init();
        }

        static T Tile<T>(T tile) where T : MeterControl
        {
            // Alarm icons are injected only into tiles that implement IAlarmLabelConsumer.
            var consumer = tile as IAlarmLabelConsumer;
            if (consumer != null) consumer.SetAlarmIcons(Off, On);
            return tile;
        }

        static Image[] Lamps(Control tile, int count)
        {
            // Lamps are the labels alm1 to almN, read in order, so index i of the result is lamp
            // i+1.
            return Enumerable.Range(1, count).Select(i => TestUtil.Field<Label>(tile, "alm" + i).Image).ToArray();
        }

        [Fact]
        public void MeterControl2ShowsPvAndTwoLamps()
        {
            var tile = Tile(new MeterControl2(1, 0, 1, "四路温度巡检仪"));
            Assert.Equal(new[] { Off, Off }, Lamps(tile, 2));
            tile.UpdateData(new Tcp_meter(1, 1, 0) { Pv = 1234, meterPD = 2, alm = 0x06 });
            Assert.Equal("12.34", TestUtil.Text(tile, "tx_pv"));
            // alm 0x06 sets bits 1 and 2; bit 0 is clear so lamp 1 is Off, bit 1 lights lamp 2,
            // and bit 2 has no lamp on this tile.
            Assert.Equal(new[] { Off, On }, Lamps(tile, 2));
            // Channel 0 is labelled with the channel counted from 1.
            Assert.Equal("CH1 PV", TestUtil.Text(tile, "label4"));
        }

        [Fact]
        public void MeterControl3ShowsPvAndSv()
        {
            var tile = Tile(new MeterControl3(1, 0, 2, "温湿度变送器"));
            tile.UpdateData(new Tcp_meter(1, 2, 0) { Pv = 253, sv = 601, meterPD = 2 });
            Assert.Equal("2.53", TestUtil.Text(tile, "tx_pv"));
            Assert.Equal("6.01", TestUtil.Text(tile, "tx_sv"));
            // 设定参数按仪表的小数位打开
            int dot = -1;
            // The fourth handler argument is the decimal count, taken here from the last meterPD
            // sent, 2.
            tile.Selected += (esp, ch, meterId, d, x) => dot = d;
            TestUtil.Call(tile, "button3_Click", tile, EventArgs.Empty);
            Assert.Equal(2, dot);
        }

        [Fact]
        public void MeterControl4ShowsPvFourLampsAndOutput()
        {
            var tile = Tile(new MeterControl4(1, 0, 3, "两路温控仪"));
            tile.UpdateData(new Tcp_meter(1, 3, 0) { Pv = -20, meterPD = 1, alm = 0x15, mout = 42 });
            Assert.Equal("-2.0", TestUtil.Text(tile, "tx_pv"));
            // alm 0x15 is binary 10101, bits 0, 2 and 4: lamps 1 and 3 light, and bit 4 has no
            // lamp among the four.
            Assert.Equal(new[] { On, Off, On, Off }, Lamps(tile, 4));
            var bar = TestUtil.Field<LightweightProgress>(tile, "meterOut");
            Assert.Equal(42, bar.Value);
            Assert.Same(TestUtil.Field<Panel>(tile, "panel1"), bar.Parent);
            Assert.Equal(DockStyle.Fill, bar.Dock);
        }

        [Fact]
        public void MeterControl6ShowsPvAndEightLamps()
        {
            var tile = Tile(new MeterControl6(1, 0, 4, "八报警温控仪"));
            tile.UpdateData(new Tcp_meter(1, 4, 0) { Pv = 999, meterPD = 0, alm = 0x81 });
            Assert.Equal("999", TestUtil.Text(tile, "tx_pv"));
            // 报警位 n 驱动第 n+1 个灯
            Assert.Equal(new[] { On, Off, Off, Off, Off, Off, Off, On }, Lamps(tile, 8));
        }

        [Theory]
        [InlineData(typeof(MeterControl2))]
        [InlineData(typeof(MeterControl3))]
        [InlineData(typeof(MeterControl4))]
        [InlineData(typeof(MeterControl6))]
        public void LeavingTheNameBoxSavesANewName(Type type)
        {
            // Each type gets its own module id from the last letter of its name: '2' is 50, so
            // MeterControl2 uses 9050, 0x235A, and saved names do not clash.
            int esp = 9000 + type.Name.Last();
            var tile = (MeterControl)Activator.CreateInstance(type, esp, 1, 1, "");
            var name = TestUtil.Field<TextBox>(tile, "text_meterName");
            // The second constructor argument is the channel, 1, so the default name ends in "_2",
            // such as "0000235A_2".
            Assert.Equal(string.Format("{0:X8}_2", esp), name.Text);

            name.Text = "  ";
            TestUtil.Call(tile, "text_meterName_Leave", tile, EventArgs.Empty);
            // A name of only spaces saves nothing; this relies on the data directory being emptied
            // when TestUtil loads.
            Assert.Null(Cslite.GetMeterName(esp, 1));

            name.Text = " 反应釜 " + type.Name;
            TestUtil.Call(tile, "text_meterName_Leave", tile, EventArgs.Empty);
            // Leading and trailing spaces are trimmed before the name is stored.
            Assert.Equal("反应釜 " + type.Name, Cslite.GetMeterName(esp, 1));
            Assert.Contains(Cslite.GetMeterNameList(), r => r.Espid == esp && r.Chid == 1);
            Assert.Equal("反应釜 " + type.Name, Cinf.FormatUname(esp, 1, true));
        }
    }
}
