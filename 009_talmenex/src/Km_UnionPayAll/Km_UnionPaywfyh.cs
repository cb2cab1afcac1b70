/*
 * Runs scan-code payment, payment query, refund and refund query against a bank HTTP API, with
 * settings read from the [UNIONPAY] section of kmjxc.ini next to the executable. Each of the four
 * overrides builds X-Uop-* headers and a JSON body and signs them with CreateSign using the PFX
 * private key. It then encrypts the body with a fresh AES key, which RSAEncrypt wraps with the
 * bank certificate, and posts through ClassDoPost. ClassDoPost stores the reply's wrapped key in
 * the shared backAESKey field, which the caller reads right after the post to unwrap the key and
 * decrypt the reply. The two queries look orders up by payparm.OrderNo, which Pay_Detail and
 * Return_Detail set to their own tradeId on success.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Collections.Generic;
using talmenex.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// Each override reports its outcome through its int result and, on failure, a text in
    /// UnionPayParm.msg. The detail methods use 0 for success, while the search methods use 1 for
    /// success and 0 for a state that is neither success nor failure.
    /// </summary>
    public class Km_UnionPaywfyh : Km_UnionPayClass
    {
        /// <summary>
        /// This path is handed to the settings dialog. It names the same file that Ini reads below.
        /// </summary>
        public string IniFileStr = System.Windows.Forms.Application.StartupPath + "\\kmjxc.ini";
        Vallanor.Common.Km_IniFile Ini = new Vallanor.Common.Km_IniFile(System.Windows.Forms.Application.StartupPath + "\\kmjxc.ini");
        /// <summary>
        /// Embeds the same "5" that the constructor assigns to funType, followed by the class name
        /// after the '*'.
        /// </summary>
        public static string UnionType = "WFYH:潍坊银行支付" + "5" + "*Km_UnionPaywfyh";
        /// <summary>
        /// Holds the wrapped response key from the most recent ClassDoPost call: the
        /// X-Uop-Encrypted-Key header of a 200 reply, "" for another status, or null when that
        /// header is missing. Because every operation reads it straight after its own post, posts
        /// on one instance must not overlap.
        /// </summary>
        public string backAESKey = "";

        public Km_UnionPaywfyh()
        {
            // These three arrays run in parallel, one entry per setting in the same order; for
            // example, index 6 is the label, ini key and hint for the PFX file path. The settings
            // dialog receives all three together, so an added setting needs an entry in each
            // array.
            str_name = new string[] { "请求地址", "应用ID", "商户号", "终端号", "商户类别代码", "法人行号", "证书文件路径", "证书密码", "银行公钥证书路径" };
            str_ini = new string[] { "url", "appid", "mchnt_cd", "sub_mchnt_cd", "mchnt_mcc", "bank_id", "pfxFilePath", "pfxPassword", "pubFilePath" };
            this.funType = "5";
            str_Desc = new string[] { "请填写银行方的域名地址,如：https://802.ebanktest.com.cn:3802", "请填写银行方提供的应用ID,如:80259464204", "请填写银行方提供的商户号,如:802220954519152", "请填写银行方提供的终端号,如:80012363", "请填写银行方提供的商户类别代码,如:5154", "请填写银行方提供的法人行号,如:802", "请填写银行方提供的证书文件路径,如:D:\\app_2022.pfx", "请填写银行方提供的证书密码,如:111111", "请填写银行方提供的银行公钥证书路径,如:D:\\bank_2022.cer" };
        }

        /// <summary>
        /// Sends a payment request and returns 0 when the bank code counts as success and -1 on
        /// cancel or failure. When an exception is raised after the post starts, it instead returns
        /// whatever CheckOrderOverTime decides.
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)
        {
            string PayWay = "";
            string url = Ini.ReadString("UNIONPAY", "url", "https://ebank.bankwf.com");
            string mchnt_cd = Ini.ReadString("UNIONPAY", "mchnt_cd", "");
            string appid = Ini.ReadString("UNIONPAY", "appid", "");
            string sub_mchnt_cd = Ini.ReadString("UNIONPAY", "sub_mchnt_cd", "");
            string mchnt_mcc = Ini.ReadString("UNIONPAY", "mchnt_mcc", "");
            string bank_id = Ini.ReadString("UNIONPAY", "bank_id", "");
            string pfxFilePath = Ini.ReadString("UNIONPAY", "pfxFilePath", "");
            string pubFilePath = Ini.ReadString("UNIONPAY", "pubFilePath", "");
            string pfxPassword = Ini.ReadString("UNIONPAY", "pfxPassword", "");
            // The same number serves as the X-Uop-Unique-No header, sys_seqno and order_id, and on
            // success it becomes payparm.OrderNo for a later Pay_Search.
            string tradeId = NewPayOrderNo(0);
            // Any empty setting opens the settings dialog. A non-empty ReTurn cancels the
            // operation. An empty one re-reads the saved settings and lets the payment continue.
            if (url == "" || mchnt_cd == "" || appid == "" || sub_mchnt_cd == "" || mchnt_mcc == "" || bank_id == "" || pfxFilePath == "" || pfxPassword == "" || pubFilePath == "")
            {
                Km_UnionPayMsgInfo fr = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                fr.ShowDialog();
                if (fr.ReTurn != "")
                {
                    UnionPayParm.msg = fr.ReTurn;
                    return -1;
                }
                url = Ini.ReadString("UNIONPAY", "url", "https://ebank.bankwf.com");
                mchnt_cd = Ini.ReadString("UNIONPAY", "mchnt_cd", "");
                appid = Ini.ReadString("UNIONPAY", "appid", "");
                sub_mchnt_cd = Ini.ReadString("UNIONPAY", "sub_mchnt_cd", "");
                mchnt_mcc = Ini.ReadString("UNIONPAY", "mchnt_mcc", "");
                bank_id = Ini.ReadString("UNIONPAY", "bank_id", "");
                pfxFilePath = Ini.ReadString("UNIONPAY", "pfxFilePath", "");
                pubFilePath = Ini.ReadString("UNIONPAY", "pubFilePath", "");
                pfxPassword = Ini.ReadString("UNIONPAY", "pfxPassword", "");
            }
            // The value this dialog returns is sent as payer_authcode and also passed to GetPayWay
            // for PayMemo. An empty value is treated as a cancel.
            Km_UnionPaywayInfo frm = new Km_UnionPaywayInfo("W");
            frm.ShowDialog();
            PayWay = frm.Returns;
            if (PayWay == "")
            {
                UnionPayParm.msg = "取消扫码支付消费操作！";
                return -1;
            }
            UnionPayParm.PayMemo = GetPayWay(PayWay);
            url = url.TrimEnd(new char[] { '/' }) + "/uop/api/pos/paypro/barcode/pay/v2";
            Km_Log.WriteLog("消费 地址 ==> " + url);
            // Only the four headers added before CreateSign runs are covered by the signature.
            // X-Uop-Signature and X-Uop-Encrypted-Key are added afterwards, so moving either one
            // above the CreateSign call would change the signed string.
            Dictionary<string, Object> headMap = new Dictionary<string, Object>();
            headMap.Add("X-Uop-Api-Code", "OPC108960202000100001100");
            headMap.Add("X-Uop-App-Id", appid);
            headMap.Add("X-Uop-Unique-No", tradeId);
            // The header timestamp has 17 digits including milliseconds, while the body's
            // time_stamp and trans_datetime have 14. Each comes from its own DateTime.Now call, so
            // the values can differ slightly.
            headMap.Add("X-Uop-Timestamp", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            JObject o = new JObject
            {
                { "src_sys_id", "MCPS" },
                { "channel_id", "ILLT" },
                { "time_stamp", DateTime.Now.ToString("yyyyMMddHHmmss") },
                { "sys_seqno", tradeId },
                { "order_id", tradeId },
                { "order_title", "扫码支付" },
                { "amount", UnionPayParm.SaleMoney.ToString() },
                { "amt_currency", "CNY" },
                { "trans_datetime", DateTime.Now.ToString("yyyyMMddHHmmss") },
                { "payer_authcode", PayWay },
                { "mchnt_cd", mchnt_cd },
                { "sub_mchnt_cd", sub_mchnt_cd },
                { "mchnt_mcc", mchnt_mcc },
                { "bank_id", bank_id },
                { "jydm", "P01MC021" },
                { "trans_ip",CommonHelper.GetIPAddress()}
            };
            // CreateSign returns "" if the key cannot be loaded or signing fails, and the request
            // is still sent with that empty signature.
            string sign = CreateSign(headMap, o, pfxFilePath, pfxPassword);
            Km_Log.WriteLog("消费 签名数据：" + sign);
            headMap.Add("X-Uop-Signature", sign);
            // A new AES key is generated for every request; it encrypts this body, and the bank
            // receives it only in RSA-wrapped form in the X-Uop-Encrypted-Key header.
            byte[] keyByte = AESHelper.genAESKey();
            // This line runs outside the try block, so a missing or unreadable bank certificate
            // throws out of Pay_Detail rather than reaching CheckOrderOverTime.
            string key = RSAEncrypt(keyByte, pubFilePath);
            Km_Log.WriteLog("消费 密钥key密文:" + key);
            headMap.Add("X-Uop-Encrypted-Key", key);
            // The signature was computed over the body JSON inside CreateSign, while the text sent
            // here is the trimmed serialization of the same JObject.
            string postdata = Json.ToJson(o).Trim();
            Km_Log.WriteLog("消费 body:" + postdata);
            string encryptText = AESHelper.AESEncrypt(postdata, keyByte);
            Km_Log.WriteLog("消费 加密后的请求体数据：" + encryptText);
            try
            {
                // ClassDoPost rethrows network errors, including the 20-second timeout, so these
                // land in the catch below.
                string backData = ClassDoPost(url, headMap, encryptText, "application/json", "application/json");
                Km_Log.WriteLog("消费 银行返回：" + backData);
                byte[] backName = null;
                // If the reply lacked the key header, backAESKey is null, and reading Length
                // throws a NullReferenceException, which the catch handles through manual
                // confirmation rather than this branch.
                if (backAESKey.Length > 0)
                {
                    // The reply key is unwrapped with the merchant's PFX private key and then
                    // decrypts the body, the reverse of how the request was protected.
                    backName = RSADecrypt(backAESKey, pfxFilePath, pfxPassword);
                    backData = AESHelper.AESDecrypt(backData, backName);
                    Km_Log.WriteLog("消费 银行返回结果解密：" + backData);
                    JObject config = JsonConvert.DeserializeObject<JObject>(backData);
                    // A reply without uop_code gives a null token here, and the resulting
                    // exception is handled by the catch block.
                    string code = config["uop_code"].ToString();
                    string msg = config["uop_msg"].ToString();
                    Km_Log.WriteLog("消费 返回码:" + code + " 结果描述：" + msg + ";");
                    // Any one of these three codes counts as success. On success, PayType and
                    // OrderNo are written into payparm so that Pay_Search can query this order by
                    // tradeId.
                    if (code == "UC000000" || code == "10000" || code == "000001")
                    {
                        payparm.PayType = NumPayType.Pay;
                        payparm.OrderNo = tradeId;
                        return 0;
                    }
                    else
                    {
                        UnionPayParm.msg = "消费失败：" + code + ";错误描述：" + msg;
                        Km_Log.WriteLog(UnionPayParm.msg);
                        return -1;
                    }
                }
                else
                {
                    UnionPayParm.msg = "消费失败：读取银行返回的key失败:" + backAESKey;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                // Every exception from the post, decryption or JSON parsing ends here. PayType is
                // set before the call, as on the success path, and CheckOrderOverTime receives
                // this payment's tradeId.
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                string str = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + tradeId;
                payparm.PayType = NumPayType.Pay;
                return CheckOrderOverTime(tradeId, payparm, str);
            }
        }

        /// <summary>
        /// Queries the state of the payment in payparm.OrderNo. It returns 1 for confirmed success,
        /// 0 for codes 10000 or 000001 or trans_state 9, and -1 for other failures, with exceptions
        /// passed on to CheckOrderOverTime.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            string url = Ini.ReadString("UNIONPAY", "url", "https://ebank.bankwf.com");
            string mchnt_cd = Ini.ReadString("UNIONPAY", "mchnt_cd", "");
            string appid = Ini.ReadString("UNIONPAY", "appid", "");
            string sub_mchnt_cd = Ini.ReadString("UNIONPAY", "sub_mchnt_cd", "");
            string mchnt_mcc = Ini.ReadString("UNIONPAY", "mchnt_mcc", "");
            string bank_id = Ini.ReadString("UNIONPAY", "bank_id", "");
            string pfxFilePath = Ini.ReadString("UNIONPAY", "pfxFilePath", "");
            string pubFilePath = Ini.ReadString("UNIONPAY", "pubFilePath", "");
            string pfxPassword = Ini.ReadString("UNIONPAY", "pfxPassword", "");
            // This new number identifies only the query request itself; the order being queried is
            // payparm.OrderNo.
            string tradeId = NewPayOrderNo(0);
            // Return_Search uses the same endpoint, API code and body layout, and differs only in
            // its messages and exception handling.
            url = url.TrimEnd(new char[] { '/' }) + "/uop/api/pos/paypro/order/status/query/v2";
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 地址 ==> " + url);
            Dictionary<string, Object> headMap = new Dictionary<string, Object>();
            headMap.Add("X-Uop-Api-Code", "OPC108960202000100001300");
            headMap.Add("X-Uop-App-Id", appid);
            headMap.Add("X-Uop-Unique-No", tradeId);
            headMap.Add("X-Uop-Timestamp", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            JObject o = new JObject
            {
                { "src_sys_id", "MCPS" },
                { "channel_id", "ILLT" },
                { "time_stamp", DateTime.Now.ToString("yyyyMMddHHmmss") },
                { "sys_seqno", tradeId },
                { "merch_order_no", payparm.OrderNo },
                { "mchnt_cd", mchnt_cd },
                { "sub_mchnt_cd", sub_mchnt_cd },
                { "mchnt_mcc", mchnt_mcc },
                { "bank_id", bank_id },
                { "jydm", "T00MC021" }
            };
            string sign = CreateSign(headMap, o, pfxFilePath, pfxPassword);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 签名数据：" + sign);
            headMap.Add("X-Uop-Signature", sign);
            byte[] keyByte = AESHelper.genAESKey();
            string key = RSAEncrypt(keyByte, pubFilePath);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 密钥key密文:" + key);
            headMap.Add("X-Uop-Encrypted-Key", key);
            string postdata = Json.ToJson(o).Trim();
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 body:" + postdata);
            string encryptText = AESHelper.AESEncrypt(postdata, keyByte);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 加密后的请求体数据：" + encryptText);
            // Left at 0 unless a branch below sets another value.
            int i = 0;
            try
            {
                string backData = ClassDoPost(url, headMap, encryptText, "application/json", "application/json");
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 银行返回：" + backData);
                byte[] backName = null;
                if (backAESKey.Length > 0)
                {
                    backName = RSADecrypt(backAESKey, pfxFilePath, pfxPassword);
                    backData = AESHelper.AESDecrypt(backData, backName);
                    Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 银行返回结果解密：" + backData);
                    JObject config = JsonConvert.DeserializeObject<JObject>(backData);
                    string code = config["uop_code"].ToString();
                    string msg = config["uop_msg"].ToString();
                    Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 返回码:" + code + " 结果描述：" + msg + ";");
                    // The test is a plain text search of the decrypted JSON, so "uop_data"
                    // appearing as a key decides which branch runs.
                    if (backData.Contains("\"uop_data\""))
                    {
                        // uop_data is turned back into text and parsed again, which works whether
                        // the bank sends it as a nested object or as a string holding JSON.
                        string codes = JsonConvert.DeserializeObject<JObject>(config["uop_data"].ToString())["trans_state"].ToString();
                        // Worked cases: UC000000 with state 0 gives 1; UC000000 with state 9 gives
                        // 0; 10000 with state 0 gives 0, because the first test also needs
                        // UC000000; UC000000 with state 8 gives -1 and the message for state 8.
                        if (code == "UC000000" && codes == "0")
                        {
                            UnionPayParm.msg = "消费成功";
                            UnionPayParm.CardNo = payparm.OrderNo;
                            Km_Log.WriteLog(" 消费成功！"); i = 1;
                        }
                        else if (code == "10000" || code == "000001" || codes == "9") { i = 0; }
                        else
                        {
                            // Any state other than 8 that reaches this branch, such as 3, gets the
                            // generic failure text.
                            if (codes == "8") { msg = "已撤销"; } else { msg = "失败"; }
                            UnionPayParm.msg = "消费失败：订单支付状态:" + codes + ";错误描述：" + msg;
                            Km_Log.WriteLog(UnionPayParm.msg);
                            i = -1;
                        }
                    }
                    else
                    {
                        // When uop_data is absent, the result is -1 even for code UC000000,
                        // because trans_state is required to report success.
                        UnionPayParm.msg = "消费失败：" + code + ";错误描述：" + msg;
                        Km_Log.WriteLog(UnionPayParm.msg);
                        i = -1;
                    }
                }
                else
                {
                    UnionPayParm.msg = "消费失败：读取银行返回的key失败:" + backAESKey;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    i = -1;
                }
            }
            catch (Exception ex)
            {
                // EndLoading is called before CheckOrderOverTime runs; Return_Search's handler
                // does not make this call.
                Km_PayLoading.EndLoading();
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                string str = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + tradeId;
                payparm.PayType = NumPayType.Pay;
                i = CheckOrderOverTime(tradeId, payparm, str);
            }
            return i;
        }

        /// <summary>
        /// Sends a refund for the original order that the user enters in the "W1" dialog. It
        /// returns 0 unless the bank code matches the failure pattern below, and sends exceptions
        /// to CheckOrderOverTime.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            string PayWay = "";
            string url = Ini.ReadString("UNIONPAY", "url", "https://ebank.bankwf.com");
            string mchnt_cd = Ini.ReadString("UNIONPAY", "mchnt_cd", "");
            string appid = Ini.ReadString("UNIONPAY", "appid", "");
            string sub_mchnt_cd = Ini.ReadString("UNIONPAY", "sub_mchnt_cd", "");
            string mchnt_mcc = Ini.ReadString("UNIONPAY", "mchnt_mcc", "");
            string bank_id = Ini.ReadString("UNIONPAY", "bank_id", "");
            string pfxFilePath = Ini.ReadString("UNIONPAY", "pfxFilePath", "");
            string pubFilePath = Ini.ReadString("UNIONPAY", "pubFilePath", "");
            string pfxPassword = Ini.ReadString("UNIONPAY", "pfxPassword", "");
            string tradeId = NewPayOrderNo(0);
            if (url == "" || mchnt_cd == "" || appid == "" || sub_mchnt_cd == "" || mchnt_mcc == "" || bank_id == "" || pfxFilePath == "" || pfxPassword == "" || pubFilePath == "")
            {
                Km_UnionPayMsgInfo fr = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                fr.ShowDialog();
                if (fr.ReTurn != "")
                {
                    UnionPayParm.msg = fr.ReTurn;
                    return -1;
                }
                url = Ini.ReadString("UNIONPAY", "url", "https://ebank.bankwf.com");
                mchnt_cd = Ini.ReadString("UNIONPAY", "mchnt_cd", "");
                appid = Ini.ReadString("UNIONPAY", "appid", "");
                sub_mchnt_cd = Ini.ReadString("UNIONPAY", "sub_mchnt_cd", "");
                mchnt_mcc = Ini.ReadString("UNIONPAY", "mchnt_mcc", "");
                bank_id = Ini.ReadString("UNIONPAY", "bank_id", "");
                pfxFilePath = Ini.ReadString("UNIONPAY", "pfxFilePath", "");
                pubFilePath = Ini.ReadString("UNIONPAY", "pubFilePath", "");
                pfxPassword = Ini.ReadString("UNIONPAY", "pfxPassword", "");
            }
            // The text returned by this dialog becomes both ori_sys_seqno and ori_order_id. Unlike
            // Pay_Detail, this method does not set PayMemo.
            Km_UnionPaywayInfo frm = new Km_UnionPaywayInfo("W1");
            frm.ShowDialog();
            PayWay = frm.Returns;
            if (PayWay == "")
            {
                UnionPayParm.msg = "取消扫码支付退款操作！";
                return -1;
            }
            url = url.TrimEnd(new char[] { '/' }) + "/uop/api/pos/paypro/refund/produnt/v2";
            Km_Log.WriteLog("退款 地址 ==> " + url);
            Dictionary<string, Object> headMap = new Dictionary<string, Object>();
            headMap.Add("X-Uop-Api-Code", "OPC108960202000100001400");
            headMap.Add("X-Uop-App-Id", appid);
            headMap.Add("X-Uop-Unique-No", tradeId);
            headMap.Add("X-Uop-Timestamp", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            // The refund amount is taken from UnionPayParm.SaleMoney, and jydm and the header API
            // code differ from the payment request; signing and encryption are the same.
            JObject o = new JObject
            {
                { "src_sys_id", "MCPS" },
                { "channel_id", "ILLT" },
                { "time_stamp", DateTime.Now.ToString("yyyyMMddHHmmss") },
                { "sys_seqno", tradeId },
                { "ori_sys_seqno", PayWay },
                { "ori_order_id", PayWay },
                { "refund_amt", UnionPayParm.SaleMoney.ToString() },
                { "mchnt_cd", mchnt_cd },
                { "sub_mchnt_cd", sub_mchnt_cd },
                { "mchnt_mcc", mchnt_mcc },
                { "bank_id", bank_id },
                { "jydm", "P04MC021" }
            };
            string sign = CreateSign(headMap, o, pfxFilePath, pfxPassword);
            Km_Log.WriteLog("退款 签名数据：" + sign);
            headMap.Add("X-Uop-Signature", sign);
            byte[] keyByte = AESHelper.genAESKey();
            string key = RSAEncrypt(keyByte, pubFilePath);
            Km_Log.WriteLog("退款 密钥key密文:" + key);
            headMap.Add("X-Uop-Encrypted-Key", key);
            string postdata = Json.ToJson(o).Trim();
            Km_Log.WriteLog("退款 body:" + postdata);
            string encryptText = AESHelper.AESEncrypt(postdata, keyByte);
            Km_Log.WriteLog("退款 加密后的请求体数据：" + encryptText);
            try
            {
                string backData = ClassDoPost(url, headMap, encryptText, "application/json", "application/json");
                Km_Log.WriteLog("退款 银行返回：" + backData);
                byte[] backName = null;
                if (backAESKey.Length > 0)
                {
                    backName = RSADecrypt(backAESKey, pfxFilePath, pfxPassword);
                    backData = AESHelper.AESDecrypt(backData, backName);
                    Km_Log.WriteLog("退款 银行返回结果解密：" + backData);
                    JObject config = JsonConvert.DeserializeObject<JObject>(backData);
                    string code = config["uop_code"].ToString();
                    string msg = config["uop_msg"].ToString();
                    Km_Log.WriteLog("退款 返回码:" + code + " 结果描述：" + msg + ";");
                    // Failure requires a code longer than two characters that is not UC000000 and
                    // starts with UC, 76, ES or ER. For example, "UC100001" and "ES0001" fail,
                    // while "UC000000", "10000", "AB1234" and an empty code all count as success.
                    if (code.Length > 2 && code != "UC000000" && (code.Substring(0, 2) == "UC" || code.Substring(0, 2) == "76" || code.Substring(0, 2) == "ES" || code.Substring(0, 2) == "ER"))
                    {
                        UnionPayParm.msg = "退款失败：" + code + ";错误描述：" + msg;
                        Km_Log.WriteLog(UnionPayParm.msg);
                        return -1;
                    }
                    else
                    {
                        // The refund's own tradeId becomes payparm.OrderNo, and Return_Search
                        // queries that number rather than the original order.
                        payparm.PayType = NumPayType.Return;
                        payparm.OrderNo = tradeId;
                        return 0;
                    }
                }
                else
                {
                    UnionPayParm.msg = "退款失败：读取银行返回的key失败:" + backAESKey;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("退款 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                string str = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + tradeId;
                payparm.PayType = NumPayType.Return;
                return CheckOrderOverTime(tradeId, payparm, str);
            }
        }
        /// <summary>
        /// Queries a refund's state by payparm.OrderNo. It maps codes exactly as Pay_Search does: 1
        /// for success, 0 for 10000, 000001 or state 9, and -1 otherwise.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            string url = Ini.ReadString("UNIONPAY", "url", "https://ebank.bankwf.com");
            string mchnt_cd = Ini.ReadString("UNIONPAY", "mchnt_cd", "");
            string appid = Ini.ReadString("UNIONPAY", "appid", "");
            string sub_mchnt_cd = Ini.ReadString("UNIONPAY", "sub_mchnt_cd", "");
            string mchnt_mcc = Ini.ReadString("UNIONPAY", "mchnt_mcc", "");
            string bank_id = Ini.ReadString("UNIONPAY", "bank_id", "");
            string pfxFilePath = Ini.ReadString("UNIONPAY", "pfxFilePath", "");
            string pubFilePath = Ini.ReadString("UNIONPAY", "pubFilePath", "");
            string pfxPassword = Ini.ReadString("UNIONPAY", "pfxPassword", "");
            string tradeId = NewPayOrderNo(0);
            url = url.TrimEnd(new char[] { '/' }) + "/uop/api/pos/paypro/order/status/query/v2";
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 地址 ==> " + url);
            Dictionary<string, Object> headMap = new Dictionary<string, Object>();
            headMap.Add("X-Uop-Api-Code", "OPC108960202000100001300");
            headMap.Add("X-Uop-App-Id", appid);
            headMap.Add("X-Uop-Unique-No", tradeId);
            headMap.Add("X-Uop-Timestamp", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            JObject o = new JObject
            {
                { "src_sys_id", "MCPS" },
                { "channel_id", "ILLT" },
                { "time_stamp", DateTime.Now.ToString("yyyyMMddHHmmss") },
                { "sys_seqno", tradeId },
                { "merch_order_no", payparm.OrderNo },
                { "mchnt_cd", mchnt_cd },
                { "sub_mchnt_cd", sub_mchnt_cd },
                { "mchnt_mcc", mchnt_mcc },
                { "bank_id", bank_id },
                { "jydm", "T00MC021" }
            };
            string sign = CreateSign(headMap, o, pfxFilePath, pfxPassword);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 签名数据：" + sign);
            headMap.Add("X-Uop-Signature", sign);
            byte[] keyByte = AESHelper.genAESKey();
            string key = RSAEncrypt(keyByte, pubFilePath);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 密钥key密文:" + key);
            headMap.Add("X-Uop-Encrypted-Key", key);
            string postdata = Json.ToJson(o).Trim();
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 body:" + postdata);
            string encryptText = AESHelper.AESEncrypt(postdata, keyByte);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 加密后的请求体数据：" + encryptText);
            int i = 0;
            try
            {
                string backData = ClassDoPost(url, headMap, encryptText, "application/json", "application/json");
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 银行返回：" + backData);
                byte[] backName = null;
                if (backAESKey.Length > 0)
                {
                    backName = RSADecrypt(backAESKey, pfxFilePath, pfxPassword);
                    backData = AESHelper.AESDecrypt(backData, backName);
                    Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 银行返回结果解密：" + backData);
                    JObject config = JsonConvert.DeserializeObject<JObject>(backData);
                    string code = config["uop_code"].ToString();
                    string msg = config["uop_msg"].ToString();
                    Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 返回码:" + code + " 结果描述：" + msg + ";");
                    if (backData.Contains("\"uop_data\""))
                    {
                        // Like Pay_Search, this reads trans_state from uop_data after turning it
                        // back into text, so the same nesting assumptions apply.
                        string codes = JsonConvert.DeserializeObject<JObject>(config["uop_data"].ToString())["trans_state"].ToString();
                        if (code == "UC000000" && codes == "0")
                        {
                            UnionPayParm.msg = "退款成功";
                            UnionPayParm.CardNo = payparm.OrderNo;
                            Km_Log.WriteLog("退款成功！"); i = 1;
                        }
                        else if (code == "10000" || code == "000001" || codes == "9") { i = 0; }
                        else
                        {
                            if (codes == "8") { msg = "已撤销"; } else { msg = "失败"; }
                            UnionPayParm.msg = "退款失败：订单状态:" + codes + ";错误描述：" + msg;
                            Km_Log.WriteLog(UnionPayParm.msg);
                            i = -1;
                        }
                    }
                    else
                    {
                        UnionPayParm.msg = "退款失败：" + code + ";错误描述：" + msg;
                        Km_Log.WriteLog(UnionPayParm.msg);
                        i = -1;
                    }
                }
                else
                {
                    UnionPayParm.msg = "退款失败：读取银行返回的key失败:" + backAESKey;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    i = -1;
                }
            }
            catch (Exception ex)
            {
                // Unlike the other handlers, this one reports payparm.OrderNo instead of the
                // query's tradeId, does not set PayType, and calls the four-argument
                // CheckOrderOverTime overload with a fixed type label.
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询数据异常:" + ex.Message.ToString() + ";走人工确认");
                string str = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + payparm.OrderNo;
                i = CheckOrderOverTime(payparm.OrderNo, "退货/RETURN", str, "");
            }
            return i;
        }

        /// <summary>
        /// Builds the string to sign from a hash of the body plus every entry already in head, then
        /// RSA-signs it with the PFX key and returns Base64, or "" on any error inside the try
        /// block.
        /// </summary>
        public string CreateSign(Dictionary<string, Object> head, JObject strsign, string pfxFilePath, string pfxPassword)
        {
            JObject jsonBody = new JObject();
            // The body enters the signature only as this hash, placed under the key "Body" next to
            // the header entries.
            string sign = Sha256Helper.GetSHA256HashFromString(Json.ToJson(strsign));
            jsonBody.Add("Body", sign);
            // Each header value is added as text. A header key equal to "Body", or a repeated key,
            // makes JObject.Add throw here; this code is outside the try block, so the exception
            // reaches the caller.
            foreach (KeyValuePair<string, Object> entry in head)
            {
                jsonBody.Add(entry.Key, entry.Value.ToString());
            }
            // RSAHelperB.JsonSort produces the exact text that is signed and logged.
            string signdata = RSAHelperB.JsonSort(jsonBody);
            Km_Log.WriteLog("待签名字符串:" + signdata);
            try
            {
                var privateKey = GetPrivateKey(pfxFilePath, pfxPassword);
                RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
                // Exporting with true includes the private parameters, which works only because
                // GetPrivateKey loads the PFX as Exportable; otherwise this throws, and the catch
                // returns "".
                RSAParameters parameters = privateKey.ExportParameters(true);
                provider.ImportParameters(parameters);
                using (var sha256 = new SHA256CryptoServiceProvider())
                {
                    // SignData with the SHA-256 OID string hashes the UTF-8 bytes and signs them
                    // with PKCS#1 v1.5 padding; the Base64 result becomes the X-Uop-Signature
                    // header.
                    return Convert.ToBase64String(provider.SignData(Encoding.UTF8.GetBytes(signdata), "2.16.840.1.101.3.4.2.1"));
                }
            }
            catch (Exception ex)
            {
                // The error is only logged; callers get "" and still send the request.
                Km_Log.WriteLog("签名数据异常:" + ex.Message.ToString());
                return "";
            }
        }

        private static RSACryptoServiceProvider GetPrivateKey(string priKeyFile, string keyPwd)
        {
            // A wrong password or path throws here. The Exportable flag is needed for CreateSign's
            // ExportParameters(true).
            var cert = new X509Certificate2(priKeyFile, keyPwd, X509KeyStorageFlags.Exportable);
            // The cast throws if the certificate's key object is not an RSACryptoServiceProvider.
            return (RSACryptoServiceProvider)cert.PrivateKey;
        }

        private static RSACryptoServiceProvider GetPublicKey(string pubKeyFile)
        {
            // Only the certificate's public key is used, to wrap each request's AES key.
            var cert = new X509Certificate2(pubKeyFile);
            return (RSACryptoServiceProvider)(cert.PublicKey.Key);
        }

        /// <summary>
        /// Posts postData as UTF-8 with the given headers and returns the response text. As a side
        /// effect it sets backAESKey from the reply, and it logs and rethrows every exception.
        /// </summary>
        public string ClassDoPost(string url, Dictionary<string, Object> head, string postData, string contentType, string acceptType)
        {
            try
            {
                string backStr = "";
                // The ServicePointManager settings made here apply to the whole process, not just
                // this request, and they are reapplied on every call.
                System.Net.ServicePointManager.CheckCertificateRevocationList = true;
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // This callback accepts a server certificate only when there are no SSL policy
                // errors at all.
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.ContentType = contentType;
                // The request uses HTTP/1.0 without keep-alive, a 20,000 ms timeout and no proxy.
                request.ProtocolVersion = HttpVersion.Version10;
                request.Accept = acceptType;
                request.Method = "POST";
                request.KeepAlive = false;
                request.UserAgent = "Mozilla/4.0 (compatible; MSIE 7.0; Windows NT 5.2; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                request.Timeout = 20000;
                request.Proxy = null;
                request.KeepAlive = false;
                // Every header in the map is copied, including the signature and the wrapped key.
                foreach (KeyValuePair<string, Object> entry in head)
                {
                    request.Headers.Add(entry.Key, entry.Value.ToString());
                }
                ServicePointManager.CheckCertificateRevocationList = true;
                ServicePointManager.DefaultConnectionLimit = 100;
                ServicePointManager.Expect100Continue = false;
                Byte[] byteArray = Encoding.UTF8.GetBytes(postData);
                using (Stream myResponseStream = request.GetRequestStream())
                {
                    myResponseStream.Write(byteArray, 0, byteArray.Length);
                    myResponseStream.Close();
                }
                // GetResponse throws a WebException for error statuses, so the non-200 branch
                // below sees only other statuses that complete normally.
                using (HttpWebResponse searchResponse = (HttpWebResponse)request.GetResponse())
                {
                    StreamReader myStreamReader = new StreamReader(searchResponse.GetResponseStream(), Encoding.UTF8);
                    backStr = myStreamReader.ReadToEnd();
                    myStreamReader.Close();
                    myStreamReader.Dispose();
                    int StatusCode = (int)searchResponse.StatusCode;
                    // A status other than 200 clears backAESKey, so callers then take their "key
                    // failed" branch.
                    if (200 != StatusCode)
                    {
                        backAESKey = "";
                    }
                    else
                    {
                        // Headers.Get returns null when the header is absent, which makes the
                        // callers' Length check throw.
                        backAESKey = searchResponse.Headers.Get("X-Uop-Encrypted-Key");
                    }
                }
                return backStr;
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("ClassDoPost异常:" + ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Installed as the process-wide validation callback by ClassDoPost.
        /// </summary>
        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// 使用公钥对秘钥进行RSA加密
        /// </summary>
        private string RSAEncrypt(byte[] key, string pubFilePath)
        {
            // Loads the bank certificate from disk on every call.
            var rsa = GetPublicKey(pubFilePath);
            using (MemoryStream sPlaintext = new MemoryStream(key))
            using (MemoryStream obfuscatedStream = new MemoryStream())
            {
                // PKCS#1 v1.5 padding takes 11 bytes, so each chunk holds at most KeySize/8 − 11
                // bytes. With a 2048-bit key that is 245 bytes, so a typical AES key fits in one
                // chunk and produces one 256-byte block.
                int bufferSize = rsa.KeySize / 8 - 11;
                byte[] buffer = new byte[bufferSize];
                while (true)
                {
                    int readSize = sPlaintext.Read(buffer, 0, bufferSize);
                    if (readSize <= 0)
                    {
                        break;
                    }
                    byte[] temp = new byte[readSize];
                    Array.Copy(buffer, 0, temp, 0, readSize);
                    // Passing false selects PKCS#1 v1.5 padding instead of OAEP; the bank must
                    // unwrap with the same padding.
                    byte[] encrypt = rsa.Encrypt(temp, false);
                    obfuscatedStream.Write(encrypt, 0, encrypt.Length);
                }
                // The encrypted blocks are concatenated and then Base64-encoded, for example 256
                // bytes becoming 344 characters.
                return Convert.ToBase64String(obfuscatedStream.ToArray());
            }
        }

        /// <summary>
        /// 使用私钥对秘钥进行RSA解密
        /// </summary>
        private byte[] RSADecrypt(string content, string pfxFilePath, string pfxPassword)
        {
            // Decrypts Base64 RSA ciphertext with the PFX private key. The key object is disposed
            // when the method finishes.
            using (var rsa = GetPrivateKey(pfxFilePath, pfxPassword))
            {
                byte[] cipherData = Convert.FromBase64String(content);
                // Ciphertext is read in whole-key-size blocks, for example 256 bytes for a
                // 2048-bit key, the same size RSAEncrypt writes.
                int blockSize = rsa.KeySize / 8;
                byte[] buffer = new byte[blockSize];
                using (MemoryStream sPlaintext = new MemoryStream(cipherData))
                using (MemoryStream obfuscatedStream = new MemoryStream())
                {
                    byte[] temp = null;
                    while (true)
                    {
                        int readSize = sPlaintext.Read(buffer, 0, blockSize);
                        if (readSize <= 0)
                        {
                            break;
                        }
                        byte[] block = new byte[readSize];
                        Array.Copy(buffer, 0, block, 0, readSize);
                        // The false flag selects PKCS#1 v1.5 padding, which matches the padding
                        // RSAEncrypt uses.
                        temp = rsa.Decrypt(block, false);
                        obfuscatedStream.Write(temp, 0, temp.Length);
                    }
                    // Returns the plaintext of the last block read, which is the whole key when
                    // the ciphertext is a single block. Empty content ends the loop at once and
                    // returns null.
                    return temp;
                }
            }

        }
    }
}
