/*
 * Tests of pure rules: scaling a raw value by its decimal count, choosing a meter's display name,
 * and the result codes that CMeterXeyi.tcp_Modbus returns for well-formed, corrupted and special
 * reply frames.
 */
using System.Collections.Generic;
using ObveZa.app;
using Xunit;

namespace ObveZa.Tests
{
    public class RulesTests
    {
        [Theory]
        [InlineData(1234, 2, "12.34")]
        [InlineData(-5, 1, "-0.5")]
        [InlineData(300, 0, "300")]
        [InlineData(300, -1, "300")]
        [InlineData(7, 3, "0.007")]
        public void FormatDisplayValueScalesByDot(int raw, int dot, string expected)
        {
            Assert.Equal(expected, Cinf.FormatDisplayValue(raw, dot));
        }

        [Fact]
        public void FormatUnamePrefersSavedName()
        {
            // Lmeteruname is shared static state, so it is saved and put back in finally even if
            // an assert fails.
            var saved = Cinf.Lmeteruname;
            Cinf.Lmeteruname = new List<MeterUname> { new MeterUname("炉温", 255, 1) };
            try
            {
                Assert.Equal("炉温", Cinf.FormatUname(255, 1, true));
                Assert.Equal("炉温", Cinf.FormatUname(255, 1, false));
                // With no saved name for channel 0, the long form is the id in 8 hex digits plus
                // the channel counted from 1, and the short form is "CH" plus that number.
                Assert.Equal("000000FF_1", Cinf.FormatUname(255, 0, true));
                Assert.Equal("CH1", Cinf.FormatUname(255, 0, false));
                Assert.Equal("CH2", Cinf.FormatUname(256, 1, false));
            }
            finally
            {
                Cinf.Lmeteruname = saved;
            }
        }

        [Fact]
        public void TcpModbusSortsReplies()
        {
            // ReadReply gives a 13-byte frame: 3 header bytes, data at 3 to 6, CRC at 7 and 8, and
            // the module id at 9 to 12.
            var good = TestUtil.ReadReply(1, 0x00, 0x03, 0x01, 0x2C);
            Assert.Equal(3, CMeterXeyi.tcp_Modbus(good));

            var badCrc = (byte[])good.Clone();
            badCrc[7] ^= 0x01;
            Assert.Equal(0, CMeterXeyi.tcp_Modbus(badCrc));

            var corrupt = (byte[])good.Clone();
            // Flipping a data byte leaves the CRC stale, which is rejected the same way as a
            // flipped CRC byte.
            corrupt[5] ^= 0x01;
            Assert.Equal(0, CMeterXeyi.tcp_Modbus(corrupt));

            Assert.Equal(6, CMeterXeyi.tcp_Modbus(new byte[] { 1, 3, 3, 0, 0, 0, 0xED, 0xED, 0, 0, 0, 1 }));
            // ED ED 只在 12 字节的帧里算未贯通
            Assert.Equal(0, CMeterXeyi.tcp_Modbus(new byte[] { 1, 3, 4, 0, 0, 0, 0, 0xED, 0xED, 0, 0, 0, 1 }));

            Assert.Equal(7, CMeterXeyi.tcp_Modbus(TestUtil.ReadReply(1, 0xFD, 0x00)));
        }
    }
}
