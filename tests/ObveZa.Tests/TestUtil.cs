/*
 * Shared test helpers plus a fake module. Loading TestUtil sets the working directory to the
 * output folder, empties data/ and creates the meter database. Every test class calls the empty
 * Init so this happens before any code touches those paths. Pump lets WinForms process messages
 * while waiting, and the reflection helpers read private fields and call private handlers.
 * ReadReply and WithId build reply frames, and FakeModule connects to a server port and answers
 * each 8-byte request through a replaceable Respond function.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ObveZa.app;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObveZa.Tests
{
    static class TestUtil
    {
        // 程序从输出目录读 KCCommun.db，写 data/
        static TestUtil()
        {
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (Directory.Exists("data")) Directory.Delete("data", true);
            Directory.CreateDirectory("data");
            // Cslite.Create_meterdata runs after data/ is emptied, so every run starts from a
            // fresh database.
            Cslite.Create_meterdata();
        }

        /// <summary>
        /// Calling any static member runs the static constructor first, which is all Init is for.
        /// </summary>
        public static void Init() { }

        public static int FreePort()
        {
            // Port 0 makes the system choose a free port, which is read back before the listener
            // is stopped.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// 处理界面消息，直到条件成立或超时
        /// </summary>
        public static bool Pump(Func<bool> cond, int timeoutMs = 5000)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            while (DateTime.Now < until)
            {
                // DoEvents runs pending UI messages, so form timers and updates marshalled to the
                // UI thread happen on this test thread.
                Application.DoEvents();
                if (cond()) return true;
                Thread.Sleep(10);
            }
            // The condition is checked once more after the deadline, so a change made during the
            // last sleep still counts.
            return cond();
        }

        public static T Field<T>(object o, string name)
        {
            // GetField returns null for an unknown name, which makes GetValue throw
            // NullReferenceException.
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
        }

        public static string Text(Control c, string name)
        {
            return Field<Control>(c, name).Text;
        }

        public static void Call(object o, string name, params object[] args)
        {
            // Only non-public instance methods are searched, so event handlers are reached but
            // public methods are not.
            o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, args);
        }

        /// <summary>
        /// 读应答：[01][03][n][数据][CRC][模块号 4 字节]
        /// </summary>
        public static byte[] ReadReply(int id, params byte[] data)
        {
            // Nine bytes beyond the data: 3 header bytes, 2 for CRC and 4 for the module id.
            var frame = new byte[data.Length + 9];
            frame[0] = 0x01;
            frame[1] = 0x03;
            frame[2] = (byte)data.Length;
            data.CopyTo(frame, 3);
            // CRC_MODBUS is given the count of header plus data bytes; the two bytes after them
            // are left before the id.
            CMeterXeyi.CRC_MODBUS(frame, data.Length + 3);
            WithId(frame, id);
            return frame;
        }

        public static byte[] WithId(byte[] frame, int id)
        {
            int n = frame.Length;
            // The id is stored high byte first in the last four bytes, overwriting whatever the
            // array held there; the same array is returned.
            frame[n - 4] = (byte)(id >> 24);
            frame[n - 3] = (byte)(id >> 16);
            frame[n - 2] = (byte)(id >> 8);
            frame[n - 1] = (byte)id;
            return frame;
        }
    }

    /// <summary>
    /// 测试用的模块：连接服务器，记录收到的请求，按 Respond 应答
    /// </summary>
    class FakeModule : IDisposable
    {
        public readonly BlockingCollection<byte[]> Requests = new BlockingCollection<byte[]>();
        public Func<byte[], byte[]> Respond;
        readonly TcpClient client;

        public FakeModule(int port, Func<byte[], byte[]> respond)
        {
            Respond = respond;
            client = new TcpClient("127.0.0.1", port);
            var stream = client.GetStream();
            new Thread(() =>
            {
                try
                {
                    // Requests are read as fixed 8-byte blocks; the loop fills one block across
                    // partial reads.
                    var req = new byte[8];
                    while (true)
                    {
                        for (int got = 0; got < 8;)
                        {
                            int n = stream.Read(req, got, 8 - got);
                            // A read of 0 means the peer closed the connection, which ends the
                            // thread.
                            if (n == 0) return;
                            got += n;
                        }
                        var copy = (byte[])req.Clone();
                        // Each request is queued before the reply is made, so Next also sees
                        // requests that get no answer.
                        Requests.Add(copy);
                        // Respond is read on every request, so a test can swap it while the module
                        // is connected.
                        var reply = Respond(copy);
                        if (reply != null) stream.Write(reply, 0, reply.Length);
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public byte[] Next(Func<byte[], bool> match, int timeoutMs = 5000)
        {
            var until = DateTime.Now.AddMilliseconds(timeoutMs);
            byte[] r;
            // The wait is the time left until the deadline, never below 0; requests that do not
            // match are taken off the queue and lost.
            while (Requests.TryTake(out r, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
            {
                if (match(r)) return r;
            }
            // null means no matching request arrived in time.
            return null;
        }

        public void Dispose()
        {
            client.Close();
        }
    }
}
