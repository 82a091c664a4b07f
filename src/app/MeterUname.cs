/*
 * Plain data holders for database rows and list entries, filled through their constructors.
 * MeterUname's name is the only property that can be changed later, and MeterRow has no members.
 */
using System;

namespace ObveZa.app
{
    /// <summary>
    /// 通道别名（meterdata.db 的 uname 表一行）
    /// </summary>
    public class MeterUname
    {
        public MeterUname(string uname, int espid, int chid)
        {
            this.Uname = uname;
            this.Espid = espid;
            this.Chid = chid;
        }
        /// <summary>
        /// Only the name has a public setter, so a channel can be renamed in place while its module
        /// and channel stay fixed.
        /// </summary>
        public string Uname { get; set; }
        public int Espid { get; private set; }
        public int Chid { get; private set; }
    }

    /// <summary>
    /// 一条记录数据（data/模块号.db 的 datalog 表一行）
    /// </summary>
    public class meterLog
    {
        public meterLog(string uname, int chid, string pvvalue, DateTime logtime)
        {
            this.Uname = uname;
            this.Chid = chid;
            this.Pvvalue = pvvalue;
            this.Logtime = logtime;
        }
        public string Uname { get; private set; }
        public int Chid { get; private set; }
        /// <summary>
        /// The reading is kept as text, for example "21.5" in the tests, not as a number.
        /// </summary>
        public string Pvvalue { get; private set; }
        public DateTime Logtime { get; private set; }
    }

    /// <summary>
    /// meterList 表中的一个通道
    /// </summary>
    public class MeterListItem
    {
        public MeterListItem(int espid, int chid)
        {
            this.Espid = espid;
            this.Chid = chid;
        }
        /// <summary>
        /// Module and channel are fixed after construction, so updating an entry means creating a
        /// new item.
        /// </summary>
        public int Espid { get; private set; }
        public int Chid { get; private set; }
    }

    /// <summary>
    /// 表格显示的行（FShow_Grid 的绑定列表用，目前没有字段）
    /// </summary>
    public class MeterRow
    {
    }
}
