/*
 * Tests of CTcpServer against one FakeModule on loopback: live replies fill meterDict and raise
 * MeterUpdated, parameter replies reach MessagePost, and queued writes go out as function 0x06.
 * Failed replies reach ErrorPost, and a closed socket leaves clientDict. Server events fire off
 * the test thread, so handlers collect into concurrent queues and WaitFor polls without pumping UI
 * messages.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using ObveZa.app;
using Xunit;

namespace ObveZa.Tests
{
    public class TcpServerTests : IDisposable
    {
        const int Id = 0x1A2B3C4D;
        readonly int port = TestUtil.FreePort();
        readonly CTcpServer server;
        FakeModule module;

        public TcpServerTests()
        {
            TestUtil.Init();
            // The server listens on a free loopback port; multListener and StartTimer start it
            // before any module connects.
            server = new CTcpServer("127.0.0.1", port, 100);
            server.multListener();
            server.StartTimer();
        }

        public void Dispose()
        {
            // The module is disconnected before the server is disposed;
            // ClosedSocketLeavesClientDict sets it to null after closing it itself.
            if (module != null) module.Dispose();
            server.Dispose();
        }

        // 类型 3（两路温控仪，传输类型 4）：每通道 pv、输出、状态、报警
        static byte[] Live()
        {
            // 0x04D2 = 1234 and 0xFF38, read as signed 16 bits = -200, are the channel pvs
            // asserted below.
            return TestUtil.ReadReply(Id, 0x00, 0x03, 0x04, 0xD2, 55, 0x01, 0x05, 0xFF, 0x38, 0, 0x08, 0);
        }

        // 正常模块：实时块、参数块（参数 0 = 300，参数 1 = -1）、写回显
        static byte[] Normal(byte[] req)
        {
            if (req[1] == 0x06) return TestUtil.WithId(req.Concat(new byte[4]).ToArray(), Id);
            // Parameter bytes 0x012C = 300 and 0xFFFF = -1.
            if (req[3] == 0xFD) return TestUtil.ReadReply(Id, 0x00, 0x03, 0x01, 0x2C, 0xFF, 0xFF);
            return Live();
        }

        bool WaitFor(Func<bool> cond)
        {
            return SpinWait.SpinUntil(cond, 5000);
        }

        [Fact]
        public void LiveReplyLandsInMeterDictAndMeterUpdated()
        {
            var updates = new ConcurrentQueue<MeterUpdatedEventArgs>();
            server.MeterUpdated += (s, e) => updates.Enqueue(e);
            module = new FakeModule(port, Normal);

            // Channel 1 is decoded after channel 0 from the same reply, so waiting for its update
            // means both entries are in meterDict.
            Assert.True(WaitFor(() => updates.Any(u => u.Key == Id + "_1")));
            Tcp_meter ch0 = server.meterDict[Id + "_0"], ch1 = server.meterDict[Id + "_1"];
            Assert.Equal(1234, ch0.Pv);
            Assert.Equal(1, ch0.meterPD);
            Assert.Equal(55, ch0.mout);
            Assert.Equal(5, ch0.alm);
            Assert.Equal(3, ch0.ID_Meter);
            Assert.Equal("127.0.0.1", ch0.client_IP);
            Assert.Equal(-200, ch1.Pv);
            Assert.Equal(1, ch1.meterPD);
            Assert.Contains(updates, u => u.Key == Id + "_0" && u.NewMeter.Pv == 1234);
            Assert.Equal(Id, server.clientDict.Values.Single().ID_Esp8266);
        }

        [Fact]
        public void ParameterReplyReachesMessagePost()
        {
            var messages = new ConcurrentQueue<MessageEventArgs>();
            server.MessagePost += (s, e) => messages.Enqueue(e);
            module = new FakeModule(port, Normal);
            Assert.True(WaitFor(() => server.meterDict.ContainsKey(Id + "_0")));

            // Index -1 queues a parameter read; its reply is posted with CmdSID 11.
            server.bufferHolder(Id, -1, 0);
            Assert.True(WaitFor(() => messages.Any(m => m.CmdSID == 11)));
            var msg = messages.First(m => m.CmdSID == 11);
            Assert.Equal(Id, msg.clientID);
            Assert.Equal("127.0.0.1", msg.userIP);
            // rxBytes keeps the reply frame as sent, so bytes 5 to 8 are the four parameter bytes
            // after the header and the leading 0x00,0x03.
            Assert.Equal(new byte[] { 0x01, 0x2C, 0xFF, 0xFF }, msg.rxBytes.Skip(5).Take(4).ToArray());
        }

        [Fact]
        public void QueuedWriteReachesModuleAsFunction06()
        {
            module = new FakeModule(port, Normal);
            Assert.True(WaitFor(() => server.meterDict.ContainsKey(Id + "_0")));

            server.bufferHolder(Id, 2, 300);
            var write = module.Next(r => r[1] == 0x06);
            // Register 2 gets 300 = 0x012C.
            Assert.Equal(new byte[] { 0x01, 0x06, 0x00, 0x02, 0x01, 0x2C, 0x28, 0x47 }, write);
            // 写完继续轮询实时块
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0xFE, 0x00, 0x01, 0xE5, 0xFA }, module.Next(r => true));
        }

        [Fact]
        public void FailedRepliesReachErrorPost()
        {
            var errors = new ConcurrentQueue<string>();
            server.ErrorPost += (s, e) => errors.Enqueue(e.error.Message);
            // Byte 5 of this 11-byte frame is the first CRC byte, so flipping it gives a CRC
            // failure.
            var bad = TestUtil.ReadReply(Id, 0x00, 0x03);
            bad[5] ^= 0xFF;
            var replies = new[]
            {
                TestUtil.WithId(new byte[] { 0x01, 0x03, 0x03, 0, 0, 0, 0xED, 0xED, 0, 0, 0, 0 }, Id),
                bad,
                TestUtil.ReadReply(Id, 0xFD, 0x00),
            };
            int n = 0;
            // Interlocked.Increment returns 1, 2, 3, ..., so the replies go bad, FD, ED-frame and
            // repeat; each type of failure is sent again and again.
            module = new FakeModule(port, req => replies[Interlocked.Increment(ref n) % 3]);

            Assert.True(WaitFor(() => errors.Distinct().Count() >= 3));
            Assert.Contains(errors, m => m.Contains("未贯通"));
            Assert.Contains(errors, m => m.Contains("CRC"));
            Assert.Contains(errors, m => m.Contains("端口未开启"));
            // None of the failed replies may create a meter entry.
            Assert.Empty(server.meterDict);
        }

        [Fact]
        public void ClosedSocketLeavesClientDict()
        {
            var closed = new ConcurrentQueue<MessageEventArgs>();
            server.MessagePost += (s, e) => { if (e.CmdSID == 5) closed.Enqueue(e); };
            module = new FakeModule(port, Normal);
            Assert.True(WaitFor(() => server.clientDict.Count == 1));
            // clientDict is keyed by a socket id, and the close message reports that same id as
            // clientID.
            int sockId = server.clientDict.Keys.Single();

            module.Dispose();
            module = null;
            Assert.True(WaitFor(() => server.clientDict.IsEmpty && !closed.IsEmpty));
            Assert.Equal(sockId, closed.Single().clientID);
        }
    }
}
