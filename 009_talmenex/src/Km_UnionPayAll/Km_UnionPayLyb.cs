/*
 * Runs scan-to-pay sales, order queries and refunds against one HTTP payment service configured in
 * kmjxc.ini. Pay_Detail and UnionPay_Return first call UnionPay_ParmGet to load the endpoint,
 * merchant fields and public key into instance fields. Each request builds a query-string of
 * parameters, RSA-encrypts it into a JSON envelope with GetPostData, and posts it. The reply's
 * "response" code and the order JSON decrypted from its "sign" field then map to 1 for success, 0
 * for pending and -1 for failure. Pay_Search reuses the fields and the payparm order number left
 * by an earlier Pay_Detail on the same instance.
 */
using Vallanor.Common;
using talmenex.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPayLyb : Km_UnionPayClass
    {
        /// <summary>
        /// Instance initializers run after static ones, so IniFileStr is already set when this
        /// reader is built.
        /// </summary>
        private Km_IniFile Ini = new Km_IniFile(IniFileStr);

        /// <summary>
        /// Combines a code, a display label and this class's name, separated by ':' and '*'.
        /// </summary>
        public static string UnionType = "LYB:乐易呗*Km_UnionPayLyb";

        public static string IniFileStr = Application.StartupPath + "\\kmjxc.ini";

        private string url = string.Empty;

        private string merchant_id = string.Empty;

        private string merchant_name = string.Empty;

        private string pubkey = string.Empty;

        private string prikey = string.Empty;

        public Km_UnionPayLyb()
        {
            funType = "5";
            // str_name and str_ini are parallel arrays: each label at index i names the ini key at
            // the same index. Km_UnionPayMsgInfo receives both to edit these settings, and the
            // keys match those read in UnionPay_ParmGet.
            str_name = new string[4] { "正式地址", "商户ID", "商户名称", "公钥文件路径" };
            str_ini = new string[4] { "lyb_url", "lyb_merchant_id", "lyb_merchant_name", "lyb_pubkey_path" };
            str_memo = "";
        }

        public override int Pay_Detail(PayParameter payparm)
        {
            // Settings are reread on every sale, so ini edits take effect without a restart.
            if (UnionPay_ParmGet() != 1)
            {
                return -1;
            }
            string authCode = string.Empty;
            Km_UnionPaywayInfo km_UnionPaywayInfo = new Km_UnionPaywayInfo("N");
            km_UnionPaywayInfo.ShowDialog();
            // An empty or whitespace-only code from the dialog is treated as a cancelled scan.
            authCode = km_UnionPaywayInfo.Returns.Trim();
            if (authCode == "")
            {
                UnionPayParm.msg = "取消扫码支付操作！";
                return -1;
            }
            string orderNo = NewPayOrderNo(1);
            string staffName = UnionPayParm.OperNo;
            if (string.IsNullOrEmpty(staffName))
            {
                // Every request needs a staff_name, so a blank operator number falls back to this
                // fixed value. Pay_Search and UnionPay_Return use the same fallback.
                staffName = "9001";
            }
            // Nothing is sent in clear: this whole string is RSA-encrypted into the envelope's
            // "sign" field. nonce_str and extend_business_params are sent empty inside it.
            string param = "auth_code=" + authCode + "&merchant_id=" + merchant_id + "&merchant_name=" + merchant_name + "&merchant_order_no=" + orderNo + "&staff_name=" + staffName + "&total_amount=" + UnionPayParm.SaleMoney + "&nonce_str=&extend_business_params=";
            string pData = GetPostData(param, pubkey);
            string replyText = HttpPost(url + "/cashiersystem/Commonisv/pay", pData);
            // "AuthByOper" is the transport-failure sentinel from Post or createRequest, so the
            // sale's outcome is unknown and is handed to CheckOrderOverTime.
            if (replyText == "AuthByOper")
            {
                return CheckOrderOverTime(orderNo, "消费/SALE", "交易发生错误，请手工确认交易结果！");
            }
            try
            {
                JObject reply = JsonConvert.DeserializeObject<JObject>(replyText);
                // The "response" value is turned back into text and parsed again, which works
                // whether the service sends it as a nested object or as a JSON string.
                JObject response = JsonConvert.DeserializeObject<JObject>(reply["response"].ToString());
                string code = response["code"].ToString();
                if (code == "000000")
                {
                    string sign = reply["sign"].ToString();
                    // Only the code "000000" carries an encrypted order in "sign". It is decrypted
                    // with the same public key to read order_state.
                    JObject order = JsonConvert.DeserializeObject<JObject>(RSADecrypt(sign, pubkey));
                    string orderState = order["order_state"].ToString();
                    if (orderState == "S")
                    {
                        UnionPayParm.msg = "消费成功";
                        UnionPayParm.CardNo = orderNo;
                        Km_Log.WriteLog("Lyb.Pay_Detail 消费成功！ 交易单号:" + UnionPayParm.CardNo);
                        return 1;
                    }
                    if (orderState == "R")
                    {
                        // State "R" is not final. Storing the order number and Pay type in payparm
                        // and returning 0 lets the caller follow up with Pay_Search.
                        payparm.OrderNo = orderNo;
                        payparm.PayType = NumPayType.Pay;
                        return 0;
                    }
                    string orderMsg = order["msg"].ToString();
                    UnionPayParm.msg = "接口返回失败! 返回消息：[" + orderState + "]" + orderMsg;
                    Km_Log.WriteLog("Lyb.Pay_Detail " + UnionPayParm.msg);
                    Km_Log.WriteLog("Lyb.Pay_Detail 将继续进行订单查询！");
                    // Any other order state is also returned as pending (0) rather than failed, so
                    // the order is still queried before the sale is rejected.
                    payparm.OrderNo = orderNo;
                    payparm.PayType = NumPayType.Pay;
                    return 0;
                }
                string msg = response["msg"].ToString();
                UnionPayParm.msg = "交易失败! 返回状态信息：[" + code + "]" + msg;
                Km_Log.WriteLog("Lyb.Pay_Detail " + UnionPayParm.msg);
                return -1;
            }
            catch (Exception ex)
            {
                UnionPayParm.msg = "交易结果解析异常:" + ex.Message;
                Km_Log.WriteLog("Lyb.Pay_Detail " + UnionPayParm.msg);
                Km_Log.WriteLog("Lyb.Pay_Detail 将继续进行订单查询！");
                // A reply that cannot be parsed or decrypted leaves the sale's outcome unknown, so
                // it is also returned as pending with the order number saved for querying. A
                // "RequestError" body from createRequest ends up here as well, because only
                // "AuthByOper" is matched above.
                payparm.OrderNo = orderNo;
                payparm.PayType = NumPayType.Pay;
                return 0;
            }
        }

        /// <summary>
        /// Does not call UnionPay_ParmGet. It relies on url, merchant_name and pubkey already
        /// loaded by an earlier Pay_Detail on this instance.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            string staffName = UnionPayParm.OperNo;
            if (string.IsNullOrEmpty(staffName))
            {
                staffName = "9001";
            }
            CommonHelper.ConvertDateTimeInt(DateTime.Now);
            string param = "merchant_order_no=" + payparm.OrderNo + "&merchant_name=" + merchant_name + "&staff_name=" + staffName + "&nonce_str=&extend_business_params=";
            string pData = GetPostData(param, pubkey);
            // Always posts through Post, whatever the postusec setting that HttpPost checks.
            string replyText = Post(url + "/cashiersystem/Commonisv/query", pData);
            if (replyText == "AuthByOper")
            {
                // A transport failure keeps the order pending (0) so querying can go on, unlike a
                // parse failure below, which returns -1.
                return 0;
            }
            try
            {
                JObject reply = JsonConvert.DeserializeObject<JObject>(replyText);
                JObject response = JsonConvert.DeserializeObject<JObject>(reply["response"].ToString());
                string code = response["code"].ToString();
                if (code == "000000")
                {
                    string sign = reply["sign"].ToString();
                    JObject order = JsonConvert.DeserializeObject<JObject>(RSADecrypt(sign, pubkey));
                    string orderState = order["order_state"].ToString();
                    if (orderState == "S")
                    {
                        UnionPayParm.msg = "消费成功";
                        UnionPayParm.CardNo = payparm.OrderNo;
                        Km_Log.WriteLog("Lyb.Pay_Search 消费成功！ 交易单号:" + UnionPayParm.CardNo);
                        return 1;
                    }
                    if (orderState == "R")
                    {
                        // "R" still means in progress. Only "S" returns 1, and any other state is
                        // a final failure.
                        return 0;
                    }
                    string orderMsg = order["msg"].ToString();
                    UnionPayParm.msg = "交易失败! 返回消息：[" + orderState + "]" + orderMsg;
                    Km_Log.WriteLog("Lyb.Pay_Search " + UnionPayParm.msg);
                    return -1;
                }
                string msg = response["msg"].ToString();
                UnionPayParm.msg = "交易失败! 返回状态信息：[" + code + "]" + msg;
                Km_Log.WriteLog("Lyb.Pay_Search " + UnionPayParm.msg);
                return -1;
            }
            catch (Exception ex)
            {
                UnionPayParm.msg = "交易结果解析异常:" + ex.Message;
                Km_Log.WriteLog("Lyb.Pay_Search " + UnionPayParm.msg);
                return -1;
            }
        }

        public override int UnionPay_Return(Km_UnionPayParm auo_param)
        {
            // Assigned before UnionPay_ParmGet because that method writes its error text into
            // UnionPayParm.msg.
            UnionPayParm = auo_param;
            if (UnionPay_ParmGet() != 1)
            {
                return -1;
            }
            UnionPayParm.RetType = "退货";
            Km_UnionRetMemoBankForm_new km_UnionRetMemoBankForm_new = new Km_UnionRetMemoBankForm_new(UnionPayParm, "交易订单号_20");
            km_UnionRetMemoBankForm_new.ShowDialog();
            // Read before the Returns check, but used only once the dialog reports "1" for
            // confirmed.
            string orderNo = km_UnionRetMemoBankForm_new.OrgSerialNo;
            if (km_UnionRetMemoBankForm_new.Returns != "1")
            {
                UnionPayParm.msg = "取消退货操作";
                return -1;
            }
            string staffName = UnionPayParm.OperNo;
            if (string.IsNullOrEmpty(staffName))
            {
                staffName = "9001";
            }
            // The refund amount is the current SaleMoney and refund_type is always 1. The order
            // number is the one typed into the dialog, not payparm.OrderNo.
            string param = "merchant_order_no=" + orderNo + "&refund_money=" + UnionPayParm.SaleMoney + "&refund_type=1&merchant_name=" + merchant_name + "&staff_name=" + staffName + "&nonce_str=&extend_business_params=";
            string pData = GetPostData(param, pubkey);
            string replyText = Post(url + "/cashiersystem/Commonisv/refund", pData);
            if (replyText == "AuthByOper")
            {
                return CheckOrderOverTime(orderNo, "退货/RETURN", "交易发生错误，请手工确认交易结果！");
            }
            try
            {
                JObject reply = JsonConvert.DeserializeObject<JObject>(replyText);
                JObject response = JsonConvert.DeserializeObject<JObject>(reply["response"].ToString());
                string code = response["code"].ToString();
                if (code == "000000")
                {
                    string sign = reply["sign"].ToString();
                    JObject order = JsonConvert.DeserializeObject<JObject>(RSADecrypt(sign, pubkey));
                    string orderState = order["order_state"].ToString();
                    // For refunds only "S" counts as success. "R" and every other state fall
                    // through to the failure message.
                    if (orderState == "S")
                    {
                        UnionPayParm.msg = "退款成功";
                        Km_Log.WriteLog("Lyb.UnionPay_Return 退款成功！ 交易单号:" + orderNo);
                        return 1;
                    }
                    string orderMsg = order["msg"].ToString();
                    UnionPayParm.msg = "退款失败! 返回消息：[" + orderState + "]" + orderMsg;
                    Km_Log.WriteLog("Lyb.UnionPay_Return " + UnionPayParm.msg);
                    return -1;
                }
                string msg = response["msg"].ToString();
                UnionPayParm.msg = "退款失败! 返回状态信息：[" + code + "]" + msg;
                Km_Log.WriteLog("Lyb.UnionPay_Return " + UnionPayParm.msg);
                return -1;
            }
            catch (Exception ex)
            {
                UnionPayParm.msg = "交易结果解析异常:" + ex.Message;
                Km_Log.WriteLog("Lyb.UnionPay_Return " + UnionPayParm.msg);
                return -1;
            }
        }

        /// <summary>
        /// Returns 1 once all four settings are non-empty and the key file exists, and leaves
        /// pubkey holding that file's full text. If any value is blank it shows the settings dialog
        /// once and rereads. A second blank gives -1 with a message in UnionPayParm.msg.
        /// </summary>
        public int UnionPay_ParmGet()
        {
            string pubkeyPath = string.Empty;
            url = Ini.ReadString("UNIONPAY", "lyb_url", "");
            merchant_id = Ini.ReadString("UNIONPAY", "lyb_merchant_id", "");
            merchant_name = Ini.ReadString("UNIONPAY", "lyb_merchant_name", "");
            pubkeyPath = Ini.ReadString("UNIONPAY", "lyb_pubkey_path", "");
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(merchant_id) || string.IsNullOrEmpty(merchant_name) || string.IsNullOrEmpty(pubkeyPath))
            {
                Km_UnionPayMsgInfo km_UnionPayMsgInfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "");
                km_UnionPayMsgInfo.ShowDialog();
                url = Ini.ReadString("UNIONPAY", "lyb_url", "");
                merchant_id = Ini.ReadString("UNIONPAY", "lyb_merchant_id", "");
                merchant_name = Ini.ReadString("UNIONPAY", "lyb_merchant_name", "");
                pubkeyPath = Ini.ReadString("UNIONPAY", "lyb_pubkey_path", "");
                if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(merchant_id) || string.IsNullOrEmpty(merchant_name) || string.IsNullOrEmpty(pubkeyPath))
                {
                    UnionPayParm.msg = "取参数异常：参数不能为空！";
                    return -1;
                }
            }
            if (url.Length > 0 && url.Substring(url.Length - 1, 1) == "/")
            {
                url = url.Substring(0, url.Length - 1);
            }
            if (!File.Exists(pubkeyPath))
            {
                UnionPayParm.msg = "请将公钥文件放到此目录下 :" + pubkeyPath + "!";
                return -1;
            }
            pubkey = File.ReadAllText(pubkeyPath);
            return 1;
        }

        /// <summary>
        /// Always opens the settings dialog and then validates the values it saved. Unlike
        /// UnionPay_ParmGet, it does not trim a trailing slash from url, so the next
        /// UnionPay_ParmGet call does that.
        /// </summary>
        public override int UnionPay_ParmSet(Km_UnionPayParm auo_param)
        {
            string pubkeyPath = string.Empty;
            Km_UnionPayMsgInfo km_UnionPayMsgInfo = new Km_UnionPayMsgInfo(auo_param, IniFileStr, str_name, str_ini, "");
            km_UnionPayMsgInfo.ShowDialog();
            url = Ini.ReadString("UNIONPAY", "lyb_url", "");
            merchant_id = Ini.ReadString("UNIONPAY", "lyb_merchant_id", "");
            merchant_name = Ini.ReadString("UNIONPAY", "lyb_merchant_name", "");
            pubkeyPath = Ini.ReadString("UNIONPAY", "lyb_pubkey_path", "");
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(merchant_id) || string.IsNullOrEmpty(merchant_name) || string.IsNullOrEmpty(pubkeyPath))
            {
                UnionPayParm.msg = "参数不能为空！";
                return -1;
            }
            if (!File.Exists(pubkeyPath))
            {
                UnionPayParm.msg = "请将公钥文件放到此目录下 :" + pubkeyPath + "!";
                return -1;
            }
            pubkey = File.ReadAllText(pubkeyPath);
            return 1;
        }

        /// <summary>
        /// Wraps the encrypted parameters in a fixed JSON envelope. nonce_str here is a timestamp
        /// string from ConvertDateTimeInt. It is separate from the empty nonce_str inside the
        /// encrypted parameters.
        /// </summary>
        public string GetPostData(string param, string key)
        {
            string nonce_str = CommonHelper.ConvertDateTimeInt(DateTime.Now);
            string sign = RSAEncrypt(param, key);
            return Json.ToJson(new Dictionary<string, object>
            {
                {
                    "charset",
                    "utf-8"
                },
                {
                    "version",
                    "1.0"
                },
                {
                    "sign_type",
                    "RSA"
                },
                {
                    "sign",
                    sign
                },
                {
                    "nonce_str",
                    nonce_str
                }
            });
        }

        /// <summary>
        /// Encrypts the whole string as a single RSA block with PKCS#1 v1.5 padding (fOAEP false).
        /// The input can therefore be at most the key size minus 11 bytes, for example 245 UTF-8
        /// bytes with a 2048-bit key. Longer parameters throw, and the exception is rethrown with a
        /// prefix.
        /// </summary>
        private string RSAEncrypt(string strParam, string key)
        {
            string result = "";
            try
            {
                Km_Log.WriteLog("加密前：" + strParam);
                // The key text is cleaned by KeyClear and converted to the XML key format that
                // RSACryptoServiceProvider.FromXmlString accepts.
                string xmlString = PayUtils.RSAPublicKeyJava2DotNet(RsaKeyHelper.KeyClear(key));
                using (RSACryptoServiceProvider rSACryptoServiceProvider = new RSACryptoServiceProvider())
                {
                    rSACryptoServiceProvider.FromXmlString(xmlString);
                    byte[] bytes = Encoding.UTF8.GetBytes(strParam);
                    result = Convert.ToBase64String(rSACryptoServiceProvider.Encrypt(bytes, fOAEP: false));
                }
                // Encoded twice: the Base64 ciphertext's UTF-8 bytes are Base64-encoded again.
                // RSADecrypt undoes both layers in reverse order.
                result = Convert.ToBase64String(Encoding.UTF8.GetBytes(result));
                Km_Log.WriteLog("加密后：" + result);
            }
            catch (Exception ex)
            {
                throw new Exception("加密异常:" + ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Reverses the double Base64 layer used by RSAEncrypt. It then decrypts with BouncyCastle
        /// using the public key in PKCS#1 mode, which reads data that the service produced with the
        /// matching private key. Failures are rethrown with a prefix, which the callers' catch
        /// blocks turn into a parse error.
        /// </summary>
        private string RSADecrypt(string strParam, string key)
        {
            string plain;
            try
            {
                Km_Log.WriteLog("解密前：" + strParam);
                string cipherBase64 = Encoding.UTF8.GetString(Convert.FromBase64String(strParam));
                AsymmetricKeyParameter publicKey = RsaKeyHelper.loadPublicKey(key);
                IBufferedCipher cipher = CipherUtilities.GetCipher("RSA/ECB/PKCS1Padding");
                cipher.Init(forEncryption: false, publicKey);
                byte[] input = Convert.FromBase64String(cipherBase64);
                byte[] bytes = cipher.DoFinal(input);
                plain = Encoding.UTF8.GetString(bytes);
                Km_Log.WriteLog("解密后：" + plain);
            }
            catch (Exception ex)
            {
                throw new Exception("解密异常:" + ex.Message);
            }
            return plain;
        }

        private string HttpPost(string _url, string postData)
        {
            string result;
            // The ini setting postusec chooses the transport. When it is missing it defaults to
            // "1", which uses CommonHelper's Post, and any other value uses createRequest.
            if (Ini.ReadString("UNIONPAY", "postusec", "1") == "1")
            {
                result = Post(_url, postData);
            }
            else
            {
                result = createRequest(_url, postData);
            }
            return result;
        }

        private string Post(string _url, string postData)
        {
            // When HttpByC reports failure, its output is discarded and the "AuthByOper" sentinel
            // is returned instead, so callers can't tell a timeout from a refused connection. The
            // 30000 is passed through as HttpByC's timeout argument.
            if (!CommonHelper.HttpByC("POST", _url, "application/json", 30000, postData, out var postResponse))
            {
                return "AuthByOper";
            }
            return postResponse;
        }

        /// <summary>
        /// Returns the response body. It also returns one of two sentinels: "RequestError" for a
        /// connection closed while sending, or "AuthByOper" for any other WebException. Exceptions
        /// of other types are not caught here and propagate to the caller.
        /// </summary>
        private string createRequest(string _url, string data)
        {
            Km_Log.WriteLog(string.Format("请求发起 Url:{0}   \n Indata-->{1}", _url, data));
            string result = "";
            try
            {
                // ServicePointManager settings are process-wide, so this also changes the TLS
                // versions allowed for every later request in the application.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(_url);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json;charset=utf-8";
                // ContentLength is the UTF-8 byte count, not the character count, so it matches
                // the bytes written below even if data contains non-ASCII text.
                httpWebRequest.ContentLength = Encoding.UTF8.GetByteCount(data);
                byte[] bytes = Encoding.UTF8.GetBytes(data);
                httpWebRequest.GetRequestStream().Write(bytes, 0, bytes.Length);
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8, detectEncodingFromByteOrderMarks: true, 1024);
                result = streamReader.ReadToEnd();
                streamReader.Close();
                httpWebResponse.Close();
                httpWebRequest.Abort();
            }
            catch (WebException ex)
            {
                // Matches the exception message in both its Chinese and English forms, because the
                // framework message text depends on the system language.
                if (ex.Message.ToString().Contains("基础连接已经关闭: 发送时发生错误") || ex.Message.ToString().Contains("The underlying connection was closed: An unexpected error occurred on a send"))
                {
                    UnionPayParm.msg = "【" + Km_UnionCommon.km_payfun.PayStrParm.GmcTypeName + "】交易请求的域名[" + _url + "]连接异常!";
                    Km_Log.WriteLog("WebException:" + UnionPayParm.msg + "\n" + ex);
                    return "RequestError";
                }
                UnionPayParm.msg = "请求异常";
                Km_Log.WriteLog("WebException:" + UnionPayParm.msg + "\n" + ex);
                return "AuthByOper";
            }
            Km_Log.WriteLog("请求结果:" + result);
            return result;
        }
    }
}
