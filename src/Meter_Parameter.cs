namespace ObveZa
{
    /// <summary>
    /// Plain data record for one meter parameter; param_Dot gives the decimal places, and the two
    /// limits bound the alarm range for param_Value.
    /// </summary>
    public class Meter_Parameter
    {
        /// <summary>
        /// PK 参数ID
        /// </summary>
        public int param_ID { get; set; }
        /// <summary>
        /// 变量或对象说明
        /// </summary>
        public string param_Caption { get; set; }
        /// <summary>
        /// 小数位数
        /// </summary>
        public int param_Dot { get; set; }
        /// <summary>
        /// 预警报警值上限
        /// </summary>
        public int Param_UpperLimit { get; set; }
        /// <summary>
        /// 预警报警值下限
        /// </summary>
        public int Param_LowerLimit { get; set; }
        /// <summary>
        /// 仪表协议解析时候取值
        /// </summary>
        public int param_Value { get; set; }
    }
}
