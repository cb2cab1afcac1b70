namespace Km_CalculateWeightScale
{
    /// <summary>
    /// 电子秤参数（INI 或 B/S 传入的设置、最后一次读数和结果）
    /// </summary>
    public class Km_ScaleParm
    {
        public string FuncTion, ScaleType, ScaleName, ScalePort, BaudRate, ByteSize, Parity, ScaleIp, StopBits;
        public string ItemNo, ItemName, ItemPrice, UnitNo, SystemType, HandleReadWeight;
        /// <summary>
        /// 以下初值同 kmjxc.ini 缺省值（B/S 调用不传这些值）
        /// </summary>
        public string HideWindow = "0", Debug = "NO", HandleMain = "0", AutoWeight = "0", IsKeepTaskBar = "0", WriteLog = "0", HandleSet = "0";
        public string Stable, Weight = "0", Tare, Zero, NetWeight, OverLoad, UnderLoad;
        public string SetZero, KeyTare, PreTare, Message;
        /// <summary>
        /// 结果：1 成功，-1 失败
        /// </summary>
        public long Retruns;
    }
}
