/*
 * Declares plain data holders with no behaviour: event-argument classes that carry meter changes,
 * an exception or received bytes to handlers, plus meter-type and per-channel meter records.
 */
using System;

namespace ObveZa.app
{
    #region

    /// <summary>
    /// Carries both the previous and the replacement Tcp_meter so a handler can compare them; Key,
    /// EspId and Channel are set separately, and nothing here keeps them consistent with either
    /// meter.
    /// </summary>
    public class MeterUpdatedEventArgs : EventArgs
    {
        public string Key { get; set; }
        public int EspId { get; set; }
        public int Channel { get; set; }
        public Tcp_meter OldMeter { get; set; }
        public Tcp_meter NewMeter { get; set; }
    }

    /// <summary>
    /// The class name matches System.IO.ErrorEventArgs, so a file importing both namespaces must
    /// qualify it.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        public Exception error { get; set; }
    }

    /// <summary>
    /// A class for passing message-related information to event handlers
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        /// <summary>
        /// 命令码
        ///</summary>
        public byte CmdSID;
        /// <summary>
        /// 接收到的数据
        /// </summary>
        public byte[] rxBytes;
        /// <summary>
        /// 服务器ClientList中的索引值（说明是哪个客户端发来的数据）
        /// </summary>
        public int clientID;
        /// <summary>
        /// 客户端IP地址
        /// </summary>
        public string userIP;
    }

    #endregion


    public class Meter_type
    {
        public int M_id { get; set; }
        public string M_metertype { get; set; }
        public int M_alm { get; set; }
        public int M_channels { get; set; }
        public int M_out { get; set; }
        public int M_txkind { get; set; }
    }

    public class Tcp_meter
    {
        /// <summary>
        /// Sets only the three identifiers; the other numbers start at zero, the flags at false and
        /// client_IP at null until assigned.
        /// </summary>
        public Tcp_meter(int espid, int metid, int channel)
        {
            this.ID_Esp8266 = espid;
            this.Channel = channel;
            this.ID_Meter = metid;
        }
        public int ID_Esp8266 { get; set; }
        public int ID_Meter { get; set; }
        public int Channel { get; set; }
        public int meterPD { get; set; }
        public int Pv { get; set; }
        public int sv { get; set; }
        public int MetertxKind { get; set; }
        public byte alm { get; set; }
        public int mout { get; set; }
        public bool halm { get; set; }
        public bool hout { get; set; }
        public string client_IP { get; set; }

    }



}
