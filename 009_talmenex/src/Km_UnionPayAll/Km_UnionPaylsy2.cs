/*
 * Runs scan-to-pay, refund and status-query requests for one payment gateway, using a native
 * SM2/SM3/SM4 crypto DLL. Each operation builds a dictionary of business fields and passes it to
 * GetRequestStr. That method signs the JSON with the merchant private key file, encrypts {sign,
 * body} into a CMS envelope for the platform certificate, and wraps the ciphertext in an outer
 * JSON request that is posted over HTTP. Each reply is checked at gate level first. DecryptData
 * then decrypts businessContext and VerifySign checks the platform signature before tradeStatus is
 * read. CheckUserSetting loads the INI settings into instance fields, and the query methods never
 * call it, so they depend on an earlier Pay_Detail or Return_Detail on the same instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Vallanor.Common;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// 乐收银移动收单支付接口(2.0)
    /// </summary>
    public class Km_UnionPaylsy2 : Km_UnionPayClass
    {
        /// <summary>
        /// Registration string for this interface; the part after the asterisk matches this class
        /// name.
        /// </summary>
        public static string UnionType = "LSY2:乐收银移动收单接口5*Km_UnionPaylsy2";

        #region  API接口Dll函数声明

        //memo0:返回值，若正数则为成功，否则为失败和错误信息

        //memo2:算法用于生成签名值的字符串
        private const string pszAlgorithm = "SM2";

        //摘要算法字符串
        private const string pszHashAlg = "SM3";

        //非对称加密算法字符串 
        private const string pszEncryptAlgorithm = "SM2";

        //对称加密算法字符串   
        private const string pszSymEncAlg = "SM4";

        /// <summary>
        /// The path is relative. GetRequestStr checks for it under Application.StartupPath before
        /// the first native call, so a missing DLL becomes a readable message rather than a failed
        /// P/Invoke.
        /// </summary>
        private const string DllName = "UnionDLL\\SADK.CMBC.x86.dll";

        //初始化
        [DllImport(DllName, EntryPoint = "Initialize")]
        static extern int Initialize();

        //关闭
        [DllImport(DllName, EntryPoint = "Uninitialize")]
        static extern int Uninitialize();

        //签名
        [DllImport(DllName, EntryPoint = "SignData_PKCS1")]
        static extern int SignData_PKCS1(
          string pszAlgorithm, //签名算法，填写SM2
          byte[] pbySourceData, // 待签名的数据
          int nSourceSize, //待签名的数据长度
          string pszPFXFilePath, //签名私钥文件的路径（绝对路径）
          string pszPFXPassword, //签名私钥文件的保护口令
          string pszHashAlg, //摘要算法，填写SM3
          ref IntPtr ppszBase64PKCS1Signature);//输出，签名后base64的数据指针

        //签名验证
        [DllImport(DllName, EntryPoint = "VerifyDataSignature_PKCS1")]
        static extern int VerifyDataSignature_PKCS1(
          string pszAlgorithm,
          byte[] pbySourceData,
          int nSourceSize,
          string pszBase64CertContent,
          string pszHashAlg,
          string pszBase64PKCS1Signature);

        //设置zValue值，1表示转换为zValue值，0表示为原始数据
        [DllImport(DllName, EntryPoint = "SetZvalueFlag")]
        public static extern int SetZvalueFlag(int IsWithZValue);

        //加密
        [DllImport(DllName, EntryPoint = "EncryptDataToCMSEnvelope")]
        static extern int EncryptDataToCMSEnvelope(
            string pszAlgorithm,//非对称加密的算法，填写SM2
            byte[] pbyPlainData,//待加密的原始数据
            int nPlainDataSize,//原始数据长度
            string pszBase64CertContent,//公钥证书（x509）Base64编码的字符串
            string pszSymEncAlg,//对称加密算法，填写SM4
            ref IntPtr ppszBase64CMSEnvelope);//输出，返回base64的密文数据指针


        //解密
        [DllImport(DllName, EntryPoint = "DecryptDataFromCMSEnvelope")]
        public static extern int DecryptDataFromCMSEnvelope(
            string pszAlgorithm,//非对称解密的算法,填写SM2
            string pszBase64CMSEnvelope,//待解密的数据base64编码的密文字符串
            string pszPFXFilePath,//解密私钥文件的路径（绝对路径）
            string pszPFXPassword,// 解密私钥文件的保护口令
            ref IntPtr ppbyPlainData,//输出，解密后原文的指针。不需要释放。
            ref int pnPlainDataSize);//输出，解密后的数据长度

        //释放内存
        [DllImport(DllName, EntryPoint = "FreeMemory")]
        public static extern void FreeMemory(IntPtr ptrBuf);

        #endregion 

        /// <summary>
        /// Static, so one value is shared by every instance. GetRequestStr runs Initialize and
        /// SetZvalueFlag(1) whenever it reads false.
        /// </summary>
        static bool InitFlag = false;
        /// <summary>
        /// The fields from here to pubKeyPath are filled by CheckUserSetting from the UNIONPAY
        /// section. Pay_Search and Return_Search read them without reloading.
        /// </summary>
        string platformId = "";
        string merchantNo = "";
        string merPriPath = "";
        string merPriPwd = "";
        /// <summary>
        /// Holds the Base64 DER form of the platform certificate. It is loaded only while empty and
        /// then reused. It is cleared when the settings dialog opens, so the certificate is read
        /// again from the saved path on the next check.
        /// </summary>
        string platPubKey = "";
        string pubKeyPath = "";
        /// <summary>
        /// The INI file path that CheckUserSetting reads and that the settings dialog is given to
        /// write.
        /// </summary>
        private readonly string IniFileStr = Application.StartupPath + "\\" + "kmjxc.ini";
        /// <summary>
        /// This default only survives until CheckUserSetting, which replaces it with the INI value
        /// even when that value is empty.
        /// </summary>
        private string url_base = "https://wxpay.cmbc.com.cn/mobilePlatform";    // 联调环境

        /// <summary>
        /// The three arrays are parallel: index i gives the dialog label, the INI key in section
        /// UNIONPAY and the input hint for one setting.
        /// </summary>
        public Km_UnionPaylsy2()
        {

            str_name = new string[6] { "接口地址", "平台编号", "商户号", "签名证书路径", "签名证书密码", "平台公钥证书路径" };
            str_ini = new string[6] { "lsy2_url", "lsy2_platformId", "lsy2_merchantNo", "lsy2_PriKey", "lsy2_PriPwd", "lsy2_pubKeyPath" };
            str_Desc = new string[6] { "请填写支付方提供的接口地址,如https://wxpay.cmbc.com.cn/mobilePlatform", "请填写支付方提供的平台编号", "请填写支付方提供的商户号", "请填写支付方提供的签名证书路径（后缀.sm2的文件）", "请填写支付方提供的签名证书密码", "请填写支付方提供的平台公钥路径（后缀.cer文件）" };
            funType = "5";
            AcceptFlag = false;
        }


        #region 读取用户配置信息
        /// <summary>
        /// 读取用户配置信息
        /// </summary>
        /// <returns></returns>
        private bool CheckUserSetting()
        {
            //获取INI文件路径 
            Km_IniFile myIni = new Km_IniFile(this.IniFileStr);
            platformId = myIni.ReadString("UNIONPAY", "lsy2_platformId", "");
            merchantNo = myIni.ReadString("UNIONPAY", "lsy2_merchantNo", "");
            merPriPath = myIni.ReadString("UNIONPAY", "lsy2_PriKey", "");
            merPriPwd = myIni.ReadString("UNIONPAY", "lsy2_PriPwd", "");
            pubKeyPath = myIni.ReadString("UNIONPAY", "lsy2_pubKeyPath", "");
            // lsy2_url is not among the required fields checked below, so an empty value here
            // leaves url_base empty.
            url_base = myIni.ReadString("UNIONPAY", "lsy2_url", "");    // 联调环境

            // If any required setting is missing, the dialog opens on the same keys. The call
            // still fails, so the user saves the settings and then repeats the operation.
            if (string.IsNullOrEmpty(platformId) || string.IsNullOrEmpty(merchantNo) || string.IsNullOrEmpty(merPriPath) || string.IsNullOrEmpty(merPriPwd) || string.IsNullOrEmpty(pubKeyPath))
            {
                Km_UnionPayMsgInfo msgDic = new Km_UnionPayMsgInfo(this.UnionPayParm, this.IniFileStr,
                    str_name, str_ini, "", str_Desc);
                msgDic.ShowDialog();
                // Forces the certificate to be reloaded next time, because the dialog may have
                // changed pubKeyPath.
                platPubKey = "";
                UnionPayParm.msg = "请在接口配置完成后重试";
                return false;
            }
            if (platPubKey == "")
            {
                try
                {
                    // Loads the .cer file. Export(Cert) yields the DER bytes, and their Base64
                    // string is what the native encrypt and verify calls take as
                    // pszBase64CertContent.
                    var cer = new X509Certificate2(pubKeyPath);
                    platPubKey = Convert.ToBase64String(cer.Export(X509ContentType.Cert));
                }
                catch (Exception Exp)
                {
                    UnionPayParm.msg = "公钥证书读取异常，请检查证书配置";
                    Km_Log.WriteLog("读取证书失败:" + Exp.Message, "", null);
                    return false;
                }
            }

            return true;

        }
        #endregion

        #region 消费交易

        /// <summary>
        /// Validates settings, reads a scan code from a dialog, sends a payment request, and maps
        /// the reply to 1 (paid), 0 (pending or unknown, to be resolved by Pay_Search) or -1
        /// (failed, reason in UnionPayParm.msg).
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)
        {   //LSY2 Km_UnionPaylsy2
            if (!CheckUserSetting())
            {
                return -1;
            }

            Km_UnionPaywayInfo kmbankinfo = new Km_UnionPaywayInfo("N");
            kmbankinfo.ShowDialog();
            // An empty or cancelled dialog entry is treated as the user aborting the sale.
            string ScanCode = kmbankinfo.Returns.Trim();
            if (ScanCode == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }
            // GetPayWay classifies the scanned code. The switch turns that label into the trade
            // type, and any label other than the two listed uses the third type.
            UnionPayParm.PayMemo = GetPayWay(ScanCode);
            string selectTradeType = ""; //支付场景类型,用于标识本次支付场景类型; 
            switch (UnionPayParm.PayMemo)
            {
                case "支付宝":
                    selectTradeType = "API_ZFBSCAN";  //API_ZFBSCAN:支付宝主扫
                    break;
                case "微信":
                    selectTradeType = "API_WXSCAN";  //API_WXSCAN:微信主扫
                    break;
                default:
                    selectTradeType = "API_CMBCSCAN";
                    break;
            }
            // One sequence number has three uses: mchSeqNo as is, merchantSeq with platformId
            // prefixed (platformId P01 and sequence 123 give P01123), and merchantSeq of the outer
            // envelope.
            string merchantSeq = NewPayOrderNo(1);
            //3.2构建发送的body字段,并添加到请求参数中
            Dictionary<string, string> bodyDic = new Dictionary<string, string>();
            bodyDic.Add("platformId", platformId);
            bodyDic.Add("merchantNo", merchantNo);
            bodyDic.Add("selectTradeType", selectTradeType);
            // Converts the sale amount to minor units by multiplying by 100 before formatting it
            // as text.
            bodyDic.Add("amount", (UnionPayParm.SaleMoney * 100).ToString());
            bodyDic.Add("orderInfo", "单号:" + merchantSeq);
            bodyDic.Add("merchantSeq", platformId + merchantSeq);
            bodyDic.Add("mchSeqNo", merchantSeq);
            // transDate and transTime come from two separate DateTime.Now reads. GetRequestStr
            // stamps the outer request again with its own time.
            bodyDic.Add("transDate", DateTime.Now.ToString("yyyyMMdd"));
            bodyDic.Add("transTime", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            // The scan code travels in remark as Base64 of its UTF-8 bytes.
            bodyDic.Add("remark", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(ScanCode)));
            bodyDic.Add("termIP", Client_ip);
            bodyDic.Add("notifyurl", "NO_NOTIFY");
            string Request;
            // On failure, Request holds the error text instead of the request JSON.
            if (!GetRequestStr(bodyDic, merchantSeq, out Request))
            {
                UnionPayParm.msg = Request;
                return -1;
            }
            // The identifiers are stored before the HTTP call, so Pay_Search can still query a
            // sale whose request timed out or got no reply.
            payparm.OrderNo = platformId + merchantSeq;
            payparm.ext1 = merchantSeq;
            payparm.PayType = NumPayType.Pay;
            //4.3发起交易
            var url = url_base + "/appserver/lcbpPay.do";
            string ResponseStr = "";
            // A transport failure returns 0 instead of -1, so the caller queries the result rather
            // than treating a possibly charged sale as failed.
            if (!talmenex.Helper.CommonHelper.HttpByC("POST", url, "application/json", 30000, Request, out ResponseStr))
            {
                return 0;
            }
            JObject O = (JObject)JsonConvert.DeserializeObject(ResponseStr);
            // gateReturnType E fails with the gate code and message, and R means pending. Any
            // other value goes on to decryption of businessContext.
            if (O["gateReturnType"].ToString() == "E")   // 外围处理失败
            {
                UnionPayParm.msg = "支付失败:返回码" + O["gateReturnCode"]?.ToString() + "描述:" + O["gateReturnMessage"]?.ToString();
                Km_Log.WriteLog("Pay_Detail 支付失败！ " + UnionPayParm.msg, "", null);
                return -1;
            }
            else if (O["gateReturnType"].ToString() == "R")
            {
                return 0;
            }  //  返回 S成功

            // DecryptData returns an empty string both when decryption fails and when the platform
            // signature does not verify.
            ResponseStr = DecryptData(O["businessContext"].ToString());
            if (ResponseStr == "")
            {
                UnionPayParm.msg = "解密返回内容失败，请联系管理员";
                return -1;
            }
            // The decrypted JSON is {sign, body}, and body is itself a JSON string, so it is
            // parsed a second time to reach tradeStatus.
            O = (JObject)JsonConvert.DeserializeObject(ResponseStr);
            O = (JObject)JsonConvert.DeserializeObject(O["body"].ToString());
            string Respcd = O["tradeStatus"].ToString();
            if (Respcd == "S")
            {
                UnionPayParm.msg = "支付成功";
                // The merchantSeq echoed by the platform is kept as the card/reference number of
                // the sale.
                UnionPayParm.CardNo = O["merchantSeq"].ToString();
                Km_Log.WriteLog("Pay_Detail 支付成功！", "", null);
                return 1;
            }
            else if (Respcd == "R")
            {
                return 0;   // 支付中
            }
            else
            {
                UnionPayParm.msg = "支付失败";
                Km_Log.WriteLog("Pay_Detail 支付失败！ " + UnionPayParm.msg, "", null);
                return -1;
            }

        }

        /// <summary>
        /// Queries the sale saved by Pay_Detail in payparm.OrderNo and ext1. It uses settings,
        /// certificate and url_base already loaded into this instance, and a fresh sequence serves
        /// only as the outer envelope's merchantSeq.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            Dictionary<string, string> bodyDic = new Dictionary<string, string>();
            bodyDic.Add("platformId", platformId);
            bodyDic.Add("merchantNo", merchantNo);
            bodyDic.Add("merchantSeq", payparm.OrderNo);
            bodyDic.Add("mchSeqNo", payparm.ext1);
            string merchantSeq = NewPayOrderNo(1);
            string Request;
            if (!GetRequestStr(bodyDic, merchantSeq, out Request))
            {
                UnionPayParm.msg = Request;
                return -1;
            }
            // Both query methods use this endpoint; only the identifiers in the body differ.
            var url = url_base + "/appserver/paymentResultSelectNew.do";
            string ResponseStr = "";
            if (!talmenex.Helper.CommonHelper.HttpByC("POST", url, "application/json", 30000, Request, out ResponseStr))
            {
                return 0;
            }
            JObject O = (JObject)JsonConvert.DeserializeObject(ResponseStr);
            if (O["gateReturnType"].ToString() == "E")   // 外围处理失败
            {
                UnionPayParm.msg = "支付失败:返回码" + O["gateReturnCode"]?.ToString() + "描述:" + O["gateReturnMessage"]?.ToString();
                Km_Log.WriteLog("Pay_Search 支付失败！ " + UnionPayParm.msg, "", null);
                return -1;
            }
            else if (O["gateReturnType"].ToString() == "R")
            { return 0; }  //  返回 S成功

            // The same decrypt, verify and double-parse sequence as in Pay_Detail, with the same
            // 1/0/-1 mapping.
            ResponseStr = DecryptData(O["businessContext"].ToString());
            if (ResponseStr == "")
            {
                UnionPayParm.msg = "解密返回内容失败，请联系管理员";
                return -1;
            }
            O = (JObject)JsonConvert.DeserializeObject(ResponseStr);
            O = (JObject)JsonConvert.DeserializeObject(O["body"].ToString());
            string Respcd = O["tradeStatus"].ToString();
            if (Respcd == "S")
            {
                UnionPayParm.msg = "支付成功";
                UnionPayParm.CardNo = O["merchantSeq"].ToString();
                Km_Log.WriteLog("Pay_Search 支付成功！", "", null);
                return 1;
            }
            else if (Respcd == "R")
            {
                return 0;   // 支付中
            }
            else
            {
                UnionPayParm.msg = "支付失败";
                Km_Log.WriteLog("Pay_Search 支付失败！ " + UnionPayParm.msg, "", null);
                return -1;
            }
        }

        #endregion

        #region 退货交易
        /// <summary>
        /// Refunds a payment. The dialog text is sent as merchantSeq, so it must match the
        /// merchantSeq the payment was registered under, and a new sequence becomes the refund's
        /// mchSeqNo.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            //获取配置信息
            if (!CheckUserSetting())
            {
                return -1;
            }
            Km_UnionPaywayInfo FormInfo = new Km_UnionPaywayInfo("N");
            FormInfo.ShowDialog();
            string payOrder = FormInfo.Returns.Trim();
            if (payOrder == "")
            {
                UnionPayParm.msg = "取消退货操作！";
                return -1;
            }

            string refundNo = NewPayOrderNo(1);
            Dictionary<string, string> bodyDic = new Dictionary<string, string>();
            bodyDic.Add("platformId", platformId);
            bodyDic.Add("merchantNo", merchantNo);
            bodyDic.Add("merchantSeq", payOrder);
            bodyDic.Add("mchSeqNo", refundNo);
            // The refund amount is the current UnionPayParm.SaleMoney in minor units, not an
            // amount read from the original payment.
            bodyDic.Add("orderAmount", (UnionPayParm.SaleMoney * 100).ToString());
            string Request;
            if (!GetRequestStr(bodyDic, refundNo, out Request))
            {
                UnionPayParm.msg = Request;
                return -1;
            }
            // Keeps the original payment reference and the refund sequence so Return_Search can
            // query the refund later.
            payparm.OrderNo = payOrder;
            payparm.ext1 = refundNo;
            payparm.PayType = NumPayType.Return;
            var url = url_base + "/appserver/cancelTrans.do";
            string ResponseStr = "";
            if (!talmenex.Helper.CommonHelper.HttpByC("POST", url, "application/json", 30000, Request, out ResponseStr))
            {
                // A transport failure gives 0 so the refund state is resolved by Return_Search.
                return 0;
            }
            JObject O = (JObject)JsonConvert.DeserializeObject(ResponseStr);
            if (O["gateReturnType"].ToString() == "E")   // 外围处理失败
            {
                UnionPayParm.msg = "退款失败:返回码" + O["gateReturnCode"]?.ToString() + "描述:" + O["gateReturnMessage"]?.ToString();
                Km_Log.WriteLog("Return_Detail 支付失败！ " + UnionPayParm.msg, "", null);
                return -1;
            }
            else if (O["gateReturnType"].ToString() == "R")
            {
                return 0;
            }  //  返回 S成功

            // Reaching this line means gateReturnType was neither E nor R; the business result is
            // inside the encrypted businessContext.
            ResponseStr = DecryptData(O["businessContext"].ToString());
            if (ResponseStr == "")
            {
                UnionPayParm.msg = "解密返回内容失败，请联系管理员";
                return -1;
            }
            O = (JObject)JsonConvert.DeserializeObject(ResponseStr);
            O = (JObject)JsonConvert.DeserializeObject(O["body"].ToString());
            string Respcd = O["tradeStatus"].ToString();
            if (Respcd == "S")
            {
                UnionPayParm.msg = "退款成功";
                UnionPayParm.CardNo = O["merchantSeq"].ToString();
                Km_Log.WriteLog("Return_Detail 退款成功！", "", null);
                return 1;
            }
            else if (Respcd == "R")
            {
                return 0;   // 支付中
            }
            else
            {
                UnionPayParm.msg = "退款失败";
                Km_Log.WriteLog("Return_Detail 退款失败！ " + UnionPayParm.msg, "", null);
                return -1;
            }
        }

        /// <summary>
        /// Queries a refund with the identifiers that Return_Detail saved in payparm. Like
        /// Pay_Search, it relies on settings already loaded into this instance.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            Dictionary<string, string> bodyDic = new Dictionary<string, string>();
            bodyDic.Add("platformId", platformId);
            bodyDic.Add("merchantNo", merchantNo);
            bodyDic.Add("merchantSeq", payparm.OrderNo);
            bodyDic.Add("mchSeqNo", payparm.ext1);
            string merchantSeq = NewPayOrderNo(1);
            string Request;
            if (!GetRequestStr(bodyDic, merchantSeq, out Request))
            {
                UnionPayParm.msg = Request;
                return -1;
            }
            var url = url_base + "/appserver/paymentResultSelectNew.do";
            string ResponseStr = "";
            if (!talmenex.Helper.CommonHelper.HttpByC("POST", url, "application/json", 30000, Request, out ResponseStr))
            {
                return 0;
            }
            JObject O = (JObject)JsonConvert.DeserializeObject(ResponseStr);
            if (O["gateReturnType"].ToString() == "E")   // 外围处理失败
            {
                UnionPayParm.msg = "退款失败:返回码" + O["gateReturnCode"]?.ToString() + "描述:" + O["gateReturnMessage"]?.ToString();
                Km_Log.WriteLog("Return_Search 支付失败！ " + UnionPayParm.msg, "", null);
                return -1;
            }
            else if (O["gateReturnType"].ToString() == "R")
            { return 0; }  //  返回 S成功

            // An empty result covers both decryption and signature failure, as in the other
            // operations.
            ResponseStr = DecryptData(O["businessContext"].ToString());
            if (ResponseStr == "")
            {
                UnionPayParm.msg = "解密返回内容失败，请联系管理员";
                return -1;
            }
            O = (JObject)JsonConvert.DeserializeObject(ResponseStr);
            O = (JObject)JsonConvert.DeserializeObject(O["body"].ToString());
            string Respcd = O["tradeStatus"].ToString();
            if (Respcd == "S")
            {
                UnionPayParm.msg = "退款成功";
                UnionPayParm.CardNo = O["merchantSeq"].ToString();
                Km_Log.WriteLog("Return_Search 支付成功！", "", null);
                return 1;
            }
            else if (Respcd == "R")
            {
                return 0;   // 支付中
            }
            else
            {
                UnionPayParm.msg = "退款失败";
                Km_Log.WriteLog("Return_Search 退款失败！ " + UnionPayParm.msg, "", null);
                return -1;
            }
        }


        #endregion


        #region

        /// <summary>
        /// 生成请求报文主体
        /// </summary>
        /// <param name="dic"></param>
        /// <param name="orderNo"></param>
        /// <param name="Msg"></param>
        /// <returns></returns>
        private bool GetRequestStr(Dictionary<string, string> dic, string orderNo, out string Msg)
        {
            Msg = "";

            try
            {
                // The native library is initialized lazily here, so every operation that sends a
                // request goes through this check first.
                if (!InitFlag)
                {
                    if (!File.Exists(Path.Combine(Application.StartupPath, DllName)))
                    {
                        Msg = "文件路径缺失:UnionDLL\\SADK.CMBC.x86.dll,请检查";
                        return false;
                    }
                    int iReturn = Initialize();
                    if (iReturn != 0)
                    {
                        Msg = "SDK初始化异常，请联系管理员";
                        return false;
                    }
                    // Sets the flag before any signature is made, in the mode the import's own
                    // comment describes for value 1.
                    SetZvalueFlag(1);
                }
                //生成签名
                string json = Json.ToJson(dic);
                Km_Log.WriteLog("明文请求:" + json, "", null);
                // The exact json string that is signed is also embedded as body, so the signature
                // covers the transmitted text byte for byte.
                string sign = GetSignStr(json);
                if (sign == "")
                {
                    Msg = "签名异常，请检查证书设置";
                    return false;
                }
                Km_Log.WriteLog("签名:" + sign, "", null);
                // The inner envelope holds only sign and body. Its JSON is then encrypted as a
                // whole.
                dic = new Dictionary<string, string>();
                dic.Add("sign", sign);
                dic.Add("body", json);
                //加密
                string encryptValue = EncryptData(Json.ToJson(dic));
                // EncryptData returns an empty string on a native error, such as an unreadable
                // platPubKey.
                if (encryptValue == "")
                {
                    Msg = "加密异常，请检查公钥设置";
                    return false;
                }
                Km_Log.WriteLog("密文:" + encryptValue, "", null);

                //生成http请求参数
                dic = new Dictionary<string, string>();
                // These are outer plaintext fields. merchantSeq is the orderNo argument, and
                // version and transCode are sent empty.
                dic.Add("version", "");
                dic.Add("source", "PC");
                dic.Add("merchantNum", merchantNo);
                dic.Add("merchantSeq", orderNo);
                dic.Add("transDate", DateTime.Now.ToString("yyyyMMdd"));
                dic.Add("transTime", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                dic.Add("transCode", "");
                dic.Add("businessContext", encryptValue);
                Msg = Json.ToJson(dic);
                return true;
            }
            catch (Exception Exp)
            {
                Msg = "获取支付内容异常:" + Exp.Message;
                return false;
            }
        }

        /// <summary>
        /// 生成签名
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <returns></returns>
        private string GetSignStr(string jsonStr)
        {
            IntPtr strBase64SignPtr = IntPtr.Zero;
            byte[] SourceData = System.Text.Encoding.UTF8.GetBytes(jsonStr);
            int iReturn = SignData_PKCS1(pszAlgorithm, SourceData, SourceData.Length, merPriPath, merPriPwd, pszHashAlg, ref strBase64SignPtr);
            if (iReturn == 0)
            {
                // Base64 text is plain ASCII, so ANSI decoding reproduces it exactly. The copy
                // must happen before FreeMemory releases the buffer.
                string strBase64Sign = Marshal.PtrToStringAnsi(strBase64SignPtr);
                FreeMemory(strBase64SignPtr);
                return strBase64Sign;
            }
            else
            {
                FreeMemory(strBase64SignPtr);
                Km_Log.WriteLog("签名发生错误，错误码" + iReturn.ToString(), "", null);
                return "";
            }
        }



        /// <summary>
        /// 加密报文
        /// </summary>
        /// <param name="jsonStr"></param>
        /// <returns></returns>
        private string EncryptData(string jsonStr)
        {
            IntPtr strBase64SignPtr = IntPtr.Zero;
            byte[] SourceData = System.Text.Encoding.UTF8.GetBytes(jsonStr);
            //加密
            int iReturn = EncryptDataToCMSEnvelope(pszAlgorithm, SourceData, SourceData.Length, platPubKey, pszSymEncAlg, ref strBase64SignPtr);
            if (iReturn == 0)
            {
                string strBase64Sign = Marshal.PtrToStringAnsi(strBase64SignPtr);
                FreeMemory(strBase64SignPtr);
                return strBase64Sign;
            }
            else
            {
                Km_Log.WriteLog("加密发生错误，错误码" + iReturn.ToString(), "", null);
                FreeMemory(strBase64SignPtr);
                return "";
            }
        }



        /// <summary>
        /// 解密响应
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        private string DecryptData(string response)
        {
            IntPtr strDecryptPtr = IntPtr.Zero;
            int iDecryptLen = 0;
            int iDecryptReturn = DecryptDataFromCMSEnvelope(pszAlgorithm, response, merPriPath, merPriPwd, ref strDecryptPtr, ref iDecryptLen);
            if (iDecryptReturn == 0)
            {
                // The plaintext comes back as a pointer plus a length rather than a terminated
                // string, so exactly iDecryptLen bytes are copied before the buffer is freed.
                byte[] pbyPlainData = new byte[iDecryptLen];
                Marshal.Copy(strDecryptPtr, pbyPlainData, 0, iDecryptLen);
                string strPlainData = System.Text.Encoding.UTF8.GetString(pbyPlainData);
                FreeMemory(strDecryptPtr);
                Km_Log.WriteLog("解密后:" + strPlainData, "", null);
                if (!VerifySign(strPlainData))
                {
                    Km_Log.WriteLog("验签失败", "", null);
                    return "";
                }
                return strPlainData;
            }
            else
            {
                Km_Log.WriteLog("解密失败:返回码" + iDecryptReturn.ToString(), "", null);
                FreeMemory(strDecryptPtr);
                return "";
            }
        }

        /// <summary>
        /// 验证平台签名
        /// </summary>
        /// <param name="plainData"></param>
        /// <returns></returns>
        private bool VerifySign(string plainData)
        {
            try
            {
                JObject O = (JObject)JsonConvert.DeserializeObject(plainData);
                string sign = O["sign"]?.ToString();
                string body = O["body"]?.ToString();
                if (string.IsNullOrEmpty(sign) || body == null)
                {
                    return false;
                }
                byte[] SourceData = System.Text.Encoding.UTF8.GetBytes(body);
                return VerifyDataSignature_PKCS1(pszAlgorithm, SourceData, SourceData.Length, platPubKey, pszHashAlg, sign) == 0;
            }
            catch (Exception Exp)
            {
                Km_Log.WriteLog("验签异常:" + Exp.Message, "", null);
                return false;
            }
        }



        #endregion

    }

}
