/*
 * Serves one accepted module connection. The constructor starts ReceiveLoop on the thread pool,
 * and SendAsync writes request frames without waiting for them to complete. Each read is treated
 * as one whole reply. HandleFrame takes the module number from the last four bytes, drops write
 * echoes and checks the frame with CMeterXeyi.tcp_Modbus. Depending on the register of the most
 * recent read request, it then either raises SendMessage with the raw frame or parses every
 * channel and hands each one to the server. Because lastReadRegister is the only link between a
 * request and its reply, each reply is interpreted against the last read request sent.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ObveZa.app
{
    /// <summary>
    /// 服务端的一个客户端连接（一个 Wi-Fi 模块）
    /// 功能：
    /// 1. 向模块发送 Modbus 请求帧
    /// 2. 接收模块应答：仪表应答 + 4 字节模块号（高字节在前）
    /// 3. 实时数据块交给 CTcpServer.UpdateMeterInfo，参数块以 CmdSID 11 上报
    /// 4. 连接关闭时以 CmdSID 5 上报
    /// </summary>
    public class CTcpServerClient : IDisposable
    {
        public event EventHandler<ErrorEventArgs> SendError;
        public event EventHandler<MessageEventArgs> SendMessage;

        public int SockID { get; private set; }
        // 模块号，收到第一帧应答前为 0
        public int ID_Esp8266 { get; private set; }

        private readonly TcpClient tcpClient;
        private readonly NetworkStream stream;
        private readonly CTcpServer server;
        private readonly string clientIP;
        // 最后一次读请求的寄存器（0xFE 实时数据块，0xFD 参数块）
        private volatile byte lastReadRegister = 0xFE;
        /// <summary>
        /// Both flags are written by callers of SendAsync and Dispose and read by the receive loop
        /// on another thread.
        /// </summary>
        private volatile bool disposed = false;

        public CTcpServerClient(TcpClient client, int sockID, CTcpServer server)
        {
            this.tcpClient = client;
            this.SockID = sockID;
            this.server = server;
            this.stream = client.GetStream();
            this.clientIP = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
            // A frame handled before anyone subscribes raises no event, because both events are
            // invoked with the null-conditional operator.
            Task.Run(ReceiveLoop);
        }

        /// <summary>
        /// 发送一帧；连接已关闭时抛出异常，由调用方移除本连接
        /// </summary>
        public void SendAsync(byte[] buffer)
        {
            if (disposed) throw new ObjectDisposedException("CTcpServerClient");
            // Only read requests (function 0x03) change lastReadRegister. Byte 3 is the low byte
            // of the start register, so a request starting 01 03 00 FD makes the next reply be
            // treated as a parameter block.
            if (buffer[1] == 0x03) lastReadRegister = buffer[3];
            tcpClient.Client.BeginSend(buffer, 0, buffer.Length, SocketFlags.None, ar =>
            {
                // Send failures are swallowed. A dead connection shows up when the receive loop
                // ends, or as an exception from SendAsync after Dispose.
                try { tcpClient.Client.EndSend(ar); } catch { }
            }, null);
        }

        private async Task ReceiveLoop()
        {
            byte[] buffer = new byte[1024];
            try
            {
                int len;
                // 模块每次应答整帧发送，一次读取即一帧
                while ((len = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    // The frame is copied because buffer is overwritten by the next read, while
                    // the frame itself is passed on in events as rxBytes.
                    byte[] frame = new byte[len];
                    Buffer.BlockCopy(buffer, 0, frame, 0, len);
                    try
                    {
                        HandleFrame(frame);
                    }
                    catch (Exception ex)
                    {
                        // A bad frame is reported, but it does not end the loop.
                        PostError(ex);
                    }
                }
            }
            catch { }
            // Dispose sets disposed before closing, so a close from this side ends the loop
            // without CmdSID 5. Only a close by the module, or a read failure, reports it.
            if (!disposed)
            {
                try { SendMessage?.Invoke(this, new MessageEventArgs { clientID = SockID, CmdSID = 5 }); } catch { }
            }
        }

        private void HandleFrame(byte[] frame)
        {
            int len = frame.Length;
            // Set from every frame, including echoes and faulty ones. For example, trailing bytes
            // 11 22 33 44 give 0x11223344. A frame shorter than four bytes throws here, and
            // ReceiveLoop reports it through PostError.
            ID_Esp8266 = (frame[len - 4] << 24) | (frame[len - 3] << 16) | (frame[len - 2] << 8) | frame[len - 1];
            // 写参数的应答是请求帧的回显
            if (frame[1] == 0x06) return;

            // Only result 3 goes on to parsing. Results 6 and 7 are reported with their own
            // messages, and every other value is reported as a CRC error.
            switch (CMeterXeyi.tcp_Modbus(frame))
            {
                case 3:
                    break;
                case 6:
                    PostError(new Exception(string.Format("模块 {0:X8}：仪表未贯通", ID_Esp8266)));
                    return;
                case 7:
                    PostError(new Exception(string.Format("模块 {0:X8}：仪表端口未开启", ID_Esp8266)));
                    return;
                default:
                    PostError(new Exception(string.Format("模块 {0:X8}：CRC 校验错误", ID_Esp8266)));
                    return;
            }

            // The parameter block is not parsed here; it goes out whole, together with the
            // module's IP address.
            if (lastReadRegister == 0xFD)
            {
                SendMessage?.Invoke(this, new MessageEventArgs { CmdSID = 11, clientID = ID_Esp8266, rxBytes = frame, userIP = clientIP });
                return;
            }

            // 实时数据块：字节 4 为仪表类型号，通道数据从字节 5 开始
            int meterId = frame[4];
            // An unknown type id drops the frame without reporting an error.
            Meter_type type = server.LmeterType.Find(r => r.M_id == meterId);
            if (type == null) return;
            // Called with the channel count before any channel of this frame is updated.
            server.InitializeMetersForEsp(ID_Esp8266, meterId, type.M_channels);
            for (int ch = 0; ch < type.M_channels; ch++)
            {
                // A null result means the frame is too short for this channel; the loop still
                // tries the remaining channels.
                Tcp_meter meter = ParseOneChannel(frame, ch, type);
                if (meter != null) server.UpdateMeterInfo(meter);
            }
        }

        /// <summary>
        /// 按仪表的传输类型解析一个通道；数据不足时返回 null
        /// </summary>
        private Tcp_meter ParseOneChannel(byte[] packs, int channel, Meter_type type)
        {
            int kind = type.M_txkind;
            // Bytes per channel: kind 2 uses 3, kinds 1 and 5 use 6, kinds 3, 4 and 6 use 5, and
            // any other kind uses 2. For example, kind 2 on channel 3 gives p = 5 + 3*3 = 14,
            // which needs 14 + 3 ≤ 3 + packs[2], so the byte count in packs[2] must be at least
            // 14.
            int size = kind == 2 ? 3 : (kind == 1 || kind == 5) ? 6 : (kind == 3 || kind == 4 || kind == 6) ? 5 : 2;
            // 单值类型每个通道都取第一个值
            int p = size == 2 ? 5 : 5 + channel * size;
            // 数据区为字节 3 起的 packs[2] 个字节
            if (p + size > 3 + packs[2]) return null;

            var m = new Tcp_meter(ID_Esp8266, type.M_id, channel);
            m.client_IP = clientIP;
            m.MetertxKind = kind;
            // 寄存器高字节在前，有符号
            m.Pv = (short)((packs[p] << 8) | packs[p + 1]);
            byte temp;
            switch (kind)
            {
                case 1: // pv, sv, output, status
                    m.sv = (short)((packs[p + 2] << 8) | packs[p + 3]);
                    m.mout = packs[p + 4];
                    temp = packs[p + 5];
                    // Status bits: 0-1 go to meterPD, 4-5 to alm, bit 6 to hout and bit 7 to halm.
                    // If bit 3 is set, meterPD becomes 1. For example, 0x2A gives meterPD 2, then
                    // 1 because bit 3 is set, and alm 2.
                    m.meterPD = temp & 0x03;
                    m.alm = (byte)((temp >> 4) & 0x03);
                    m.hout = (temp & 0x40) == 0x40;
                    m.halm = (temp & 0x80) == 0x80;
                    if ((temp & 0x08) == 0x08) m.meterPD = 1;
                    break;
                case 2: // pv, status
                    temp = packs[p + 2];
                    m.meterPD = temp & 0x03;
                    m.alm = (byte)((temp >> 4) & 0x03);
                    if ((temp & 0x08) == 0x08) m.meterPD = 1;
                    break;
                case 3: // pv, sv, status
                    m.sv = (short)((packs[p + 2] << 8) | packs[p + 3]);
                    temp = packs[p + 4];
                    m.hout = (temp & 0x80) == 0x80;
                    m.alm = (byte)((temp >> 4) & 0x03);
                    // Kind 3 carries no decimal field, so meterPD is fixed at 1, and bit 7 of its
                    // status byte feeds hout.
                    m.meterPD = 1;
                    break;
                case 4:
                case 6: // pv, output, status, alarm
                    m.mout = packs[p + 2];
                    temp = packs[p + 3];
                    m.meterPD = temp & 0x03;
                    if ((temp & 0x08) == 0x08) m.meterPD = 1;
                    // Here alm is the whole byte rather than a 2-bit field, so it can exceed 3.
                    m.alm = packs[p + 4];
                    break;
                case 5: // pv, output, decimal point
                    m.mout = packs[p + 2];
                    m.meterPD = packs[p + 3] & 0x03;
                    break;
                default: // single value
                    m.meterPD = 0;
                    break;
            }
            return m;
        }

        private void PostError(Exception ex)
        {
            try { SendError?.Invoke(this, new ErrorEventArgs { error = ex }); } catch { }
        }

        public void Dispose()
        {
            // Any SendAsync call after this throws ObjectDisposedException.
            disposed = true;
            try { tcpClient.Close(); } catch { }
        }
    }
}
