/*
 * Base class for scale drivers. Each virtual command defaults to NotSupported, which records a
 * failure in Messages and Returns instead of throwing; only GetScaleReturnParams has to be
 * implemented. weightCalculateFactory copies Returns and Messages after every command, so these
 * two fields are how a driver reports each result.
 */
using System.Collections.Generic;
using System.IO.Ports;

namespace Km_CalculateWeightScale.Km_ScaleAll
{
    /// <summary>
    /// 电子秤基类。各秤只重写自己支持的功能；未重写的功能由 Km_ScaleFun.GetFunction 报为不支持。
    /// </summary>
    public abstract class CalulateWeight
    {
        /// <summary>
        /// 最后一次操作的消息
        /// </summary>
        public string Messages = "";
        /// <summary>
        /// 最后一次操作的结果：1 成功，-1 失败
        /// </summary>
        public int Returns = 1;
        public bool IsOpened;
        public SerialPort SerialPortCurrentInstance;
        public string PortName;
        public int BaudRate;
        public decimal WeightOut;
        public bool IsOverLoad;
        public bool IsZero;
        public bool IsStable;
        public decimal tareWeight;
        public string MessageOut = "";

        public virtual void SendDataToScale(byte[] buffer) { NotSupported(); }

        public virtual void Open() { NotSupported(); }

        public virtual void Close() { NotSupported(); }

        public virtual void SendZero() { NotSupported(); }

        public virtual void SendTare(string rbuf) { NotSupported(); }

        public virtual void SendPreTare(string tare) { NotSupported(); }

        public virtual void CleanTare(string rbuf) { NotSupported(); }

        public abstract void GetScaleReturnParams(out Dictionary<string, string> dictParams);

        /// <summary>
        /// The message uses the runtime subclass name. Returns is set to -1 here and never set back
        /// to 1 by the base, so an override has to set it again on success.
        /// </summary>
        private void NotSupported()
        {
            Messages = GetType().Name + "不支持此功能";
            Returns = -1;
        }
    }
}
