/*
 * Runs scan-code payments, refunds and their status queries against a bank's point-of-sale web
 * API, with a native SDK doing the key generation, encryption and signing. Each operation builds a
 * JSON payload with the scanned code or order numbers plus the configured GPS value, encrypts it
 * with the work key, signs the timestamp plus cipher text, and posts a plaintext envelope through
 * SendDataByPost. Before a payment or refund, CheckUserSetting loads merchant and terminal
 * settings from the INI file and, when needed, obtains a work key (AU011) or rotates it (AU012
 * then AU013). The query methods reuse the fields that the earlier pay or refund call loaded on
 * the same instance. Successful responses are decrypted with the same work key and copied into
 * UnionPayParm.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using System.Windows.Forms;
using Vallanor.Common;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Net;
using System.IO;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// Each Pay_ or Return_ method returns 1 on confirmed success, 0 when the outcome is pending or
    /// unknown, so the caller should query again, and -1 on failure with the reason left in
    /// UnionPayParm.msg.
    /// </summary>
    public class Km_UnionPayjh2 : Km_UnionPayClass
    {
        public static string UnionType = "JH2:建设银行线下收单接口5*Km_UnionPayjh2";
        /// <summary>
        /// A relative path, so the SDK library is resolved from wherever the process looks for
        /// native libraries, normally near the application.
        /// </summary>
        private const string dllPath = @"UnionDLL\CCBMisSdk.dll";

        /// <summary>
        /// Writes a new private key and public key as ANSI strings into the two caller-allocated
        /// buffers and returns 0 on success; each capacity passed must match its allocated size.
        /// </summary>
        [DllImport(dllPath, EntryPoint = "CCBMisSdk_PPKeyGen", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern int CCBMisSdk_PPKeyGen(IntPtr pOutput1, Int32 iOutCapacity1, IntPtr pOutput2, Int32 iOutCapacity2);

        /// <summary>
        /// Unwraps the "key" value returned by AU011 or AU012 with the private key whose public
        /// half was sent in that request.
        /// </summary>
        [DllImport(dllPath, EntryPoint = "CCBMisSdk_KeyDecrypt", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern int CCBMisSdk_KeyDecrypt(string pCipherKey, string pPrivKey, IntPtr pOutput, Int32 iOutCapacity);

        /// <summary>
        /// Signs a key-plus-timestamp block with a freshly generated private key during key
        /// rotation; the result travels in the authCode field.
        /// </summary>
        [DllImport(dllPath, EntryPoint = "CCBMisSdk_KeySign", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern int CCBMisSdk_KeySign(string pKey, string pPrivKey, IntPtr pOutput, Int32 iOutCapacity);

        /// <summary>
        /// Encrypts request payloads with the work key; GetCipher wraps it with a 2048-byte output
        /// buffer.
        /// </summary>
        [DllImport(dllPath, EntryPoint = "CCBMisSdk_DataEncrypt", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern int CCBMisSdk_DataEncrypt(string pData, string pKey, IntPtr pOutput, Int32 iOutCapacity);

        /// <summary>
        /// Decrypts the "data" field of responses with the same work key that encrypted the
        /// request.
        /// </summary>
        [DllImport(dllPath, EntryPoint = "CCBMisSdk_DataDecrypt", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern int CCBMisSdk_DataDecrypt(string pCipherData, string pKey, IntPtr pOutput, Int32 iOutCapacity);

        /// <summary>
        /// Produces the request signature from the work key; GetSign gives it only 128 bytes of
        /// output room.
        /// </summary>
        [DllImport(dllPath, EntryPoint = "CCBMisSdk_DataSign", CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern int CCBMisSdk_DataSign(string pData, string pKey, IntPtr pOutput, Int32 iOutCapacity);

        /// <summary>
        /// All settings for this interface live in the UNIONPAY section of kmjxc.ini beside the
        /// executable, including the stored keys and their expiry.
        /// </summary>
        private string IniFileStr = Application.StartupPath + "\\kmjxc.ini";

        private string mchtNo = "";
        private string termNo = "";
        private string authCode = "";
        /// <summary>
        /// Shared key for encrypting, signing and decrypting every transaction; loaded by
        /// CheckUserSetting and replaced by GetWorkKey or UpdateKey, which also write it to the INI
        /// file.
        /// </summary>
        private string workkey = "";
        /// <summary>
        /// Key pair from the last key exchange, kept in memory and persisted; new requests generate
        /// their own pairs rather than reusing these.
        /// </summary>
        private string prikey = "";
        private string pubkey = "";
        /// <summary>
        /// Sent unencrypted-inside-payload as "gps" with every transaction request;
        /// CheckUserSetting refuses to continue while it is blank.
        /// </summary>
        private string gps = "";

        public Km_UnionPayjh2()
        {
            // Labels and INI keys pair up by position, label i for key i, and both arrays go to
            // the settings dialog CheckUserSetting opens when a value is missing.
            str_name = new string[] { "商户编号", "终端编号", "授权码", "经纬度" };
            str_ini = new string[] { "jh2_mchtNo", "jh2_termNo", "jh2_authCode", "jh2_gps" };
        }

        /// <summary>
        /// PY001 payment: checks settings, asks the cashier to scan the customer's code, then posts
        /// the encrypted order and maps the reply to 1, 0 or -1.
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)
        {
            string Msg;
            // Also loads mchtNo, termNo, gps and workkey into fields and may fetch or rotate keys,
            // so every later step here depends on it succeeding.
            if (!CheckUserSetting(out Msg))
            {
                UnionPayParm.msg = Msg;
                return -1;
            }

            Km_UnionPaywayInfo paywayinfo = new Km_UnionPaywayInfo("N");
            paywayinfo.ShowDialog();
            // The dialog's trimmed result is the scanned payment code; an empty result is treated
            // as the cashier cancelling.
            string AuthNo = paywayinfo.Returns.Trim();
            if (AuthNo == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }
            string payOrderNo = NewPayOrderNo(0);
            // Inner payload before encryption has the form {"gps":..., "transData":{"qrCode":...,
            // "orderNo":..., "amt":...}}, with amt taken from SaleMoney's default string form.
            Dictionary<string, object> dic_data = new Dictionary<string, object>()
                {
                    {"gps",gps},
                };
            Dictionary<string, object> dic_t = new Dictionary<string, object>();
            dic_t.Add("qrCode", AuthNo);
            dic_t.Add("orderNo", payOrderNo);
            dic_t.Add("amt", UnionPayParm.SaleMoney.ToString());
            dic_data.Add("transData", dic_t);
            string content = Json.ToJson(dic_data);
            Km_Log.WriteLog("请求原文:" + content);
            // Returns an empty string if the SDK call fails; the request still goes out and the
            // server's reply decides the result.
            string encData = GetCipher(content);
            string send_timeStamp = talmenex.Helper.CommonHelper.ConvertDateTimeInt(DateTime.Now);
            // The signature covers the timestamp followed by the cipher text, in that order, and
            // the same timestamp is sent in the envelope so both can be checked together.
            string signature = GetSign(send_timeStamp + encData);
            // Only data is encrypted; txnCode selects the operation on the single endpoint, and
            // the merchant, terminal and timestamp fields stay readable.
            Dictionary<string, object> dic = new Dictionary<string, object>()
                {
                    {"txnCode","PY001"},
                    {"apiVer","1.2.0"},
                    {"mchtNo",mchtNo},
                    {"termNo",termNo},
                    {"timeStamp",send_timeStamp},
                    {"data",encData},
                    {"sign",signature}
                };
            content = Json.ToJson(dic);
            // Recorded before the network call so that a timeout or pending reply still leaves the
            // order number for Pay_Search to query.
            payparm.OrderNo = payOrderNo;
            payparm.PayType = NumPayType.Pay;
            string ReturnData;
            if (!SendDataByPost(content, out ReturnData))
            {
                // A timeout leaves the payment state unknown, so it returns 0 to make the caller
                // query; any other transport error is a plain failure.
                if (ReturnData == "请求超时")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "支付请求异常:" + ReturnData;
                    return -1;
                }
            }
            //返回结果
            JObject jsonObj = JsonConvert.DeserializeObject<JObject>(ReturnData);
            // On retCode "00" the reply's data field is cipher text under the work key; decrypting
            // it gives the transData block with the confirmed order number.
            if (jsonObj["retCode"].ToString() == "00")
            {
                string ecnData = DataDecrypt(jsonObj["data"].ToString());
                Km_Log.WriteLog("解密后内容:" + ecnData);
                JObject data_obj = JsonConvert.DeserializeObject<JObject>(ecnData);
                UnionPayParm.msg = "交易成功";
                UnionPayParm.CardNo = data_obj["transData"]["orderNo"].ToString();
                // transType may be absent, in which case GetPayMemo receives null and gives an
                // empty memo.
                UnionPayParm.PayMemo = GetPayMemo(data_obj["transData"]["transType"]?.ToString());
                Km_Log.WriteLog("Pay_Detail 交易成功！");
                return 1;
            }
            else if (jsonObj["retCode"].ToString() == "02")
            {
                return 0;
            }
            else
            {
                // Any other retCode is a final failure, reported with the server's retErrCode and
                // retErrMsg when present.
                UnionPayParm.msg = string.Format("消费失败 返回值:{0}描述:{1}", jsonObj["retErrCode"]?.ToString(), jsonObj["retErrMsg"]?.ToString());
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
        }

        /// <summary>
        /// QR001 query for the order number Pay_Detail stored in payparm. It skips
        /// CheckUserSetting, so it needs an earlier Pay_Detail on the same instance to have loaded
        /// the work key and terminal fields.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            Dictionary<string, object> dic_data = new Dictionary<string, object>()
                {
                    {"gps",gps},
                };
            Dictionary<string, object> dic_t = new Dictionary<string, object>();
            dic_t.Add("orderNo", payparm.OrderNo);
            dic_data.Add("transData", dic_t);
            string content = Json.ToJson(dic_data);
            Km_Log.WriteLog("请求原文:" + content);
            string encData = GetCipher(content);
            string send_timeStamp = talmenex.Helper.CommonHelper.ConvertDateTimeInt(DateTime.Now);
            string signature = GetSign(send_timeStamp + encData);
            Dictionary<string, object> dic = new Dictionary<string, object>()
                {
                    {"txnCode","QR001"},
                    {"apiVer","1.2.0"},
                    {"mchtNo",mchtNo},
                    {"termNo",termNo},
                    {"timeStamp",send_timeStamp},
                    {"data",encData},
                    {"sign",signature}
                };
            content = Json.ToJson(dic);
            string ReturnData;
            // Any transport failure, timeout or not, returns 0 so the caller keeps treating the
            // payment as unknown and can query again.
            if (!SendDataByPost(content, out ReturnData))
            {
                return 0;
            }
            //返回结果
            JObject jsonObj = JsonConvert.DeserializeObject<JObject>(ReturnData);
            if (jsonObj["retCode"].ToString() == "00")
            {
                JObject data_obj = JsonConvert.DeserializeObject<JObject>(DataDecrypt(jsonObj["data"].ToString()));
                // Here success depends on statusCode inside the decrypted data, not only on
                // retCode: "00" paid, "02" still pending, anything else failed.
                string statusCode = data_obj["transData"]["statusCode"].ToString();
                if (statusCode == "00")
                {
                    UnionPayParm.msg = "交易成功";
                    UnionPayParm.CardNo = data_obj["transData"]["orderNo"].ToString();
                    UnionPayParm.PayMemo = GetPayMemo(data_obj["transData"]["transType"]?.ToString());
                    Km_Log.WriteLog("Pay_Search 交易成功！");
                    return 1;
                }
                else if (statusCode == "02")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = string.Format("消费失败 返回值:{0}", statusCode);
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
            }
            else if (jsonObj["retCode"].ToString() == "02")
            {
                return 0;
            }
            else
            {
                UnionPayParm.msg = string.Format("消费失败 返回值:{0}描述:{1}", jsonObj["retErrCode"]?.ToString(), jsonObj["retErrMsg"]?.ToString());
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
        }

        /// <summary>
        /// RF001 refund: the scanned value is the original payment's order number and is sent as
        /// orderNo, while a newly generated number identifies this refund as numberId.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            string Msg;
            if (!CheckUserSetting(out Msg))
            {
                UnionPayParm.msg = Msg;
                return -1;
            }

            Km_UnionPaywayInfo paywayinfo = new Km_UnionPaywayInfo("N");
            paywayinfo.ShowDialog();
            string AuthNo = paywayinfo.Returns.Trim();
            if (AuthNo == "")
            {
                UnionPayParm.msg = "取消退货操作！";
                return -1;
            }
            string payOrderNo = NewPayOrderNo(0);
            Dictionary<string, object> dic_data = new Dictionary<string, object>()
                {
                    {"gps",gps},
                };
            Dictionary<string, object> dic_t = new Dictionary<string, object>();
            dic_t.Add("amt", UnionPayParm.SaleMoney.ToString());
            dic_t.Add("orderNo", AuthNo);
            dic_t.Add("numberId", payOrderNo);
            dic_data.Add("transData", dic_t);

            string content = Json.ToJson(dic_data);
            Km_Log.WriteLog("请求原文:" + content);
            string encData = GetCipher(content);
            string send_timeStamp = talmenex.Helper.CommonHelper.ConvertDateTimeInt(DateTime.Now);
            string signature = GetSign(send_timeStamp + encData);
            Dictionary<string, object> dic = new Dictionary<string, object>()
                {
                    {"txnCode","RF001"},
                    {"apiVer","1.2.0"},
                    {"mchtNo",mchtNo},
                    {"termNo",termNo},
                    {"timeStamp",send_timeStamp},
                    {"data",encData},
                    {"sign",signature}
                };
            content = Json.ToJson(dic);
            payparm.OrderNo = payOrderNo;
            // The original order number goes into ext1 and the refund number into OrderNo, the
            // pair Return_Search sends back as orderNo and numberId.
            payparm.ext1 = AuthNo;
            payparm.PayType = NumPayType.Return;
            string ReturnData;
            if (!SendDataByPost(content, out ReturnData))
            {
                // As with payment, a timeout returns 0 so the refund's state is settled by
                // Return_Search instead of being reported as failed.
                if (ReturnData == "请求超时")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款请求异常:" + ReturnData;
                    return -1;
                }
            }
            //返回结果
            JObject jsonObj = JsonConvert.DeserializeObject<JObject>(ReturnData);
            if (jsonObj["retCode"].ToString() == "00")
            {
                string ecnData = DataDecrypt(jsonObj["data"].ToString());
                Km_Log.WriteLog("解密后内容:" + ecnData);
                JObject data_obj = JsonConvert.DeserializeObject<JObject>(ecnData);
                UnionPayParm.msg = "退款成功";
                UnionPayParm.CardNo = data_obj["transData"]["orderNo"].ToString();
                Km_Log.WriteLog("Return_Detail 交易成功！");
                return 1;
            }
            else if (jsonObj["retCode"].ToString() == "02")
            {
                return 0;
            }
            else
            {
                UnionPayParm.msg = string.Format("退款失败 返回值:{0}描述:{1}", jsonObj["retErrCode"]?.ToString(), jsonObj["retErrMsg"]?.ToString());
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
        }

        /// <summary>
        /// QR003 refund query built from the ext1 and OrderNo values Return_Detail stored; like
        /// Pay_Search it relies on fields loaded by an earlier Return_Detail on this instance.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            Dictionary<string, object> dic_data = new Dictionary<string, object>()
                {
                    {"gps",gps},
                };
            Dictionary<string, object> dic_t = new Dictionary<string, object>();
            dic_t.Add("orderNo", payparm.ext1);
            dic_t.Add("numberId", payparm.OrderNo);
            dic_data.Add("transData", dic_t);
            string content = Json.ToJson(dic_data);
            Km_Log.WriteLog("请求原文:" + content);
            string encData = GetCipher(content);
            string send_timeStamp = talmenex.Helper.CommonHelper.ConvertDateTimeInt(DateTime.Now);
            string signature = GetSign(send_timeStamp + encData);
            Dictionary<string, object> dic = new Dictionary<string, object>()
                {
                    {"txnCode","QR003"},
                    {"apiVer","1.2.0"},
                    {"mchtNo",mchtNo},
                    {"termNo",termNo},
                    {"timeStamp",send_timeStamp},
                    {"data",encData},
                    {"sign",signature}
                };
            content = Json.ToJson(dic);
            string ReturnData;
            // Transport failure of any kind returns 0, leaving the refund open for another query.
            if (!SendDataByPost(content, out ReturnData))
            {
                return 0;
            }
            //返回结果
            JObject jsonObj = JsonConvert.DeserializeObject<JObject>(ReturnData);
            if (jsonObj["retCode"].ToString() == "00")
            {
                JObject data_obj = JsonConvert.DeserializeObject<JObject>(DataDecrypt(jsonObj["data"].ToString()));
                // statusCode "00" confirms the refund, "02" means still processing, and other
                // values are final failures.
                string statusCode = data_obj["transData"]["statusCode"].ToString();
                if (statusCode == "00")
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = data_obj["transData"]["orderNo"].ToString();
                    Km_Log.WriteLog("Return_Search 交易成功！");
                    return 1;
                }
                else if (statusCode == "02")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = string.Format("退款失败 返回值:{0}", statusCode);
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
            }
            else if (jsonObj["retCode"].ToString() == "02")
            {
                return 0;
            }
            else
            {
                UnionPayParm.msg = string.Format("退款失败 返回值:{0}描述:{1}", jsonObj["retErrCode"]?.ToString(), jsonObj["retErrMsg"]?.ToString());
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
        }

        /// <summary>
        /// Maps the transType codes "2" to "6" to payment-method names for PayMemo; null or any
        /// other code gives an empty string.
        /// </summary>
        private string GetPayMemo(string v)
        {
            string name_str = "";
            switch (v)
            {
                case "2":
                    name_str = "支付宝";
                    break;
                case "3":
                    name_str = "微信";
                    break;
                case "4":
                    name_str = "龙支付";
                    break;
                case "5":
                    name_str = "银联";
                    break;
                case "6":
                    name_str = "数币";
                    break;
                default:
                    break;
            }
            return name_str;
        }

        /// <summary>
        /// Signs with the work key into a 128-byte unmanaged buffer; on a nonzero SDK return it
        /// logs the code plus whatever text the buffer holds and returns an empty signature.
        /// </summary>
        private string GetSign(string Content)
        {
            IntPtr ptr = Marshal.AllocHGlobal(128);
            int ret = CCBMisSdk_DataSign(Content, workkey, ptr, 128);
            if (ret != 0)
            {
                Km_Log.WriteLog("CCBMisSdk_DataSign() error " + ret.ToString() + Marshal.PtrToStringAnsi(ptr));
                Marshal.FreeHGlobal(ptr);
                return "";
            }
            string Cipher = Marshal.PtrToStringAnsi(ptr);
            Marshal.FreeHGlobal(ptr);
            return Cipher;
        }

        /// <summary>
        /// Same pattern as GetSign with a 2048-byte buffer, so the cipher text the SDK can return
        /// is limited to what fits in that capacity.
        /// </summary>
        private string GetCipher(string Content)
        {
            IntPtr ptr = Marshal.AllocHGlobal(2048);
            int ret = CCBMisSdk_DataEncrypt(Content, workkey, ptr, 2048);
            if (ret != 0)
            {
                Km_Log.WriteLog("CCBMisSdk_DataEncrypt() error " + ret.ToString() + Marshal.PtrToStringAnsi(ptr));
                Marshal.FreeHGlobal(ptr);
                return "";
            }
            string Cipher = Marshal.PtrToStringAnsi(ptr);
            Marshal.FreeHGlobal(ptr);
            return Cipher;
        }

        /// <summary>
        /// Decrypts response data with the work key; a nonzero SDK return is logged and yields an
        /// empty string, which the callers then parse.
        /// </summary>
        private string DataDecrypt(string Content)
        {
            IntPtr ptr = Marshal.AllocHGlobal(2048);
            int ret = CCBMisSdk_DataDecrypt(Content, workkey, ptr, 2048);
            if (ret != 0)
            {
                Km_Log.WriteLog("CCBMisSdk_DataDecrypt() error " + ret.ToString());
                Marshal.FreeHGlobal(ptr);
                return "";
            }
            string Cipher = Marshal.PtrToStringAnsi(ptr);
            Marshal.FreeHGlobal(ptr);
            return Cipher;
        }

        /// <summary>
        /// Loads settings into fields and makes sure a current work key exists. Returns false with
        /// Msg set when configuration is incomplete or a key exchange fails.
        /// </summary>
        private bool CheckUserSetting(out string Msg)
        {
            Msg = "";
            Km_IniFile myInifile = new Km_IniFile(IniFileStr);
            mchtNo = myInifile.ReadString("UNIONPAY", "jh2_mchtNo", "");
            termNo = myInifile.ReadString("UNIONPAY", "jh2_termNo", "");
            authCode = myInifile.ReadString("UNIONPAY", "jh2_authCode", "");
            authCode = myInifile.ReadString("UNIONPAY", "jh2_authCode", "");
            gps = myInifile.ReadString("UNIONPAY", "jh2_gps", "");
            // If any of the four required values is blank the settings dialog opens, and the
            // current operation fails regardless of what is entered so the cashier retries with
            // the saved values.
            if (string.IsNullOrEmpty(mchtNo) || string.IsNullOrEmpty(termNo) || string.IsNullOrEmpty(authCode) || string.IsNullOrEmpty(gps))
            {
                Km_UnionPayMsgInfo setting = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini);
                setting.ShowDialog();
                Msg = "请在接口配置完成后重试";
                return false;
            }
            // No stored work key means this terminal has not exchanged keys yet, so a full AU011
            // exchange runs.
            workkey = myInifile.ReadString("UNIONPAY", "jh2_workkey", "");
            if (workkey == "")
            {
                if (!GetWorkKey(out Msg))
                    return false;
            }
            // Dates are compared as yyyyMMdd integers, which order the same way as the dates
            // because year, then month, then day occupy the digits from the left; a stored expiry
            // smaller than today's value triggers rotation.
            int validate = int.Parse(myInifile.ReadString("UNIONPAY", "jh2_validate", "20230701"));
            if (validate < int.Parse(DateTime.Now.ToString("yyyyMMdd")))
            {
                prikey = myInifile.ReadString("UNIONPAY", "jh2_prikey", "");
                pubkey = myInifile.ReadString("UNIONPAY", "jh2_pubkey", "");
                if (!UpdateKey(out Msg))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// AU011 first key exchange: generates a key pair, sends the public key with the configured
        /// authCode, unwraps the returned work key with the private key and persists everything
        /// with a seven-day expiry.
        /// </summary>
        private bool GetWorkKey(out string Msg)
        {
            Msg = "";
            try
            {
                IntPtr prikeyPtr = Marshal.AllocHGlobal(512);
                IntPtr pubkeyPtr = Marshal.AllocHGlobal(512);
                if (prikeyPtr == IntPtr.Zero || pubkeyPtr == IntPtr.Zero)
                {
                    Msg = "Marshal.AllocHGloba error";
                    return false;
                }
                int ret = CCBMisSdk_PPKeyGen(prikeyPtr, 512, pubkeyPtr, 512);
                if (ret != 0)
                {
                    Km_Log.WriteLog(string.Format("CCBMisSdk_PPKeyGen error [{0}][{1}]", ret, prikeyPtr));
                    Marshal.FreeHGlobal(prikeyPtr);
                    Marshal.FreeHGlobal(pubkeyPtr);
                    Msg = "生成秘钥失败，返回码:" + ret.ToString();
                    return false;
                }
                // These locals shadow the prikey and pubkey fields, which is why the fields are
                // set through this. further down.
                string prikey = Marshal.PtrToStringAnsi(prikeyPtr);
                string pubkey = Marshal.PtrToStringAnsi(pubkeyPtr);
                Marshal.FreeHGlobal(prikeyPtr);
                Marshal.FreeHGlobal(pubkeyPtr);
                // This request is neither encrypted nor signed, because no work key exists yet;
                // the authCode from settings authenticates it.
                Dictionary<string, object> dic = new Dictionary<string, object>();
                dic.Add("txnCode", "AU011");
                dic.Add("apiVer", "1.2.0");
                dic.Add("mchtNo", mchtNo);
                dic.Add("termNo", termNo);
                dic.Add("authCode", authCode);
                dic.Add("publicKey", pubkey);
                dic.Add("timeStamp", talmenex.Helper.CommonHelper.ConvertDateTimeInt(DateTime.Now));
                string content = Json.ToJson(dic);
                if (!SendDataByPost(content, out string ReturnData))
                {
                    Msg = "下载秘钥，请联系管理员";
                    return false;
                }
                JObject jsonObj = JsonConvert.DeserializeObject<JObject>(ReturnData);
                IntPtr dataPtr = Marshal.AllocHGlobal(256);
                // The returned key is decrypted with the private key generated above into a
                // 256-byte buffer.
                ret = CCBMisSdk_KeyDecrypt(jsonObj["key"].ToString(), prikey, dataPtr, 256);
                if (ret != 0)
                {
                    Msg = "工作秘钥解密失败 返回码" + ret.ToString();
                    return false;
                }
                string key = Marshal.PtrToStringAnsi(dataPtr);
                Km_IniFile myInifile = new Km_IniFile(IniFileStr);
                myInifile.WriteString("UNIONPAY", "jh2_workkey", key);
                myInifile.WriteString("UNIONPAY", "jh2_pubkey", pubkey);
                myInifile.WriteString("UNIONPAY", "jh2_prikey", prikey);
                // AddDays works on the calendar, so the expiry rolls correctly across month and
                // year ends before being stored as yyyyMMdd.
                myInifile.WriteString("UNIONPAY", "jh2_validate", DateTime.Now.AddDays(7).ToString("yyyyMMdd"));
                workkey = key;
                this.prikey = prikey;
                this.pubkey = pubkey;
                Km_Log.WriteLog("获得工作秘钥成功");
                Km_Log.WriteLog("获得私钥成功");
                Km_Log.WriteLog("获得公钥:" + pubkey);
                return true;
            }
            catch (Exception e)
            {
                Km_Log.WriteLog("获得工作秘钥异常:" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// AU012 key rotation: generates a new key pair, proves possession of the current work key
        /// by signing it with the new private key, and receives a new work key wrapped for that
        /// pair.
        /// </summary>
        private bool UpdateKey(out string Msg)
        {
            Msg = "";
            IntPtr prikeyPtr = Marshal.AllocHGlobal(512);
            IntPtr pubkeyPtr = Marshal.AllocHGlobal(512);
            if (prikeyPtr == IntPtr.Zero || pubkeyPtr == IntPtr.Zero)
            {
                Msg = "Marshal.AllocHGloba error";
                return false;
            }
            int ret = CCBMisSdk_PPKeyGen(prikeyPtr, 512, pubkeyPtr, 512);
            if (ret != 0)
            {
                Km_Log.WriteLog(string.Format("CCBMisSdk_PPKeyGen error [{0}][{1}]", ret, prikeyPtr));
                Marshal.FreeHGlobal(prikeyPtr);
                Marshal.FreeHGlobal(pubkeyPtr);
                Msg = "生成秘钥失败，返回码:" + ret.ToString();
                return false;
            }
            string newprikey = Marshal.PtrToStringAnsi(prikeyPtr);
            string newpubkey = Marshal.PtrToStringAnsi(pubkeyPtr);
            Marshal.FreeHGlobal(prikeyPtr);
            Marshal.FreeHGlobal(pubkeyPtr);
            string timeStamp = talmenex.Helper.CommonHelper.ConvertDateTimeInt(DateTime.Now);
            // The old work key followed by the timestamp is signed, and that same timestamp is
            // sent in the request so the signature can be checked against it.
            string signBlock = workkey + timeStamp;
            Km_Log.WriteLog("更新秘钥 timeStamp:" + timeStamp);
            IntPtr signPtr = Marshal.AllocHGlobal(512);
            ret = CCBMisSdk_KeySign(signBlock, newprikey, signPtr, 512);
            if (ret != 0)
            {
                Km_Log.WriteLog("更新秘钥 异常:" + ret.ToString() + prikeyPtr);
                Marshal.FreeHGlobal(signPtr);
                Msg = "生成秘钥失败，返回码:" + ret.ToString();
                return false;
            }
            string signStr = Marshal.PtrToStringAnsi(signPtr);
            Marshal.FreeHGlobal(signPtr);
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("txnCode", "AU012");
            dic.Add("apiVer", "1.2.0");
            dic.Add("mchtNo", mchtNo);
            dic.Add("termNo", termNo);
            // The signature is carried in the authCode field instead of the configured
            // authorization code.
            dic.Add("authCode", signStr);
            dic.Add("publicKey", newpubkey);
            dic.Add("timeStamp", timeStamp);
            string content = Json.ToJson(dic);
            if (!SendDataByPost(content, out string ReturnData))
            {
                Msg = "更新秘钥异常，请联系管理员";
                return false;
            }
            JObject jsonObj = JsonConvert.DeserializeObject<JObject>(ReturnData);
            // A reply without a key field stops the rotation before anything is written, so the
            // old work key and expiry stay in place.
            if (jsonObj?["key"] == null)
            {
                Km_Log.WriteLog("更新秘钥 接口返回异常:" + ReturnData);
                Msg = "更新秘钥异常，请联系管理员";
                return false;
            }
            IntPtr dataPtr = Marshal.AllocHGlobal(256);
            ret = CCBMisSdk_KeyDecrypt(jsonObj["key"].ToString(), newprikey, dataPtr, 256);
            if (ret != 0)
            {
                Msg = "工作秘钥解密失败 返回码" + ret.ToString();
                return false;
            }
            string key = Marshal.PtrToStringAnsi(dataPtr);
            // AU013 confirms the new key, tried up to three times and stopping at the first
            // success; the saving steps below run whatever the outcome.
            for (int i = 1; i <= 3; i++)
            {
                if (AU013(key)) break;
            }
            // Persisting the new key, pair and a seven-day expiry means the next CheckUserSetting
            // skips rotation until that date passes.
            Km_IniFile myInifile = new Km_IniFile(IniFileStr);
            myInifile.WriteString("UNIONPAY", "jh2_workkey", key);
            myInifile.WriteString("UNIONPAY", "jh2_pubkey", newpubkey);
            myInifile.WriteString("UNIONPAY", "jh2_prikey", newprikey);
            myInifile.WriteString("UNIONPAY", "jh2_validate", DateTime.Now.AddDays(7).ToString("yyyyMMdd"));
            workkey = key;
            prikey = newprikey;
            pubkey = newpubkey;
            Km_Log.WriteLog("获得工作秘钥成功");
            Km_Log.WriteLog("获得私钥成功");
            Km_Log.WriteLog("获得公钥:" + newpubkey);
            return true;
        }

        /// <summary>
        /// AU013 confirmation: generates yet another key pair, signs the new work key plus a
        /// timestamp with its private key, and reports whether the server answered retCode "00".
        /// </summary>
        private bool AU013(string newKey)
        {
            IntPtr prikeyPtr = Marshal.AllocHGlobal(512);
            IntPtr pubkeyPtr = Marshal.AllocHGlobal(512);
            if (prikeyPtr == IntPtr.Zero || pubkeyPtr == IntPtr.Zero)
            {
                Km_Log.WriteLog("确认更新秘钥 异常:" + "Marshal.AllocHGloba error");
                return false;
            }
            int ret = CCBMisSdk_PPKeyGen(prikeyPtr, 512, pubkeyPtr, 512);
            if (ret != 0)
            {
                Km_Log.WriteLog("确认更新秘钥 生成秘钥异常:" + ret.ToString());
                Marshal.FreeHGlobal(prikeyPtr);
                Marshal.FreeHGlobal(pubkeyPtr);
                return false;
            }
            string newprikey = Marshal.PtrToStringAnsi(prikeyPtr);
            string newpubkey = Marshal.PtrToStringAnsi(pubkeyPtr);
            Marshal.FreeHGlobal(prikeyPtr);
            Marshal.FreeHGlobal(pubkeyPtr);
            string timeStamp = talmenex.Helper.CommonHelper.ConvertDateTimeInt(DateTime.Now);
            // Unlike AU012, the signed block starts with the new work key, so the server can tell
            // the terminal has received it.
            string signBlock = newKey + timeStamp;
            Km_Log.WriteLog("确认更新秘钥 timeStamp:" + timeStamp);
            IntPtr signPtr = Marshal.AllocHGlobal(512);
            ret = CCBMisSdk_KeySign(signBlock, newprikey, signPtr, 512);
            if (ret != 0)
            {
                Km_Log.WriteLog("确认更新秘钥 生成签名异常:" + ret.ToString());
                Marshal.FreeHGlobal(signPtr);
                return false;
            }
            string signStr = Marshal.PtrToStringAnsi(signPtr);
            Marshal.FreeHGlobal(signPtr);
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("txnCode", "AU013");
            dic.Add("apiVer", "1.2.0");
            dic.Add("mchtNo", mchtNo);
            dic.Add("termNo", termNo);
            dic.Add("authCode", signStr);
            dic.Add("publicKey", newpubkey);
            dic.Add("timeStamp", timeStamp);
            string content = Json.ToJson(dic);
            // A transport failure is logged and counted as one failed attempt by the retry loop in
            // UpdateKey.
            if (!SendDataByPost(content, out string ReturnData))
            {
                Km_Log.WriteLog("确认更新秘钥 接口返回异常:" + ReturnData);
                return false;
            }
            JObject jsonObj = JsonConvert.DeserializeObject<JObject>(ReturnData);
            // Throws if the reply has no retCode, which ends the retry loop in UpdateKey through
            // the exception.
            return jsonObj["retCode"].ToString().Equals("00");
        }

        /// <summary>
        /// Every call to this API goes through this one endpoint ([UNIONPAY] jh2_url, the bank's
        /// address by default). The txnCode field in the body selects the operation.
        /// </summary>
        private bool SendDataByPost(string content, out string Msg)
        {
            Msg = "";
            try
            {
                // The address is read from the INI file on every call, so a changed jh2_url takes
                // effect without restarting.
                string HttpAddress = new Km_IniFile(IniFileStr).ReadString("UNIONPAY", "jh2_url", "https://smartpos.ccb.com/mis/misapi");
                Km_Log.WriteLog("请求地址" + HttpAddress + " 内容" + content);
                HttpWebRequest wReq = (HttpWebRequest)WebRequest.Create(HttpAddress);
                // 20000 ms, 20 seconds, covers both opening the request stream and waiting for the
                // response.
                wReq.Timeout = 20000;// 请求超时时间
                wReq.ContentType = "application/json; charset=UTF-8";
                wReq.Accept = "application/json; charset=UTF-8";
                wReq.Method = "POST";
                Stream nReqStream = wReq.GetRequestStream();
                // The envelope is sent as UTF-8 bytes, matching the declared charset.
                byte[] buffer = Encoding.UTF8.GetBytes(content);
                nReqStream.Write(buffer, 0, buffer.Length);
                nReqStream.Close();
                // An HTTP error status makes GetResponse throw a WebException, which lands in the
                // handler below instead of returning a body.
                Stream myResponseStream = wReq.GetResponse().GetResponseStream();
                StreamReader nStreamRd = new StreamReader(myResponseStream, Encoding.UTF8);
                // The whole response body is returned unparsed; callers deserialize it and read
                // retCode themselves.
                string returnStr = nStreamRd.ReadToEnd();
                myResponseStream.Close();
                nStreamRd.Close();
                Msg = returnStr;
                Km_Log.WriteLog("返回结果:" + Msg);
                return true;
            }
            catch (WebException e)
            {
                // Only WebException is handled here; other exceptions reach the caller.
                Km_Log.WriteLog("调用异常:" + e.Message);
                Msg = e.Message;
                if (e.Status == WebExceptionStatus.Timeout)
                {
                    // The timeout is reported with this fixed text, which Pay_Detail and
                    // Return_Detail compare against to return 0 rather than -1.
                    Msg = "请求超时";
                }
                return false;
            }
        }
    }
}
