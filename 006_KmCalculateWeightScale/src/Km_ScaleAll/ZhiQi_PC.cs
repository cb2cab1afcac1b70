/*
 * Drives a weighing scale through a native DLL, implementing the CalulateWeight base's open,
 * close, zero, tare and read operations. Open connects with the base's PortName and BaudRate and
 * sets IsOpened, which gates the later calls. Each operation first resets Messages to empty and
 * Returns to 1, and sets -1 with a message when something fails. GetScaleReturnParams polls
 * EB_GetWeight2 into two byte buffers, parses them with GetWeight, decodes status bits from the
 * return value, and reports everything as strings. SendDataToScale writes through the base's
 * serial port instance rather than the DLL.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using Km_CalculateWeightScale.Common;
using Km_CalculateWeightScale.AIScale20;

namespace Km_CalculateWeightScale.Km_ScaleAll
{
    /// <summary>
    /// 智崎-PC秤对接类
    /// </summary>
    public class ZhiQi_PC : CalulateWeight
    {
        #region "引用智崎dll方法"
        /// <summary>
        /// 连接
        /// </summary>
        /// <param name="CommName"></param>
        /// <param name="BaudRate"></param>
        /// <returns></returns>
        [DllImport("ZQEBSDK.dll")]
        static extern Int32 EB_Connect(String CommName, Int32 BaudRate);
        /// <summary>
        /// 断开
        /// </summary>
        /// <returns></returns>
        [DllImport("ZQEBSDK.dll")]
        static extern Int32 EB_Disconnect();
        /// <summary>
        /// 获取重量
        /// </summary>
        /// <param name="Weight"></param>
        /// <param name="Care"></param>
        /// <returns></returns>
        [DllImport("ZQEBSDK.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int EB_GetWeight(ref String Weight, ref String Care);
        /// <summary>
        /// 去皮
        /// </summary>
        /// <returns></returns>

        [DllImport("ZQEBSDK.dll", CallingConvention = CallingConvention.StdCall)]
        static extern bool EB_SetNetWeight();
        /// <summary>
        /// 置零
        /// </summary>
        /// <returns></returns>
        [DllImport("ZQEBSDK.dll", CallingConvention = CallingConvention.StdCall)]
        static extern bool EB_SetZero();
        /// <summary>
        /// 设置皮重
        /// </summary>
        /// <param name="dtare"></param>
        /// <returns></returns>
        [DllImport("ZQEBSDK.dll")]
        static extern bool EB_SetTare(Double dtare);
        /// <summary>
        /// 手动清除皮重
        /// </summary>
        /// <returns></returns>
        [DllImport("ZQEBSDK.dll")]
        static extern bool EB_SetClearTare();
        /// <summary>
        /// 设置动物称
        /// </summary>
        /// <param name="bable"></param>
        /// <returns></returns>
        [DllImport("ZQEBSDK.dll")]
        static extern bool EB_SetAnimal(bool bable);
        /// <summary>
        /// 设置称重方式
        /// </summary>
        /// <param name="bable"></param>
        /// <returns></returns>
        [DllImport("ZQEBSDK.dll")]
        static extern bool EB_SetStable(bool bable);
        /// <summary>
        /// 获取重量二
        /// </summary>
        /// <param name="pstrWeight"></param>
        /// <param name="pstrTare"></param>
        /// <returns></returns>
        [DllImport("ZQEBSDK.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int EB_GetWeight2(byte[] pstrWeight, byte[] pstrTare);
        #endregion

        #region "面板信息"
        /// <summary>
        /// The display text and the class name are joined by '*'.
        /// </summary>
        public static string ScaleNameType = "智崎-PC秤*" + typeof(ZhiQi_PC).Name;
        public static string ScaleTip = @"1、端口默认为COM2，可根据情况自行选择
                                            2、波特率：9600
                                            3、数据位：8位
                                            4、停止位：1个
                                            5、奇偶校验：无
                                            6、打印选选择驱动打印。";//说明
        /// <summary>
        /// 设备默认参数
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> defaultArguments()
        {
            // All defaults are strings. Only the port and baud rate are passed to EB_Connect; data
            // bits, stop bits and parity are not used by Open.
            Dictionary<string, string> dictParams = new Dictionary<string, string>();
            dictParams.Add("WeighPort", "COM2");
            dictParams.Add("BaudRate", "9600");
            dictParams.Add("DataLength", "8");
            dictParams.Add("StopLength", "1");
            dictParams.Add("OddEven", "0");
            return dictParams;
        }
        #endregion
        /// <summary>
        ///  构造方法
        /// </summary>
        public ZhiQi_PC()
        {

        }

        /// <summary>
        /// 发送命令 
        /// </summary>
        /// <param name="buffer"></param>
        public override void SendDataToScale(byte[] buffer)
        {
            Messages = "";
            Returns = 1;
            try
            {
                // Nothing is written when the scale is not open, and Returns stays 1 in that case.
                if (IsOpened)
                    SerialPortCurrentInstance.Write(buffer, 0, buffer.Length);
            }
            catch
            {
                Km_ScaleLog.WriteLog("智崎发送命令状态：", "命令发送失败" + buffer?.ToString(), null);
                Messages = "智崎发送命令状态：命令发送失败" + buffer?.ToString();
                Returns = -1;
            }
        }
        /// <summary>
        /// 接口打开
        /// </summary>
        public override void Open()
        {
            Messages = "";
            Returns = 1;
            try
            {
                // Only a return of exactly 1 counts as connected; every other value leaves
                // IsOpened unchanged and sets Returns to -1.
                if (EB_Connect(this.PortName, this.BaudRate) == 1)
                {
                    Km_ScaleLog.WriteLog("端口打开成功", "");
                    IsOpened = true;
                }
                else
                {
                    Km_ScaleLog.WriteLog("端口打开失败", "");
                    Messages = "端口打开失败";
                    Returns = -1;
                }
            }
            catch (Exception ex)
            {
                Km_ScaleLog.WriteLog("端口打开异常：" + ex.Message.ToString(), "");
                Messages = "端口打开异常：" + ex.Message.ToString();
                Returns = -1;
            }
        }
        /// <summary>
        /// 接口关闭
        /// </summary>
        public override void Close()
        {
            Messages = "";
            Returns = 1;
            try
            {
                // Disconnect is called only if Open succeeded, and the return value of
                // EB_Disconnect is not checked.
                if (IsOpened)
                    EB_Disconnect();
            }
            catch
            {
                Km_ScaleLog.WriteLog("智崎关闭端口", IsOpened + "");
                Messages = "智崎关闭端口：" + IsOpened.ToString();
                Returns = -1;
            }
        }
        /// <summary>
        /// 置零
        /// </summary>
        public override void SendZero()
        {
            Messages = "";
            Returns = 1;
            try
            {
                // When the scale is not open, nothing is sent, yet the log line still runs and
                // Returns stays 1.
                if (IsOpened)
                {
                    if (EB_SetZero())
                    {
                        Km_ScaleLog.WriteLog("置零失败", "");
                        Messages = "置零失败";
                        Returns = -1;
                    }
                }
                Km_ScaleLog.WriteLog("AURORA_S1_RongTa_Pc：", "清零");
            }
            catch
            {
                Km_ScaleLog.WriteLog("置零失败", "");
                Messages = "置零失败";
                Returns = -1;
            }
        }
        /// <summary>
        /// 去皮
        /// </summary>
        public override void SendTare(string rbuf)
        {
            Messages = "";
            Returns = 1;
            try
            {
                // Like SendZero, this does nothing unless Open succeeded; the rbuf argument is not
                // passed to the DLL.
                if (IsOpened)
                {
                    if (EB_SetNetWeight())
                    {
                        Messages = "去皮失败！";
                        Returns = -1;
                    }
                }
                Km_ScaleLog.WriteLog("ZhiQi_PC：", "去皮");
            }
            catch (Exception ex)
            {
                Km_ScaleLog.WriteLog("ZhiQi_PC失败：" + ex.Message, "去皮");
                Messages = "ZhiQi_PC的去皮失败";
                Returns = -1;
            }
        }
        /// <summary>
        /// 处理结果数据转换成重量值
        /// </summary>
        /// <param name="resultByte"></param>
        /// <returns></returns>
        private decimal GetWeight(string resultByte)
        {
            Messages = "";
            Returns = 1;
            decimal result = 0;
            try
            {
                // Only '-', '.' and the digits 0 to 9 (codes 45, 46 and 48–57) are kept, which
                // drops NUL padding, spaces and unit letters. For example, "  -1.250kg" followed
                // by NULs becomes "-1.250", which parses to -1.250.
                StringBuilder sb = new StringBuilder();
                foreach (char item in resultByte)
                {
                    if (Convert.ToInt32(item) == 45 || Convert.ToInt32(item) == 46)
                    {
                        sb.Append(item);
                    }
                    if (Convert.ToInt32(item) >= 48 && Convert.ToInt32(item) <= 57)
                    {
                        sb.Append(item);
                    }
                }
                // An empty string, or one like "1.2.3" or "--1", makes Convert.ToDecimal throw;
                // the catch then returns 0 and sets Returns to -1.
                result = Convert.ToDecimal(sb.ToString().Trim());
            }
            catch (Exception es)
            {
                System.Threading.Thread.Sleep(100);
                Km_ScaleLog.WriteLog("获取值：" + result.ToString() + "错误：" + es.Message.ToString(), "");
                Messages = "获取值：" + result.ToString() + "错误：" + es.Message.ToString();
                Returns = -1;
            }
            return result;
        }
        /// <summary>
        /// 主动读取称数据
        /// </summary>
        /// <param name="dictParams"></param>
        public override void GetScaleReturnParams(out Dictionary<string, string> dictParams)
        {
            // The DLL fills two 10-byte buffers. Unused bytes decode as NUL characters, which
            // GetWeight filters out.
            byte[] bWeight = new byte[10];
            byte[] bTare = new byte[10];
            int iResult = EB_GetWeight2(bWeight, bTare);
            // A negative result skips the update, so the dictionary below reports the previous
            // weight, tare and flags.
            if (iResult >= 0)
            {
                string strWeight = System.Text.Encoding.UTF8.GetString(bWeight);
                WeightOut = GetWeight(strWeight);
                tareWeight = GetWeight(System.Text.Encoding.UTF8.GetString(bTare));
                // Bit 0x80 marks overload and bit 0x08 marks a stable reading. For example, a
                // result of 0x88 is overloaded and stable, and 0x08 is stable and not overloaded.
                // Bit 0x40 only ever sets IsZero to false.
                if ((iResult & 0x80) == 0x80)//最高位为1，表示超载
                {
                    IsOverLoad = true;
                }
                else
                {
                    IsOverLoad = false;
                }
                if ((iResult & 0x40) == 0x40)
                {
                    IsZero = false;
                }
                //0x08位为1表示稳定
                if ((iResult & 0x08) == 0x08)
                {
                    IsStable = true;
                }
                else
                {
                    IsStable = false;
                }
            }

            // A new dictionary is built on every call. IsZero, IsSuttle and IsBelowLoad are fixed
            // "false" strings whatever the status bits, and the weights use decimal ToString
            // formatting.
            dictParams = new Dictionary<string, string>();
            dictParams.Add("IsStable", IsStable.ToString());
            dictParams.Add("IsZero", "false");
            dictParams.Add("IsSuttle", "false");
            dictParams.Add("IsOverLoad", IsOverLoad.ToString());
            dictParams.Add("IsBelowLoad", "false");
            dictParams.Add("Weight", WeightOut.ToString());
            dictParams.Add("TareWeight", tareWeight.ToString());
            dictParams.Add("ErrorMessage", MessageOut);

        }
    }
}
