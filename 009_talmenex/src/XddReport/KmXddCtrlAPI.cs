/*
 * Wraps a native payment component. Command and JSON text are encrypted through KmEncHelpApi and
 * handed to exports of XDDPayControl.dll, and the reply is copied and decrypted. InitXddInfo picks
 * one of two setup paths. The CS path merges settings from kmjxc.ini, and the BS path sends a
 * fixed report. Success is recorded in a static flag shared by every instance. CtrlPost and
 * BussMgrCtrlPost differ only in the export they call: each returns the native status code and
 * puts the decrypted reply in ErrMsg only when that code is 0.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using Vallanor.Common;

namespace talmenex.XddReport
{
    /// <summary>
    /// dll调用
    /// </summary>
    public class KmXddCtrlAPI
    {
        /// <summary>
        /// 设置初始化参数
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        [DllImport("XDDPayControl.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int InitErpInfo(string info);

        /// <summary>
        /// 交易-发送支付组件参数
        /// </summary>
        /// <param name="cmd">方法名称</param>
        /// <param name="jsin">发送参数</param>
        /// <param name="timeout">超时时间 0-使用支付组件默认取值之前设置值(缺省60秒), 大于0-取值本次设置值</param>
        /// <param name="jsout">缓存指针地址</param>
        /// <param name="outsize">缓存的大小</param>
        [DllImport("XDDPayControl.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int RegApiTrans(string cmd, string jsin, Int32 timeout, ref UInt64 jsout, ref Int32 outsize);

        /// <summary>
        /// 获取数据
        /// </summary>
        /// <param name="ansi">缓存指针地址</param>
        /// <param name="size">缓存长度</param>
        /// <param name="szSrc">缓存指针地址</param>
        /// <param name="plSize">缓存长度</param>
        [DllImport("UnionDLL\\StringHelper_un.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern Int64 StringCopy(System.Text.StringBuilder ansi, Int32 size, IntPtr szSrc, Int32 plSize);

        /// <summary>
        /// 设置初始化参数
        /// </summary>
        /// <param name="szJsInfo"></param>
        /// <returns></returns>
        [DllImport("XDDPayControl.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int InitErpInfo_e(string szJsInfo);

        /// <summary>
        /// 结算平台信息化报告
        /// </summary>
        /// <param name="szJsInfo"></param>
        /// <returns></returns>
        [DllImport("XDDPayControl.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int MisToolReport(string szJsInfo);


        /// <summary>
        /// 结算平台-交易-发送支付组件参数
        /// </summary>
        /// <param name="cmd">方法名称</param>
        /// <param name="jsin">发送参数</param>
        /// <param name="timeout">超时时间 0-使用支付组件默认取值之前设置值(缺省60秒), 大于0-取值本次设置值</param>
        /// <param name="jsout">缓存指针地址</param>
        /// <param name="outsize">缓存的大小</param>
        [DllImport("XDDPayControl.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int RegApiTrans_e(string cmd, string jsin, Int32 timeout, ref UInt64 jsout, ref Int32 outsize);

        /// <summary>
        /// 结算平台-交易发送-发送二级管理端支付组件参数
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="jsin"></param>
        /// <param name="timeout"></param>
        /// <param name="jsout"></param>
        /// <param name="outsize"></param>
        /// <returns></returns>
        [DllImport("XDDPayControl.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int BussMgrApiTrans_e(string cmd, string jsin, Int32 timeout, ref UInt64 jsout, ref Int32 outsize);

        /// <summary>
        /// 初始化参数
        /// </summary>
        /// <param name="UnionParm"></param>
        /// <returns></returns>
        public int InitXddInfo(Km_UnionPayStrParm UnionParm)
        {
            // The flag is static, so once any instance initialises successfully, every later call
            // returns 1 without touching the native library, whatever SystemType is passed.
            if (InitFlag)
            {
                return 1;
            }
            else
            {
                // The comparison is exact and case-sensitive, so "cs" or a null SystemType falls
                // through to the BS path.
                if(UnionParm.SystemType == "CS")
                {
                    return InitXddInfoCS();
                }
                else
                {
                    return InitXddInfoBS();
                }
            }
        }

        /// <summary>
        /// 是否已经初始化
        /// </summary>
        static bool InitFlag = false;

        /// <summary>
        /// BS开发模式初始化
        /// </summary>
        /// <returns></returns>
        private int InitXddInfoBS()
        {
            try
            {
                // Builds a two-key object, serialises it with ConvertToJson, encrypts it and
                // reports it through MisToolReport; a native return of 0 is the only success.
                Dictionary<string, string> dic = new Dictionary<string, string>();
                dic.Add("misVersion", "2024.8.28.1");
                dic.Add("misToolInstall", "1");
                string sendJson = ConvertToJson(dic);
                sendJson = GetEncString3(sendJson);
                KM_XddLog.WriteLog("Init ERP:" + sendJson, "", null);
                int iResult = MisToolReport(sendJson);
                KM_XddLog.WriteLog("Init ERP Response:" + iResult.ToString(), "", null);
                if (iResult == 0)
                {
                    // Setting the flag makes InitXddInfo skip all later attempts; a nonzero return
                    // leaves it false, so the next call tries again.
                    InitFlag = true;
                    return 1;
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception ex)
            {
                // An exception whose message contains the export name is treated as success and
                // also sets the flag, so the report is not attempted again; any other exception is
                // logged and gives -1.
                if (ex.Message.Contains("MisToolReport"))
                {
                    InitFlag = true;
                    return 1;
                }
                else
                {
                    KM_XddLog.WriteLog("UnionPay", "Init ERP Error" + ex.Message, null);
                    return -1;
                }
            }
        }

        /// <summary>
        /// CS开发模式初始化
        /// </summary>
        /// <returns></returns>
        private int InitXddInfoCS()
        {
            try
            {
                // Reads key init of section UNIONPAY from kmjxc.ini in the startup folder; a
                // missing key yields the default empty string and so -1.
                Km_IniFile ini = new Km_IniFile(Application.StartupPath + "\\kmjxc.ini");
                string strinit = ini.ReadString("UNIONPAY", "init", "");

                if (strinit == "")
                {
                    KM_XddLog.WriteLog("INIT INFO IS NULL ", "", null);
                    return -1;
                }

                // The stored value must be JSON object text; anything that cannot become a JObject
                // throws, and the catch returns -1.
                JObject jObject = JsonConvert.DeserializeObject<JObject>(strinit);

                // JObject.Add throws if the key already exists, so an ini value that already holds
                // misVersion or misToolInstall ends in the catch with -1 rather than being
                // overwritten.
                jObject.Add("misVersion", "2024.8.28.1");
                jObject.Add("misToolInstall", "1");

                strinit = ConvertToJson(jObject);
                strinit = GetEncString3(strinit);

                KM_XddLog.WriteLog("Init ERP:" + strinit, "", null);

                // Unlike the BS path, the merged, encrypted settings go to InitErpInfo_e; only a
                // return of 0 sets the flag.
                int iResult = InitErpInfo_e(strinit);

                KM_XddLog.WriteLog("Init ERP Response:" + iResult.ToString(), "", null);

                if (iResult == 0)
                {
                    InitFlag = true;
                    return 1;
                }
                else
                {
                    return -1;
                }
            }
            catch (Exception e)
            {
                KM_XddLog.WriteLog("UnionPay", "Init ERP Error" + e.Message, null);
                return -1;
            }
        }

        /// <summary>
        /// 兼容控制类请求
        /// </summary>
        public int CtrlPost(string cmd, string content, out string ErrMsg)
        {
            // The out parameter is set first, so callers get an empty message on a nonzero code or
            // an exception.
            ErrMsg = "";
            // Logging happens before encryption, so the log holds the plain command and content.
            KM_XddLog.WriteLog("Request Cmd:" + cmd + " content:" + content, "", null);
            try
            {
                string cmdEncStr = GetEncString3(cmd);
                string contentEncStr = GetEncString3(content);

                UInt64 jsOut = 0;

                Int32 OutSize = 0;
                // Per the import's parameter notes, a timeout above 0 overrides the component
                // default for this call. On a 0 return the export has written the reply's native
                // address into jsOut and its size into OutSize.
                long result = (long)RegApiTrans_e(cmdEncStr, contentEncStr, 10000, ref jsOut, ref OutSize);

                if (result == 0)
                {
                    // The buffer gets one slot more than the reply size, leaving room for a
                    // terminator. For example, OutSize 40 gives a capacity and prefill of 41
                    // characters before StringCopy writes into it.
                    System.Text.StringBuilder buffer = new System.Text.StringBuilder(OutSize + 1);
                    buffer.Append(new string('中', (OutSize + 1)));

                    // The native result address is passed on at full width (32- or 64-bit process).
                    StringCopy(buffer, OutSize + 1, new IntPtr((long)jsOut), OutSize);

                    // The copied text is still encrypted and is decrypted before it is returned
                    // through ErrMsg.
                    ErrMsg = GetDecString2(buffer.ToString());
                }
                KM_XddLog.WriteLog(string.Format("Result Code:{0} Message:{1}", result, ErrMsg), "", null);

                // Nonzero native codes pass straight through unchanged; a caught exception returns
                // -1 as well.
                return (int)result;
            }
            catch (Exception e)
            {
                KM_XddLog.WriteLog("request ex:" + e.Message, "", null);
                return -1;
            }
        }

        /// <summary>
        /// 兼容二级管理端请求
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="content"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public int BussMgrCtrlPost(string cmd, string content, out string ErrMsg)
        {
            // Same steps as CtrlPost with the same timeout and reply handling; only the export
            // differs, BussMgrApiTrans_e instead of RegApiTrans_e.
            ErrMsg = "";
            KM_XddLog.WriteLog("Request Cmd:" + cmd + " content:" + content, "", null);
            try
            {
                string cmdEncStr = GetEncString3(cmd);
                string contentEncStr = GetEncString3(content);

                UInt64 jsOut = 0;

                Int32 OutSize = 0;
                long result = (long)BussMgrApiTrans_e(cmdEncStr, contentEncStr, 10000, ref jsOut, ref OutSize);

                if (result == 0)
                {
                    System.Text.StringBuilder buffer = new System.Text.StringBuilder(OutSize + 1);
                    buffer.Append(new string('中', (OutSize + 1)));

                    // The address is passed on at full width here too, in the same way as in CtrlPost.
                    StringCopy(buffer, OutSize + 1, new IntPtr((long)jsOut), OutSize);

                    // As in CtrlPost, ErrMsg is filled only when the code is 0 and otherwise stays
                    // empty.
                    ErrMsg = GetDecString2(buffer.ToString());
                }
                KM_XddLog.WriteLog(string.Format("Result Code:{0} Message:{1}", result, ErrMsg), "", null);

                return (int)result;
            }
            catch (Exception e)
            {
                KM_XddLog.WriteLog("request ex:" + e.Message, "", null);
                return -1;
            }
        }

        /// <summary>
        /// 获取加密字符串
        /// </summary>
        /// <param name="encString"></param>
        /// <returns></returns>
        private string GetEncString3(string encString)
        {
            string result = "";
            try
            {
                // EncString3 leaves the encrypted text in native memory and returns its address;
                // the text is read up to its terminating null, not by plLen.
                IntPtr pTr = new IntPtr();
                uint plLen = 0;

                KmEncHelpApi.EncString3(encString, out pTr, out plLen);
                result = Marshal.PtrToStringAnsi(pTr);

                // The native buffer is released only after PtrToStringAnsi has copied it into a
                // managed string.
                KmEncHelpApi.FreeMemory(pTr);
            }
            catch (Exception e)
            {
                // When encryption fails before a result is read, the empty string is returned and
                // callers go on with it.
                KM_XddLog.WriteLog("初始化控件出错 GetEncString3 " + e.Message, "", null);
                return result;
            }
            return result;
        }

        /// <summary>
        /// 获取解密字符串
        /// </summary>
        /// <param name="decString"></param>
        /// <returns></returns>
        private string GetDecString2(string decString)
        {
            string result = "";
            // A null input returns the empty string without calling the native decrypter.
            if (decString == null)
            {
                return result;
            }
            try
            {
                IntPtr pTr = new IntPtr();
                uint plLen = 0;

                // Mirrors GetEncString3: decrypt natively, copy the result as ANSI text up to its
                // null, then free the native buffer.
                KmEncHelpApi.DecString2(decString, out pTr, out plLen);

                result = Marshal.PtrToStringAnsi(pTr);

                KmEncHelpApi.FreeMemory(pTr);
            }
            catch (Exception e)
            {
                // The log includes the encrypted input alongside the error message.
                KM_XddLog.WriteLog("GetDecString2 ex :" + decString + " message:" + e.Message, "", null);
                return result;
            }
            return result;
        }

        /// <summary>
        /// 转json串
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private string ConvertToJson(object obj)
        {
            // Members whose value is null are left out of the JSON.
            var jsonSetting = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            };
            // Every whitespace character is removed after serialisation, including inside string
            // values: {"a":"x y"} becomes {"a":"xy"}.
            return Regex.Replace(JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.None, jsonSetting), @"\s", "");
        }
    }
}
