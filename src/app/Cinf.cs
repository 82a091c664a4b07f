/*
 * Holds settings that are read from appSettings once, on first use of the class, plus formatters
 * for readings and channel names. Setting parses with the invariant culture, so a missing or
 * non-numeric key makes type initialization throw.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;

namespace ObveZa.app
{
    /// <summary>
    /// 全局设置（取自 App.config 的 appSettings）及显示用的格式化方法
    /// </summary>
    public static class Cinf
    {
        /// <summary>
        /// 通道别名列表，启动时由 Cslite.GetMeterNameList 填充
        /// </summary>
        public static List<MeterUname> Lmeteruname = new List<MeterUname>();

        // 服务器监听地址、端口、轮询间隔（毫秒）
        public static string ServerIP = ConfigurationManager.AppSettings["ServerIP"];
        public static int ServerPort = Setting("ServerPort");
        public static int Interval = Setting("Interval");
        // 界面刷新间隔（毫秒）
        public static int Refresh = Setting("Refresh");
        // 超过该时间（毫秒）未收到数据的模块判为离线
        public static int readTimeOut = Setting("readTimeOut");
        // 表格显示的列数及数值字号
        public static int ColumnsCount = Setting("ColumnsCount");
        public static int Font_Size = Setting("Font_Size");

        private static int Setting(string key)
        {
            return int.Parse(ConfigurationManager.AppSettings[key], CultureInfo.InvariantCulture);
        }

        public static string FormatDisplayValue(int rawValue, int dot)
        {
            // dot is the number of decimal places. For example, rawValue 1234 with dot 2 gives div
            // 100 and "12.34", and -5 with dot 1 gives "-0.5". The separator comes from the
            // current culture.
            if (dot <= 0) return rawValue.ToString();
            long div = 1;
            for (int i = 0; i < dot; i++) div *= 10;
            decimal val = (decimal)rawValue / div;
            return val.ToString("F" + dot);
        }

        /// <summary>
        /// 通道名称：有别名用别名；否则 full 为 true 时显示“模块号_通道”（表格），
        /// 为 false 时显示“CH通道”（树节点，其父节点已是模块号）
        /// </summary>
        public static string FormatUname(int espid, int chid, bool full)
        {
            var uname = Lmeteruname.Find(r => r.Chid == chid && r.Espid == espid);
            if (uname != null) return uname.Uname;
            // Channels are stored zero-based and shown one-based. For example, espid 0x11223344
            // with chid 0 gives "11223344_1", or "CH1" when full is false.
            return full ? string.Format("{0:X8}_{1}", espid, chid + 1) : string.Format("CH{0}", chid + 1);
        }
    }
}
