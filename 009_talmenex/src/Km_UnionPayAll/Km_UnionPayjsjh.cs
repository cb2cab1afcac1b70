/*
 * Runs scan-code sales and refunds against a bank aggregation payment service through JSON POST
 * requests, with its settings in the UNIONPAY section of kmjxc.ini. Pay_Detail and Return_Detail
 * check six settings, open the settings dialog if any is empty, and take a code from a scan
 * dialog. They then post the request and map the reply to 1 (done), -1 (failed) or 0 (not final,
 * with the returned traceNo kept in payparm.OrderNo). Pay_Search and Return_Search send that
 * traceNo to query endpoints and map replies the same way, but return 2 when the call or parsing
 * throws. Every request goes through ClassDoPost, and MaskToken hides the token before request
 * bodies are logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// The four overrides put their messages and results into the shared UnionPayParm and into the
    /// PayParameter passed in. The configuration arrays set up in the constructor are handed to the
    /// settings dialog whenever a setting is missing.
    /// </summary>
    public class Km_UnionPayjsjh : Km_UnionPayClass
    {
        public Km_UnionPayjsjh()
        {
            // str_name, str_ini and str_Desc are parallel arrays: entry i of each gives the label,
            // the ini key and the hint for one setting. All three must keep six entries in the
            // same order, or the dialog will pair a label with the wrong key.
            str_name = new string[6] { "请求地址", "token", "商户号", "店员号", "门店号", "终端号" };
            str_ini = new string[6] { "url", "token", "mchntCd", "staffId", "shopId", "deviceId" };
            funType = "5";
            // Hints shown next to each setting, in the same order as the keys in str_ini.
            str_Desc = new string[6] { "请填写银行方的域名地址,如：http://203.0.113.10:5010"
                , "请填写银行方提供的token，如：xxxxxxxx=="
                , "请填写银行方提供的商户号,如:123456789012345"
                , "请填写银行方提供的店员号,如:0001"
                , "请填写银行方提供的门店号,如:100000000000000000"
                , "请填写银行方提供的终端设备号,如:00000001" };
            AcceptFlag = true;
        }
        /// <summary>
        /// Holds a code and label, then the class name after the '*'. The digit before the '*'
        /// matches the funType set in the constructor.
        /// </summary>
        public static string UnionType = "JSJH:江苏省联社聚合支付5*Km_UnionPayjsjh";

        /// <summary>
        /// Sale flow: load settings, get a code from the scan dialog, post it with the amount, then
        /// run the layered reply checks. Returns 1 when transStatus is "02", -1 on any rejection or
        /// cancel, 0 when the status is not final, and whatever CheckOrderOverTime returns when an
        /// exception occurs.
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)
        {
            string wg_result = "";      //返回参数
            string AuthCode = "";       //银行方授权码
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string token = Ini.ReadString("UNIONPAY", "token", "");
            string staffId = Ini.ReadString("UNIONPAY", "staffId", "");
            string mchntCd = Ini.ReadString("UNIONPAY", "mchntCd", "");
            string deviceId = Ini.ReadString("UNIONPAY", "deviceId", "");
            string shopId = Ini.ReadString("UNIONPAY", "shopId", "");
            // One empty key is enough to open the settings dialog before any request is sent.
            if (url == "" || token == "" || mchntCd == "" || staffId == "" || deviceId == "" || shopId == "")
            {
                Km_UnionPayMsgInfo ufrm = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                ufrm.ShowDialog();
                // A non-empty ReTurn from the dialog ends the sale with that text as the message.
                if (ufrm.ReTurn != "")
                {
                    UnionPayParm.msg = ufrm.ReTurn;
                    return -1;
                }
                // The six keys are read again after the dialog closes, so values saved to
                // kmjxc.ini there are used for this request.
                url = Ini.ReadString("UNIONPAY", "url", "");
                token = Ini.ReadString("UNIONPAY", "token", "");
                staffId = Ini.ReadString("UNIONPAY", "staffId", "");
                mchntCd = Ini.ReadString("UNIONPAY", "mchntCd", "");
                deviceId = Ini.ReadString("UNIONPAY", "deviceId", "");
                shopId = Ini.ReadString("UNIONPAY", "shopId", "");
            }
            // The "W" mode scan dialog supplies the code. An empty Returns means the operator
            // cancelled, and the sale stops with -1.
            Km_UnionPaywayInfo fpayway = new Km_UnionPaywayInfo("W");
            fpayway.ShowDialog();
            AuthCode = fpayway.Returns;
            if (AuthCode == "")
            {
                UnionPayParm.msg = "取消扫码支付消费操作！";
                return -1;
            }
            // PayMemo is derived from the scanned code before the request is sent, so it is set
            // even if the bank later rejects the sale.
            UnionPayParm.PayMemo = GetPayWay(AuthCode);
            // Trailing slashes are trimmed first, so a base url ending in "/" or "//" still gets
            // exactly one slash before "interface".
            url = url.TrimEnd(new char[] { '/' }) + "/interface/shenglianshe/001301";
            Km_Log.WriteLog("消费 地址 ==> " + url);
            // terminal_unitno and mchntCd both carry the merchant number. The scanned code goes
            // out as authCode.
            string sendJson = Json.ToJson(new Dictionary<string, object>
            {
                { "accesstoken", token},
                { "channelcode", "982"},
                { "terminal_unitno", mchntCd},
                { "deviceId", deviceId},
                { "mchntCd", mchntCd},
                { "staffId", staffId},
                { "shopId", shopId},
                { "transAmount", (UnionPayParm.SaleMoney * 100).ToString()},
                { "authCode", AuthCode},
            });
            // The token is masked only in the logged copy; the body that is actually posted still
            // carries the real token.
            Km_Log.WriteLog("消费 传入参数：" + MaskToken(sendJson, token));
            try
            {
                // A 20-second timeout. ClassDoPost rethrows network errors, so they land in the
                // catch below.
                string reply = ClassDoPost(url, sendJson, "application/json", "application/json", 20);
                Km_Log.WriteLog("消费 银行返回：" + reply);
                // A missing key makes the JObject indexer return null, so the ToString calls that
                // follow throw. That also sends a malformed reply to the catch block.
                Newtonsoft.Json.Linq.JObject jsonObject = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(reply);
                string bankSuccess = jsonObject["success"].ToString();
                string bankMessage = jsonObject["message"].ToString();
                // Checks run from the outer envelope inward: success, then code, then
                // response.respCode, then transInfo.transStatus. ToLower lets "True" pass as well
                // as "true".
                if (bankSuccess.ToLower() != "true")
                {
                    UnionPayParm.msg = "消费失败：" + bankSuccess + ";错误描述：" + bankMessage;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                // Only "000000" counts as accepted at this level. The failure message reuses the
                // envelope message text.
                string bankCode = jsonObject["code"].ToString();
                if (bankCode != "000000")
                {
                    UnionPayParm.msg = "消费失败：" + bankCode + ";错误描述：" + bankMessage;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                // respCode must be "00" before transInfo is read at all.
                string rspCode = jsonObject["response"]["respCode"].ToString();
                string rspMsg = jsonObject["response"]["respMsg"].ToString();
                if (rspCode != "00")
                {
                    UnionPayParm.msg = "消费失败：" + rspCode + ";错误描述：" + rspMsg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                string transStatus = jsonObject["response"]["transInfo"]["transStatus"].ToString();
                string transStatusDesc = jsonObject["response"]["transInfo"]["transStatusDesc"].ToString();
                // Status "02" is final success. outTradeNo is kept in UnionPayParm.CardNo, and a
                // refund later sends a value under origOutTradeNo.
                if (transStatus == "02")
                {
                    UnionPayParm.msg = "消费成功";
                    UnionPayParm.CardNo = jsonObject["response"]["transInfo"]["outTradeNo"].ToString();
                    Km_Log.WriteLog(" 消费成功！");
                    return 1;
                }
                else if (transStatus == "05")
                {
                    // Status "05" is a final failure, reported with the bank's status description.
                    UnionPayParm.msg = "消费失败：" + transStatus + ";错误描述：" + transStatusDesc;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                // Any other status, for example "01", counts as not final. The bank's traceNo goes
                // into payparm.OrderNo, which Pay_Search posts as traceNo.
                payparm.PayType = NumPayType.Pay;
                payparm.OrderNo = jsonObject["response"]["transInfo"]["traceNo"].ToString();
                payparm.ext1 = wg_result;
                return 0;
            }
            catch(Exception ex)
            {
                
                // Reached for timeouts, HTTP errors, invalid JSON or missing fields. In all of
                // these cases the outcome of the sale is unknown.
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                // The message ends with an empty voucher label, and CheckOrderOverTime receives it
                // together with an empty first argument.
                string SaveMsg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：";
                payparm.PayType = NumPayType.Pay;
                // PayType is set to Pay just before this, so payparm describes a sale when
                // CheckOrderOverTime receives it. Its result becomes the return value.
                return CheckOrderOverTime("", payparm, SaveMsg);
            }
        }
        /// <summary>
        /// Queries a pending sale by payparm.OrderNo. It reads the same six keys without the
        /// settings dialog, and maps replies exactly like Pay_Detail.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            string wg_result = "";                     //返回参数       
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string token = Ini.ReadString("UNIONPAY", "token", "");
            string staffId = Ini.ReadString("UNIONPAY", "staffId", "");
            string mchntCd = Ini.ReadString("UNIONPAY", "mchntCd", "");
            string deviceId = Ini.ReadString("UNIONPAY", "deviceId", "");
            string shopId = Ini.ReadString("UNIONPAY", "shopId", "");
            // The query endpoint differs from the sale endpoint only in its last path segment.
            url = url.TrimEnd(new char[] { '/' }) + "/interface/shenglianshe/001303";
            // TryCount appears only in log text, to tell repeated queries apart.
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询 地址 ==> " + url);
            // The body carries traceNo in place of the amount and the scanned code.
            string sendJson = Json.ToJson(new Dictionary<string, object>
            {
                { "accesstoken", token},
                { "channelcode", "982"},
                { "terminal_unitno", mchntCd},
                { "deviceId", deviceId},
                { "mchntCd", mchntCd},
                { "staffId", staffId},
                { "shopId", shopId},
                { "traceNo", payparm.OrderNo },
            });
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询 传入参数：" + MaskToken(sendJson, token));
            try
            {
                string reply = ClassDoPost(url, sendJson, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询 银行返回：" + reply);
                Newtonsoft.Json.Linq.JObject jsonObject = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(reply);
                string bankSuccess = jsonObject["success"].ToString();
                string bankMessage = jsonObject["message"].ToString();
                // These rejection checks return -1 just as the sale does, so a query that is
                // refused counts as a failed sale.
                if (bankSuccess.ToLower() != "true")
                {
                    UnionPayParm.msg = "消费失败：" + bankSuccess + ";错误描述：" + bankMessage;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }

                string bankCode = jsonObject["code"].ToString();
                if (bankCode != "000000")
                {
                    UnionPayParm.msg = "消费失败：" + bankCode + ";错误描述：" + bankMessage;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                string rspCode = jsonObject["response"]["respCode"].ToString();
                string rspMsg = jsonObject["response"]["respMsg"].ToString();
                if (rspCode != "00")
                {
                    UnionPayParm.msg = "消费失败：" + rspCode + ";错误描述：" + rspMsg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                string transStatus = jsonObject["response"]["transInfo"]["transStatus"].ToString();
                string transStatusDesc = jsonObject["response"]["transInfo"]["transStatusDesc"].ToString();
                // "02" means the earlier sale has now completed. outTradeNo is stored in CardNo,
                // as on a direct success.
                if (transStatus == "02")
                {
                    UnionPayParm.msg = "消费成功";
                    UnionPayParm.CardNo = jsonObject["response"]["transInfo"]["outTradeNo"].ToString();
                    Km_Log.WriteLog(" 消费成功！");
                    return 1;
                }
                else if (transStatus == "05")
                {
                    UnionPayParm.msg = "消费失败：" + transStatus + ";错误描述：" + transStatusDesc;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                // The status is still not final. OrderNo is overwritten with the traceNo from this
                // reply, so the next query uses the latest value.
                payparm.PayType = NumPayType.Pay;
                payparm.OrderNo = jsonObject["response"]["transInfo"]["traceNo"].ToString();
                payparm.ext1 = wg_result;
                return 0;
            }
            catch(Exception ex)
            {
                // An exception here returns 2, a code separate from the 1, 0 and -1 used for
                // parsed replies.
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                payparm.PayType = NumPayType.Pay;
                return 2;
            }
        }
        /// <summary>
        /// Refund flow: the same settings check, then a "W1" scan dialog. The order number is then
        /// posted to the refund endpoint. Return codes match Pay_Detail, and PayType is set to
        /// Return instead of Pay.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            string wg_result = "";      //返回参数
            string AuthCode = "";       //银行方授权码
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string token = Ini.ReadString("UNIONPAY", "token", "");
            string staffId = Ini.ReadString("UNIONPAY", "staffId", "");
            string mchntCd = Ini.ReadString("UNIONPAY", "mchntCd", "");
            string deviceId = Ini.ReadString("UNIONPAY", "deviceId", "");
            string shopId = Ini.ReadString("UNIONPAY", "shopId", "");
            if (url == "" || token == "" || mchntCd == "" || staffId == "" || deviceId == "" || shopId == "")
            {
                Km_UnionPayMsgInfo ufrm = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                ufrm.ShowDialog();
                if (ufrm.ReTurn != "")
                {
                    UnionPayParm.msg = ufrm.ReTurn;
                    return -1;
                }
                url = Ini.ReadString("UNIONPAY", "url", "");
                token = Ini.ReadString("UNIONPAY", "token", "");
                staffId = Ini.ReadString("UNIONPAY", "staffId", "");
                mchntCd = Ini.ReadString("UNIONPAY", "mchntCd", "");
                deviceId = Ini.ReadString("UNIONPAY", "deviceId", "");
                shopId = Ini.ReadString("UNIONPAY", "shopId", "");
            }
            // The value taken from the "W1" dialog is sent as origOutTradeNo, not as an auth code.
            Km_UnionPaywayInfo fpayway = new Km_UnionPaywayInfo("W1");
            fpayway.ShowDialog();
            AuthCode = fpayway.Returns;
            if (AuthCode == "")
            {
                // An empty dialog result cancels the refund with -1 before any request is made.
                UnionPayParm.msg = "取消扫码支付退款操作！";
                return -1;
            }
            url = url.TrimEnd(new char[] { '/' }) + "/interface/shenglianshe/001304";
            Km_Log.WriteLog("退款 地址 ==> " + url);
            // refundFee is the full SaleMoney times 100, the same scaling the sale uses.
            string sendJson = Json.ToJson(new Dictionary<string, object>
            {
                { "accesstoken", token},
                { "channelcode", "982"},
                { "terminal_unitno", mchntCd},
                { "deviceId", deviceId},
                { "mchntCd", mchntCd},
                { "staffId", staffId},
                { "shopId", shopId},
                { "refundFee", (UnionPayParm.SaleMoney * 100).ToString()},
                { "origOutTradeNo", AuthCode},
            });
            Km_Log.WriteLog("退款 传入参数：" + MaskToken(sendJson, token));
            try
            {
                string reply = ClassDoPost(url, sendJson, "application/json", "application/json", 20);
                Km_Log.WriteLog("退款 银行返回：" + reply);
                Newtonsoft.Json.Linq.JObject jsonObject = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(reply);
                string bankSuccess = jsonObject["success"].ToString();
                string bankMessage = jsonObject["message"].ToString();
                if (bankSuccess.ToLower() != "true")
                {
                    UnionPayParm.msg = "退款失败：" + bankSuccess + ";错误描述：" + bankMessage;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                string bankCode = jsonObject["code"].ToString();
                if (bankCode != "000000")
                {
                    UnionPayParm.msg = "退款失败：" + bankCode + ";错误描述：" + bankMessage;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                string rspCode = jsonObject["response"]["respCode"].ToString();
                string rspMsg = jsonObject["response"]["respMsg"].ToString();
                if (rspCode != "00")
                {
                    UnionPayParm.msg = "退款失败：" + rspCode + ";错误描述：" + rspMsg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                string transStatus = jsonObject["response"]["transInfo"]["transStatus"].ToString();
                string transStatusDesc = jsonObject["response"]["transInfo"]["transStatusDesc"].ToString();
                // "02" is a finished refund. The bank's outTradeNo goes into UnionPayParm.CardNo.
                if (transStatus == "02")
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = jsonObject["response"]["transInfo"]["outTradeNo"].ToString();
                    Km_Log.WriteLog(" 退款成功！");
                    return 1;
                }
                else if (transStatus == "05")
                {
                    UnionPayParm.msg = "退款失败：" + transStatus + ";错误描述：" + transStatusDesc;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                // A refund that is not final keeps its traceNo in payparm.OrderNo for
                // Return_Search.
                payparm.PayType = NumPayType.Return;
                payparm.OrderNo = jsonObject["response"]["transInfo"]["traceNo"].ToString();
                payparm.ext1 = wg_result;
                return 0;
            }
            catch(Exception ex)
            {
                
                Km_Log.WriteLog("退款 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                string SaveMsg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：";
                payparm.PayType = NumPayType.Return;
                // As in the sale path, an exception hands payparm to CheckOrderOverTime, this time
                // with PayType set to Return.
                return CheckOrderOverTime("", payparm, SaveMsg);
            }
        }
        /// <summary>
        /// Queries a pending refund by payparm.OrderNo through its own endpoint. The reply is
        /// mapped like Return_Detail, and an exception returns 2.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            string wg_result = "";                     //返回参数       
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string token = Ini.ReadString("UNIONPAY", "token", "");
            string staffId = Ini.ReadString("UNIONPAY", "staffId", "");
            string mchntCd = Ini.ReadString("UNIONPAY", "mchntCd", "");
            string deviceId = Ini.ReadString("UNIONPAY", "deviceId", "");
            string shopId = Ini.ReadString("UNIONPAY", "shopId", "");
            url = url.TrimEnd(new char[] { '/' }) + "/interface/shenglianshe/001305";
            Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 地址 ==> " + url);
            string sendJson = Json.ToJson(new Dictionary<string, object>
            {
                { "accesstoken", token},
                { "channelcode", "982"},
                { "terminal_unitno", mchntCd},
                { "deviceId", deviceId},
                { "mchntCd", mchntCd},
                { "staffId", staffId},
                { "shopId", shopId},
                { "traceNo", payparm.OrderNo },
            });
            // The body differs from Pay_Search only in the endpoint it is sent to. Both use
            // traceNo from payparm.OrderNo.
            Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 传入参数：" + MaskToken(sendJson, token));
            try
            {
                string reply = ClassDoPost(url, sendJson, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 银行返回：" + reply);
                Newtonsoft.Json.Linq.JObject jsonObject = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(reply);
                string bankSuccess = jsonObject["success"].ToString();
                string bankMessage = jsonObject["message"].ToString();
                if (bankSuccess.ToLower() != "true")
                {
                    UnionPayParm.msg = "退款失败：" + bankSuccess + ";错误描述：" + bankMessage;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }

                string bankCode = jsonObject["code"].ToString();
                if (bankCode != "000000")
                {
                    UnionPayParm.msg = "退款失败：" + bankCode + ";错误描述：" + bankMessage;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                string rspCode = jsonObject["response"]["respCode"].ToString();
                string rspMsg = jsonObject["response"]["respMsg"].ToString();
                if (rspCode != "00")
                {
                    UnionPayParm.msg = "退款失败：" + rspCode + ";错误描述：" + rspMsg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                string transStatus = jsonObject["response"]["transInfo"]["transStatus"].ToString();
                string transStatusDesc = jsonObject["response"]["transInfo"]["transStatusDesc"].ToString();
                if (transStatus == "02")
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = jsonObject["response"]["transInfo"]["outTradeNo"].ToString();
                    Km_Log.WriteLog(" 退款成功！");
                    return 1;
                }
                else if (transStatus == "05")
                {
                    UnionPayParm.msg = "退款失败：" + transStatus + ";错误描述：" + transStatusDesc;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                // The refund is still pending; the newest traceNo replaces OrderNo for the next
                // query.
                payparm.PayType = NumPayType.Return;
                payparm.OrderNo = jsonObject["response"]["transInfo"]["traceNo"].ToString();
                payparm.ext1 = wg_result;
                return 0;
            }
            catch(Exception ex)
            {
                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                // PayType stays Return, so the caller can still tell a refund from a sale after
                // this exception.
                payparm.PayType = NumPayType.Return;
                
                return 2;
            }
        }

        /// <summary>
        /// A null or empty json or token returns json unchanged. Otherwise every occurrence of the
        /// token is replaced, including any inside other field values.
        /// </summary>
        private string MaskToken(string json, string token)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(token))
                return json;
            return json.Replace(token, "******");
        }

        //通讯
        public override string ClassDoPost(string url, string postData, string contentType, string acceptType, int timeout = 20)
        {
            // Posts postData and returns the whole response body as a UTF-8 string. Every
            // exception is logged and rethrown, so each caller's catch decides the outcome.
            try
            {
                string postflag = Ini.ReadString("UNIONPAY", "postflag", "0");  //获取标记
                // timeout is in seconds: the default of 20 becomes 20000 milliseconds for
                // request.Timeout.
                int time = Convert.ToInt32(timeout) * 1000;              //设置超时

                //先获取配置文件参数 再发送通讯
                string proxy_ip = "";
                string proxy_port = "";
                // The proxy is read only when cbx_Proxy is exactly "true"; the comparison is
                // case-sensitive.
                if (Ini.ReadString("UNIONPAY", "cbx_Proxy", "") == "true")
                {
                    proxy_ip = Ini.ReadString("UNIONPAY", "ProxyIP", "");
                    proxy_port = Ini.ReadString("UNIONPAY", "ProxyPort", "");
                    Km_Log.WriteLog("代理：http://" + proxy_ip + ":" + proxy_port);
                }

                //解决连接池满的问题 Could not create SSL/TLS secure channel.
                System.Net.ServicePointManager.CheckCertificateRevocationList = true;
                // ServicePointManager settings are process-wide, so these protocol and certificate
                // settings apply to every later request in the application, not just this one.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls12;
                // Certificates are judged by ValidateServerCertificate on each TLS handshake from
                // this point on.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate);
                System.Net.HttpWebRequest request = System.Net.WebRequest.Create(url) as System.Net.HttpWebRequest;
                request.ContentType = contentType;
                request.ProtocolVersion = System.Net.HttpVersion.Version11;
                request.Accept = acceptType;
                request.Method = "POST";
                // Without keep-alive, each post opens a new connection and then closes it.
                request.KeepAlive = false;
                request.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)";
                // HttpWebRequest.Timeout covers GetRequestStream and GetResponse. The read of the
                // response body is limited separately.
                request.Timeout = time;

                //设置代理为空，不与其他通讯占用同一个代理
                request.Proxy = null;

                request.KeepAlive = false;
                // The proxy set on the request is used only when both host and port are non-empty.
                // Otherwise the request keeps the null proxy set just above and connects directly.
                if (proxy_ip != "" && proxy_port != "")
                {
                    System.Net.WebProxy proxy = new System.Net.WebProxy();
                    proxy.Address = new Uri("http://" + proxy_ip + ":" + proxy_port);
                    request.Proxy = proxy;
                }
                System.Net.ServicePointManager.CheckCertificateRevocationList = true;
                System.Net.ServicePointManager.DefaultConnectionLimit = 100;
                // The body is sent without waiting for a 100-Continue reply from the server.
                System.Net.ServicePointManager.Expect100Continue = false;
                // The JSON is encoded as UTF-8, which matches the encoding used to decode the
                // reply.
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(postData);
                using (System.IO.Stream reqStream = request.GetRequestStream())
                {
                    reqStream.Write(bytes, 0, bytes.Length);
                    reqStream.Close();
                }
                // GetResponse throws WebException on error HTTP statuses, so only successful
                // responses reach ReadToEnd.
                StreamReader dataReader = new StreamReader(request.GetResponse().GetResponseStream(), Encoding.UTF8);
                string strResonpse = dataReader.ReadToEnd();
                // Abort runs after the body has been read in full, which releases the connection
                // before the string is returned.
                request.Abort();
                return strResonpse;
            }
            catch (Exception err)
            {
                // After logging, the exception is rethrown, so Pay_Detail and Return_Detail move
                // to manual confirmation, and the search methods return 2.
                Km_Log.WriteLog("ClassDoPost异常:" + err.Message);
                throw err;
            }
        }
        /// <summary>
        /// Accepts a server certificate only when the TLS layer reported no policy errors. Any name
        /// mismatch, chain error or missing certificate fails the connection.
        /// </summary>
        private bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        /// <summary>
        /// The path is handed to the settings dialog. It names the same file that Ini reads from,
        /// so the values saved there are the ones read afterwards.
        /// </summary>
        public string IniFileStr = Application.StartupPath + @"\kmjxc.ini";

        /// <summary>
        /// Every UNIONPAY setting in this class, including the proxy settings, is read through this
        /// instance.
        /// </summary>
        Vallanor.Common.Km_IniFile Ini = new Vallanor.Common.Km_IniFile(Application.StartupPath + @"\kmjxc.ini");      //配置文件
    }
}
