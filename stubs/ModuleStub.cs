// 替身：Wi-Fi 模块（ESP8266 桥接仪表 RS485 口）及其仪表。真实设备无法在这里运行，
// 这个小程序代替它们：每个模块一条 TCP 连接，按 Modbus 请求应答，应答后附 4 字节模块号（高字节在前）。
// 编译：mcs -out:ModuleStub.exe stubs/ModuleStub.cs
// 用法：mono ModuleStub.exe 主机 端口 模块号(十六进制):类型号:传输类型:通道数 ...
// 例如：mono ModuleStub.exe 127.0.0.1 20001 11223344:1:2:4 55667788:3:4:2
// 寄存器表：通道 ch 的寄存器 2ch 为 A（上限报警/温度上限/设定值），2ch+1 为 B（下限报警/湿度上限/偏差报警），
// 读数随时间变化，报警位与输出随读数及寄存器计算。
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

class ModuleStub
{
    readonly int id, typeId, kind, channels;
    readonly short[] regs = new short[16];
    readonly DateTime start = DateTime.Now;

    ModuleStub(string spec)
    {
        string[] p = spec.Split(':');
        id = (int)Convert.ToUInt32(p[0], 16);
        typeId = int.Parse(p[1]);
        kind = int.Parse(p[2]);
        channels = int.Parse(p[3]);
        for (int ch = 0; ch < 8; ch++)
        {
            regs[2 * ch] = (short)(kind == 2 ? 500 : kind == 3 ? 280 : 1000);
            regs[2 * ch + 1] = (short)(kind == 2 ? 100 : kind == 3 ? 700 : 50);
        }
    }

    static void Main(string[] args)
    {
        var threads = new List<Thread>();
        for (int i = 2; i < args.Length; i++)
        {
            var module = new ModuleStub(args[i]);
            var t = new Thread(() => module.Run(args[0], int.Parse(args[1])));
            t.Start();
            threads.Add(t);
        }
        foreach (var t in threads) t.Join();
    }

    void Run(string host, int port)
    {
        while (true)
        {
            try
            {
                using (var client = new TcpClient(host, port))
                {
                    Console.WriteLine("{0:X8} 已连接", id);
                    Serve(client.GetStream());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0:X8} {1}", id, ex.Message);
            }
            Thread.Sleep(2000);
        }
    }

    void Serve(NetworkStream stream)
    {
        var req = new byte[8];
        while (true)
        {
            for (int got = 0; got < 8; )
            {
                int n = stream.Read(req, got, 8 - got);
                if (n == 0) return;
                got += n;
            }
            if (!CrcOk(req)) continue;
            byte[] reply;
            // Any function code other than 6 is answered as a read, and the register count is
            // ignored. A Modbus slave answers an unsupported code with an exception reply.
            if (req[1] == 0x06)
            {
                regs[(req[2] << 8 | req[3]) % regs.Length] = (short)(req[4] << 8 | req[5]);
                Console.WriteLine("{0:X8} 写寄存器 {1} = {2}", id, req[2] << 8 | req[3], (short)(req[4] << 8 | req[5]));
                reply = (byte[])req.Clone();
            }
            else if (req[3] == 0xFD)
            {
                var data = new List<byte> { 0, (byte)typeId };
                foreach (short r in regs) { data.Add((byte)(r >> 8)); data.Add((byte)r); }
                reply = ReadReply(data);
            }
            else
            {
                reply = ReadReply(LiveBlock());
            }
            var frame = new byte[reply.Length + 4];
            reply.CopyTo(frame, 0);
            for (int i = 0; i < 4; i++) frame[reply.Length + i] = (byte)(id >> (24 - 8 * i));
            stream.Write(frame, 0, frame.Length);
        }
    }

    // 实时数据块：字节 0 为 0，字节 1 为类型号，随后每通道的数据
    List<byte> LiveBlock()
    {
        var data = new List<byte> { 0, (byte)typeId };
        double t = (DateTime.Now - start).TotalSeconds / 3;
        for (int ch = 0; ch < channels; ch++)
        {
            int a = regs[2 * ch], b = regs[2 * ch + 1];
            if (kind == 2)
            {
                int pv = 300 + (int)(250 * Math.Sin(t + ch));
                int alm = (pv > a ? 1 : 0) | (pv < b ? 2 : 0);
                AddWord(data, pv);
                data.Add((byte)(alm << 4 | 1));
            }
            else if (kind == 3)
            {
                int temp = 250 + (int)(50 * Math.Sin(t));
                int hum = 600 + (int)(150 * Math.Sin(t * 0.7));
                int alm = (temp > a ? 1 : 0) | (hum > b ? 2 : 0);
                AddWord(data, temp);
                AddWord(data, hum);
                data.Add((byte)(alm << 4));
            }
            else
            {
                int pv = a + (int)(80 * Math.Sin(t + ch));
                int mout = Math.Max(0, Math.Min(100, 50 + (a - pv) * 5 / 8));
                int alm = (pv > a + b ? 1 : 0) | (pv < a - b ? 2 : 0) | (mout >= 90 ? 4 : 0) | (mout <= 10 ? 8 : 0);
                AddWord(data, pv);
                data.Add((byte)mout);
                data.Add(1);
                data.Add((byte)alm);
            }
        }
        return data;
    }

    static void AddWord(List<byte> data, int value)
    {
        data.Add((byte)(value >> 8));
        data.Add((byte)value);
    }

    static byte[] ReadReply(List<byte> data)
    {
        var frame = new byte[data.Count + 5];
        // The reply always names slave 1, whatever address the request held. A Modbus slave
        // answers with the request's address.
        frame[0] = 0x01;
        frame[1] = 0x03;
        frame[2] = (byte)data.Count;
        data.CopyTo(frame, 3);
        ushort crc = Crc(frame, data.Count + 3);
        frame[data.Count + 3] = (byte)crc;
        frame[data.Count + 4] = (byte)(crc >> 8);
        return frame;
    }

    static bool CrcOk(byte[] req)
    {
        ushort crc = Crc(req, 6);
        return req[6] == (byte)crc && req[7] == (byte)(crc >> 8);
    }

    // Modbus CRC-16（多项式 0xA001，初值 0xFFFF），低字节在前
    static ushort Crc(byte[] data, int len)
    {
        ushort crc = 0xFFFF;
        for (int i = 0; i < len; i++)
        {
            crc ^= data[i];
            for (int k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
        }
        return crc;
    }
}
