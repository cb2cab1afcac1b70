/*
 * Runs scan-code sales and refunds against a bank's cloud-card gateway, reading all connection
 * settings from the UNIONPAY section of kmjxc.ini in the startup folder. Pay_Detail and
 * Return_Detail first make sure the required settings exist, then call GetToken to store an access
 * token in PayToken, then get the payment code, then call GetCustInfo to store the payer's account
 * fields, and only then send the sale or refund. Every request is built the same way: the JSON
 * business fields are encrypted with appSecret, signed with the RSA private key over a fixed
 * key-ordered string, and posted as a JSON envelope with appId, token and method headers. A
 * pending reply leaves the order number in payparm so Pay_Search or Return_Search can query it
 * later by outTradeNo.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using talmenex.Helper;

using Vallanor.Common;

using Newtonsoft.Json.Linq;



namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// Implements the base class's four overridable operations for this gateway. An instance keeps
    /// the token and account fields between calls, and the two search methods never fetch a token
    /// themselves. They therefore sign with whatever PayToken an earlier GetToken left on the same
    /// instance.
    /// </summary>
    public class Km_UnionPaycslg : Km_UnionPayClass
    {
        #region 设置必要的参数
        /// <summary>
        /// Passed to the settings dialog so that it edits the same file Ini reads. Both paths are
        /// built from the startup folder when the object is created.
        /// </summary>
        public string IniFileStr = Application.StartupPath + "\\kmjxc.ini";
        /// <summary>
        /// Each method reads its settings through this reader on every call instead of caching
        /// them. Values the settings dialog saves are therefore seen on the next read.
        /// </summary>
        Km_IniFile Ini = new Vallanor.Common.Km_IniFile(Application.StartupPath + "\\kmjxc.ini");
        public static string UnionType = "ZENNOVIK:长沙理工大学支付5*Km_UnionPaycslg";
        /// <summary>
        /// Access token written only by GetToken. It stays empty until GetToken succeeds.
        /// Pay_Detail, Return_Detail, both search methods and GetCustInfo put it into the signature
        /// string and into the token header.
        /// </summary>
        public string PayToken = "";
        /// <summary>
        /// Filled by GetCustInfo from the member-query reply. payAcctId is sent as acctId in the
        /// sale body, so GetCustInfo must succeed before the sale message is built.
        /// </summary>
        public string payAcctId = "",acctIdx="";
        public Km_UnionPaycslg()
        {
            // Three parallel arrays for the settings dialog. At each index, str_name holds the
            // label, str_ini the ini key and str_Desc the hint text, so all three must keep the
            // same length and order.
            str_name = new string[] { "请求域名", "appid", "租户ID", "商户ID", "终端号", "appSecret", "RSA私钥" };
            str_ini = new string[] { "url", "appid", "paycustId", "mchAcctId", "comments", "appSecret", "prikey" };
            str_Desc = new string[] {"请填写银行方的请求域名,如:http://203.0.113.10:9201",
                                     "请填写银行方的appid,如:YOUR_APP_ID",
                                     "请填写银行方的租户ID,如:110000000001",
                                     "请填写银行方的商户ID,如:1000252",
                                     "请自定义填写终端号,如:00000001",
                                     "请填写银行方的appSecret,如:YOUR_APP_SECRET",
                                     "请填写银行方的RSA私钥,如:YOUR_RSA_PRIVATE_KEY"};

            funType = "5";
            AcceptFlag = false;
        }
        #endregion
        #region 消费 Pay_Detail(PayParameter payparm)
        /// <summary>
        /// 消费
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Detail(PayParameter payparm)
        {
            // Holds the payment code. It stays empty if the user cancels the code dialog, and that
            // ends the sale with -1.
            string payinfo = "";
            #region 获取ini参数
            string Prikey = Ini.ReadString("UNIONPAY", "prikey", "");
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string appid = Ini.ReadString("UNIONPAY", "appid", "");
            string appSecret = Ini.ReadString("UNIONPAY", "appSecret", "");
            string paycustId = Ini.ReadString("UNIONPAY", "paycustId", "");
            string mchAcctId = Ini.ReadString("UNIONPAY", "mchAcctId", "");
            string comments = Ini.ReadString("UNIONPAY", "comments", "");

            // The sale's order number is sent twice: as outTradeNo in the business body and as seq
            // in the envelope. On a pending reply it is copied into payparm.OrderNo for
            // Pay_Search.
            string PayOrderNo = NewPayOrderNo(0);
            #endregion

            #region 检查参数配置

            // Only url, appid, paycustId and mchAcctId are required; a blank appSecret or prikey
            // does not open the dialog. When any required value is blank the dialog is shown. A
            // non-empty ReTurn aborts with that text as the message, and otherwise every value is
            // read again so the newly saved ones are used.
            if (url == "" || appid == "" || paycustId == "" || mchAcctId=="")
            {
                Km_UnionPayMsgInfo parminfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                parminfo.ShowDialog();
                if (parminfo.ReTurn != "")
                {
                    UnionPayParm.msg = parminfo.ReTurn;
                    return -1;
                }
                Prikey = Ini.ReadString("UNIONPAY", "prikey", "");
                url = Ini.ReadString("UNIONPAY", "url", "");
                appid = Ini.ReadString("UNIONPAY", "appid", "");
                appSecret = Ini.ReadString("UNIONPAY", "appSecret", "");
                paycustId = Ini.ReadString("UNIONPAY", "paycustId", "");
                mchAcctId = Ini.ReadString("UNIONPAY", "mchAcctId", "");
                comments = Ini.ReadString("UNIONPAY", "comments", "");
            }
            #endregion

            #region 获取令牌
            // Gets a fresh token into PayToken before any signed business call. On a non-success
            // code or an exception, GetToken has already filled UnionPayParm.msg.
            if (GetToken() < 1)
                return -1;
            #endregion

            #region 获取支付码
            // A code already present in UnionPayParm.AuthCode skips the dialog. Otherwise the
            // dialog's Returns value is used, and an empty result counts as a cancel.
            if (!string.IsNullOrEmpty(UnionPayParm.AuthCode))
                payinfo = UnionPayParm.AuthCode;
            else
            {
                Km_UnionPaywayInfo info = new Km_UnionPaywayInfo("W");
                info.ShowDialog();
                payinfo = info.Returns;
            }
            if (payinfo == "")
            {
                UnionPayParm.msg = "取消扫码支付消费操作！";
                return -1;
            }
            UnionPayParm.PayMemo = GetPayWay(payinfo);
            #endregion

            #region 获取用户id
            // Member lookup must come after GetToken, because it signs with PayToken. It must come
            // before the body below, because it fills payAcctId.
            if (GetCustInfo(payinfo) < 1)
                return -1;
            #endregion

            #region 组织报文
            //发送的时间Time
            string RDatatime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            //发送的时间戳
            string timestamp = talmenex.Helper.CommonHelper.ConvertDateTimeInt(Convert.ToDateTime(RDatatime), true);
            //request字段
            Dictionary<string, object> ReqBiz = new Dictionary<string, object> {
                                    {"subType", "#67"},
                                    {"custId", paycustId},
                                    {"authCode", payinfo},
                                    {"mchAcctId", mchAcctId},
                                    {"tranAmt", (UnionPayParm.SaleMoney * 100).ToString() },
                                    {"outTradeNo", PayOrderNo},
                                    {"acctId", payAcctId},
                                    {"comments", comments}
            };
            // The business fields are serialized before encryption. tranAmt is SaleMoney
            // multiplied by 100, so a sale of 12.5 becomes 1250. Its text comes from ToString on
            // that product, so any decimal places kept by the type are sent too.
            string request = Json.ToJson(ReqBiz);
            string format = "json";
            // All business calls in this class post to the same payment.base URL. The signed
            // method name, repeated in the method header, is what tells the sale, query and refund
            // requests apart.
            string method = "synjones.cloudcard.payment.scene.consume";
            string sign_method = "rsa";
            string v = "2.0";
            Km_Log.WriteLog("消费 request原文:" + request);
            //的加密request
            string request_des = DES3Helper.EncryptExt(request, appSecret);
            Km_Log.WriteLog("消费 加密后request:" + request_des);
            // URL encoding is applied only to the copy placed in the envelope's request field.
            string request_durl = System.Web.HttpUtility.UrlEncode(request_des, Encoding.UTF8);
            Km_Log.WriteLog("消费 URL后request:" + request_durl);
            // The signature input joins key names and values with no separators, in alphabetical
            // key order. It uses the formatted RDatatime text rather than the numeric timestamp.
            // With an empty token, for example, it starts "access_tokenapp_key" followed directly
            // by the appid. Any value changed here must also change in the envelope or headers.
            string signstr = "access_token" + PayToken + "app_key" + appid + "format" + format + "method" + method + "request"
                            + request_des + "sign_method" + sign_method + "timestamp" + RDatatime + "v" + v;
            // Signs with the private key from the ini file, then URL-encodes the signature before
            // it is placed in the envelope.
            string sign = RSAHelperB.CreateSignRSA(signstr, Prikey);
            sign = System.Web.HttpUtility.UrlEncode(sign, Encoding.UTF8);
            Km_Log.WriteLog("消费 签名:" + sign);
            // timestamp comes from ConvertDateTimeInt applied to RDatatime after parsing it back,
            // so the signed time text and this value describe the same second.
            Dictionary<string, object> req_data = new Dictionary<string, object>();
            req_data.Add("timestamp", timestamp);
            req_data.Add("encryptMethod", "des");
            req_data.Add("signMethod", "rsa");
            req_data.Add("seq", PayOrderNo);
            req_data.Add("format", "json");
            req_data.Add("request", request_durl);
            req_data.Add("sign", sign);

            // TrimEnd removes any trailing slashes from the configured domain. A domain entered
            // with or without a final '/' therefore produces the same endpoint.
            string req_url = url.TrimEnd('/') + "/v2.0/synjones.cop.payment.base";
            Km_Log.WriteLog("消费 请求地址:" + req_url);
            string req_SendData = Json.ToJson(req_data);
            Km_Log.WriteLog("消费 传入参数：" + req_SendData);
            #endregion

            #region 发起POST请求
            // The headers repeat the appid, the token and the method name alongside the signed
            // body.
            Dictionary<string, object> req_headdata = new Dictionary<string, object>();
            req_headdata.Add("appId", appid);
            req_headdata.Add("token", PayToken);
            req_headdata.Add("method", method);
            try
            {
                string strdata = "";
                // When the HTTP helper reports failure, the method returns -1 without setting
                // UnionPayParm.msg at this point.
                if (!CommonHelper.HttpExtByC("POST", req_url, "application/json", 20000, req_headdata, req_SendData, out strdata))
                {
                    return -1;
                }
                Km_Log.WriteLog("消费 银行返回：" + strdata);
                #endregion

                #region 解析报文

                // Anything thrown from here on goes to the catch below. That includes unparseable
                // JSON, a missing respCode, and a missing obj or transactionId on success.
                JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(strdata);
                string respCode = jo["respCode"].ToString();
                // For example, "AB0000" becomes "0000". A code shorter than four characters makes
                // Substring throw, which also lands in the catch.
                respCode = respCode.Trim().Substring(respCode.Trim().Length - 4, 4); //只要后面四位
                if (respCode == "0000")
                {
                    UnionPayParm.msg = "消费成功！";
                    UnionPayParm.CardNo = jo["obj"]["transactionId"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return 1;
                }
                else if ("/0001/0005/6201/6202/".Contains("/"+respCode+"/"))
                {
                    // Codes in the slash-delimited list count as pending: payparm is marked as a
                    // Pay with this order number, and 0 is returned so a query can follow.
                    // Wrapping the code in slashes forces a whole-code match, so "6201" matches
                    // and a fragment such as "020" would not.
                    payparm.PayType = Km_UnionPayClass.NumPayType.Pay;
                    payparm.OrderNo = PayOrderNo;
                    return 0;
                }
                else
                {
                    // Any other code is a failure. The message carries the code and respInfo.
                    UnionPayParm.msg = "消费失败：" + respCode + ";错误描述：" + jo["respInfo"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }

                #endregion

            }
            catch (Exception ex)
            {
                //做补充查询吧
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + PayOrderNo;
                payparm.PayType = Km_UnionPayClass.NumPayType.Pay;
                // Any exception after the request is built hands the order number and a
                // manual-confirmation message to CheckOrderOverTime, with PayType set to Pay. Its
                // result becomes the return value.
                return CheckOrderOverTime(PayOrderNo, payparm, msg);
            }
        }
        #endregion
        #region 消费补充查询
        /// <summary>
        /// 消费补充查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Search(PayParameter payparm)
        {
            #region 获取ini参数
            // Settings are read without Pay_Detail's blank check or dialog, and no token is
            // fetched. The query is signed with whatever PayToken this instance holds.
            string Prikey = Ini.ReadString("UNIONPAY", "prikey", "");
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string appid = Ini.ReadString("UNIONPAY", "appid", "");
            string paycustId = Ini.ReadString("UNIONPAY", "paycustId", "");
            string mchAcctId = Ini.ReadString("UNIONPAY", "mchAcctId", "");
            string appSecret = Ini.ReadString("UNIONPAY", "appSecret", "");


            // Each query gets its own new seq. The order looked up is payparm.OrderNo, which
            // Pay_Detail saved when it got a pending reply.
            string PayOrderNo = NewPayOrderNo(0);
            #endregion

            #region 组织报文
            //发送的时间Time
            string RDatatime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            //发送的时间戳
            string timestamp = talmenex.Helper.CommonHelper.ConvertDateTimeInt(Convert.ToDateTime(RDatatime), true);
            //request字段
            Dictionary<string, object> ReqBiz = new Dictionary<string, object> {
                                    {"outTradeNo", payparm.OrderNo}
            };
            string request = Json.ToJson(ReqBiz);
            string format = "json";
            string method = "synjones.cloudcard.payment.orders.query";
            string sign_method = "rsa";
            string v = "2.0";
            // TryCount only labels the log lines; it does not change the request.
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询  request原文:" + request);
            //的加密request
            string request_des = DES3Helper.EncryptExt(request, appSecret);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 加密后request:" + request_des);
            string request_durl = System.Web.HttpUtility.UrlEncode(request_des, Encoding.UTF8);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 URL后request:" + request_durl);
            // Same signature layout as the sale, built over the query method and the encrypted
            // outTradeNo body.
            string signstr = "access_token" + PayToken + "app_key" + appid + "format" + format + "method" + method + "request"
                            + request_des + "sign_method" + sign_method + "timestamp" + RDatatime + "v" + v;
            string sign = RSAHelperB.CreateSignRSA(signstr, Prikey);
            sign = System.Web.HttpUtility.UrlEncode(sign, Encoding.UTF8);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 签名:" + sign);
            Dictionary<string, object> req_data = new Dictionary<string, object>();
            req_data.Add("timestamp", timestamp);
            req_data.Add("encryptMethod", "des");
            req_data.Add("signMethod", "rsa");
            req_data.Add("seq", PayOrderNo);
            req_data.Add("format", "json");
            req_data.Add("request", request_durl);
            req_data.Add("sign", sign);

            string req_url = url.TrimEnd('/') + "/v2.0/synjones.cop.payment.base";
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 请求地址:" + req_url);
            string req_SendData = Json.ToJson(req_data);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 传入参数：" + req_SendData);
            #endregion


            #region 发起POST请求
            Dictionary<string, object> req_headdata = new Dictionary<string, object>();
            req_headdata.Add("appId", appid);
            req_headdata.Add("token", PayToken);
            req_headdata.Add("method", method);
            try
            {
                string strdata = "";
                if (!CommonHelper.HttpExtByC("POST", req_url, "application/json", 20000, req_headdata, req_SendData, out strdata))
                {
                    // Unlike Pay_Detail, a failed HTTP call returns 0 here, so the order stays
                    // pending and can be queried again.
                    return 0;
                }
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 银行返回：" + strdata);
                #endregion

                #region 解析报文

                JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(strdata);
                string respCode = jo["respCode"].ToString();
                respCode = respCode.Trim().Substring(respCode.Trim().Length - 4, 4); //只要后面四位
                // Code 7010 returns 0 before obj is touched, so that reply need not carry a
                // bizStatus.
                if (respCode == "7010")
                    return 0;

                // If obj or bizStatus is missing, the exception goes to the catch and the method
                // returns 2.
                string bizStatus = jo["obj"]["bizStatus"].ToString();
                // Status "90" is compared exactly, without the Trim used in the pending check
                // below. A match is treated as success and stores transactionId in
                // UnionPayParm.CardNo.
                if (bizStatus == "90")
                {
                    UnionPayParm.msg = "消费成功！";
                    UnionPayParm.CardNo = jo["obj"]["transactionId"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return 1;
                }
                else if ("/01/10/20/".Contains("/" + bizStatus.Trim() + "/"))
                {
                    // A trimmed status of 01, 10 or 20 returns 0 so the caller may query again.
                    // The slashes require a whole match, so a lone "1" gives "/1/", which is not
                    // in the list.
                    return 0;
                }
                else
                {
                    // Every other status is a failure. The message shows bizStatus followed by
                    // respInfo.
                    UnionPayParm.msg = "消费失败：" + bizStatus + ";错误描述：" + jo["respInfo"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }

                #endregion

            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 返回异常:" + ex.Message.ToString() + ";走人工确认");
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：";
                // Exceptions return 2 here rather than going through CheckOrderOverTime; the log
                // line marks the order for manual confirmation.
                return 2;
            }
        }
        #endregion
        #region 退款 Return_Detail(PayParameter payparm)
        /// <summary>
        /// 退款
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Detail(PayParameter payparm)
        {
            // The value entered for the refund. It is sent to GetCustInfo first and later as
            // oriTransactionId in the refund body.
            string payinfo = "";
            #region 获取ini参数
            string Prikey = Ini.ReadString("UNIONPAY", "prikey", "");
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string appid = Ini.ReadString("UNIONPAY", "appid", "");
            string appSecret = Ini.ReadString("UNIONPAY", "appSecret", "");
            string paycustId = Ini.ReadString("UNIONPAY", "paycustId", "");
            string mchAcctId = Ini.ReadString("UNIONPAY", "mchAcctId", "");

            // The refund's own order number, used as outTradeNo and as seq. It is saved to
            // payparm.OrderNo on a pending reply for Return_Search.
            string PayOrderNo = NewPayOrderNo(0);
            #endregion

            #region 检查参数配置
            // Same required-settings check and dialog as Pay_Detail. comments is not read, because
            // the refund body does not carry it.
            if (url == "" || appid == "" || paycustId == "" || mchAcctId == "")
            {
                Km_UnionPayMsgInfo parminfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                parminfo.ShowDialog();
                if (parminfo.ReTurn != "")
                {
                    UnionPayParm.msg = parminfo.ReTurn;
                    return -1;
                }
                Prikey = Ini.ReadString("UNIONPAY", "prikey", "");
                url = Ini.ReadString("UNIONPAY", "url", "");
                appid = Ini.ReadString("UNIONPAY", "appid", "");
                appSecret = Ini.ReadString("UNIONPAY", "appSecret", "");
                paycustId = Ini.ReadString("UNIONPAY", "paycustId", "");
                mchAcctId = Ini.ReadString("UNIONPAY", "mchAcctId", "");
            }
            #endregion

            #region 获取令牌
            // The token is needed first, because GetCustInfo and the refund request are both
            // signed with PayToken.
            if (GetToken() < 1)
                return -1;
            #endregion

            #region 获取支付码
            if (!string.IsNullOrEmpty(UnionPayParm.AuthCode))
                payinfo = UnionPayParm.AuthCode;
            else
            {
                // The dialog is opened with "W1" rather than the sale's "W". An empty Returns
                // value cancels the refund.
                Km_UnionPaywayInfo info = new Km_UnionPaywayInfo("W1");
                info.ShowDialog();
                payinfo = info.Returns;
            }
            if (payinfo == "")
            {
                UnionPayParm.msg = "取消扫码支付退款操作！";
                return -1;
            }
            #endregion

            #region 获取用户id
            // Member lookup runs with the entered value before the refund is sent; if it fails,
            // the refund stops with -1.
            if (GetCustInfo(payinfo) < 1)
                return -1;
            #endregion

            #region 组织报文
            //发送的时间Time
            string RDatatime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            //发送的时间戳
            string timestamp = talmenex.Helper.CommonHelper.ConvertDateTimeInt(Convert.ToDateTime(RDatatime), true);
            //request字段
            Dictionary<string, object> ReqBiz = new Dictionary<string, object> {
                                    {"mchAcctId", mchAcctId},
                                    {"tranAmt", (UnionPayParm.SaleMoney * 100).ToString() },
                                    {"outTradeNo", PayOrderNo},
                                    {"oriTransactionId", payinfo} //原交易流水 查询消费的流水号
            };
            // The refund body carries mchAcctId, the amount scaled by 100 as in the sale, the new
            // outTradeNo, and the entered value as oriTransactionId. It has no custId or acctId.
            string request = Json.ToJson(ReqBiz);
            string format = "json";
            // Posted to the same payment.base URL as the sale; only the signed method name
            // differs.
            string method = "synjones.cloudcard.payment.orders.refund";
            string sign_method = "rsa";
            string v = "2.0";
            Km_Log.WriteLog("退款 request原文:" + request);
            //的加密request
            string request_des = DES3Helper.EncryptExt(request, appSecret);
            Km_Log.WriteLog("退款 加密后request:" + request_des);
            string request_durl = System.Web.HttpUtility.UrlEncode(request_des, Encoding.UTF8);
            Km_Log.WriteLog("退款 URL后request:" + request_durl);
            string signstr = "access_token" + PayToken + "app_key" + appid + "format" + format + "method" + method + "request"
                            + request_des + "sign_method" + sign_method + "timestamp" + RDatatime + "v" + v;
            string sign = RSAHelperB.CreateSignRSA(signstr, Prikey);
            sign = System.Web.HttpUtility.UrlEncode(sign, Encoding.UTF8);
            Km_Log.WriteLog("退款 签名:" + sign);
            Dictionary<string, object> req_data = new Dictionary<string, object>();
            req_data.Add("timestamp", timestamp);
            req_data.Add("encryptMethod", "des");
            req_data.Add("signMethod", "rsa");
            req_data.Add("seq", PayOrderNo);
            req_data.Add("format", "json");
            req_data.Add("request", request_durl);
            req_data.Add("sign", sign);

            string req_url = url.TrimEnd('/') + "/v2.0/synjones.cop.payment.base";
            Km_Log.WriteLog("退款 请求地址:" + req_url);
            string req_SendData = Json.ToJson(req_data);
            Km_Log.WriteLog("退款 传入参数：" + req_SendData);
            #endregion

            #region 发起POST请求
            Dictionary<string, object> req_headdata = new Dictionary<string, object>();
            req_headdata.Add("appId", appid);
            req_headdata.Add("token", PayToken);
            req_headdata.Add("method", method);
            try
            {
                string strdata = "";
                if (!CommonHelper.HttpExtByC("POST", req_url, "application/json", 20000, req_headdata, req_SendData, out strdata))
                {
                    // An HTTP failure returns -1, as in the sale.
                    return -1;
                }
                Km_Log.WriteLog("退款 银行返回：" + strdata);
                #endregion

                #region 解析报文

                JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(strdata);
                string respCode = jo["respCode"].ToString();
                respCode = respCode.Trim().Substring(respCode.Trim().Length - 4, 4); //只要后面四位
                // Success stores obj.transactionId in UnionPayParm.CardNo and returns 1, as the
                // sale does.
                if (respCode == "0000")
                {
                    UnionPayParm.msg = "退款成功！";
                    UnionPayParm.CardNo = jo["obj"]["transactionId"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return 1;
                }
                else if ("/0001/0005/6201/6202/".Contains("/" + respCode + "/"))
                {
                    // The pending codes are the same four as for the sale. PayType is set to
                    // Return so the pending order is tracked as a refund.
                    payparm.PayType = Km_UnionPayClass.NumPayType.Return;
                    payparm.OrderNo = PayOrderNo;
                    return 0;
                }
                else
                {
                    // Other codes fail, with respInfo appended to the message.
                    UnionPayParm.msg = "退款失败：" + respCode + ";错误描述：" + jo["respInfo"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }

                #endregion

            }
            catch (Exception ex)
            {
                //做补充查询吧
                Km_Log.WriteLog("退款 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + PayOrderNo;
                payparm.PayType = Km_UnionPayClass.NumPayType.Pay;
                // Exceptions pass the refund order number and a manual-confirmation message to
                // CheckOrderOverTime, with PayType set to NumPayType.Pay just before the call.
                return CheckOrderOverTime(PayOrderNo, payparm, msg);
            }
        }
        #endregion
        #region 退款补充查询 Return_Search(PayParameter payparm)
        /// <summary>
        /// 退款补充查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Search(PayParameter payparm)
        {
            #region 获取ini参数
            // Like Pay_Search, this reads settings without validation and reuses the PayToken
            // already held.
            string Prikey = Ini.ReadString("UNIONPAY", "prikey", "");
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string appid = Ini.ReadString("UNIONPAY", "appid", "");
            string paycustId = Ini.ReadString("UNIONPAY", "paycustId", "");
            string mchAcctId = Ini.ReadString("UNIONPAY", "mchAcctId", "");
            string appSecret = Ini.ReadString("UNIONPAY", "appSecret", "");


            // A fresh seq for this query. The refund being checked is identified only by
            // outTradeNo below.
            string PayOrderNo = NewPayOrderNo(0);
            #endregion

            #region 组织报文
            //发送的时间Time
            string RDatatime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            //发送的时间戳
            string timestamp = talmenex.Helper.CommonHelper.ConvertDateTimeInt(Convert.ToDateTime(RDatatime), true);
            //request字段
            Dictionary<string, object> ReqBiz = new Dictionary<string, object> {
                                    {"outTradeNo", payparm.OrderNo}
            };
            // Looks up payparm.OrderNo, which is the refund order number Return_Detail saved on a
            // pending reply.
            string request = Json.ToJson(ReqBiz);
            string format = "json";
            string method = "synjones.cloudcard.payment.orders.query";
            string sign_method = "rsa";
            string v = "2.0";
            // TryCount appears only in the log text.
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询  request原文:" + request);
            //的加密request
            string request_des = DES3Helper.EncryptExt(request, appSecret);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 加密后request:" + request_des);
            string request_durl = System.Web.HttpUtility.UrlEncode(request_des, Encoding.UTF8);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 URL后request:" + request_durl);
            string signstr = "access_token" + PayToken + "app_key" + appid + "format" + format + "method" + method + "request"
                            + request_des + "sign_method" + sign_method + "timestamp" + RDatatime + "v" + v;
            string sign = RSAHelperB.CreateSignRSA(signstr, Prikey);
            sign = System.Web.HttpUtility.UrlEncode(sign, Encoding.UTF8);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 签名:" + sign);
            Dictionary<string, object> req_data = new Dictionary<string, object>();
            req_data.Add("timestamp", timestamp);
            req_data.Add("encryptMethod", "des");
            req_data.Add("signMethod", "rsa");
            req_data.Add("seq", PayOrderNo);
            req_data.Add("format", "json");
            req_data.Add("request", request_durl);
            req_data.Add("sign", sign);

            string req_url = url.TrimEnd('/') + "/v2.0/synjones.cop.payment.base";
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 请求地址:" + req_url);
            string req_SendData = Json.ToJson(req_data);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 传入参数：" + req_SendData);
            #endregion


            #region 发起POST请求
            Dictionary<string, object> req_headdata = new Dictionary<string, object>();
            req_headdata.Add("appId", appid);
            req_headdata.Add("token", PayToken);
            req_headdata.Add("method", method);
            try
            {
                string strdata = "";
                if (!CommonHelper.HttpExtByC("POST", req_url, "application/json", 20000, req_headdata, req_SendData, out strdata))
                {
                    // An HTTP failure leaves the refund pending by returning 0.
                    return 0;
                }
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 银行返回：" + strdata);
                #endregion

                #region 解析报文

                JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(strdata);
                string respCode = jo["respCode"].ToString();
                respCode = respCode.Trim().Substring(respCode.Trim().Length - 4, 4); //只要后面四位
                // Same 7010 early return as Pay_Search, taken before obj is read.
                if (respCode == "7010")
                    return 0;

                string bizStatus = jo["obj"]["bizStatus"].ToString();
                // Status handling matches Pay_Search. "90" returns 1 with transactionId stored. A
                // trimmed 01, 10 or 20 returns 0. Anything else returns -1 with respInfo.
                if (bizStatus == "90")
                {
                    UnionPayParm.msg = "退款成功！";
                    UnionPayParm.CardNo = jo["obj"]["transactionId"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return 1;
                }
                else if ("/01/10/20/".Contains("/" + bizStatus.Trim() + "/"))
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款失败：" + bizStatus + ";错误描述：" + jo["respInfo"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }

                #endregion

            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 返回异常:" + ex.Message.ToString() + ";走人工确认");
                // Exceptions return 2 without calling CheckOrderOverTime.
                return 2;
            }

        }
        #endregion


        #region 获取令牌
        /// <summary>
        /// 获取令牌
        /// </summary>
        /// <returns></returns>
        public int GetToken()
        {
            // Requests an access token, stores it in PayToken and returns 1; every failure path
            // returns -1. It is called before business calls because they all sign with the token.
            string Prikey = Ini.ReadString("UNIONPAY", "prikey", "");
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string appid = Ini.ReadString("UNIONPAY", "appid", "");
            string appSecret = Ini.ReadString("UNIONPAY", "appSecret", "");
            // seq is CashNo, then OperNo, then the current time as fourteen digits to the second,
            // then RandomStr(10).
            string PayOrderNo = UnionPayParm.CashNo + UnionPayParm.OperNo + System.DateTime.Now.ToString("yyyyMMddHHmmss") + RandomStr(10);

            //发送的时间Time
            string RDatatime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            //发送的时间戳
            string timestamp = talmenex.Helper.CommonHelper.ConvertDateTimeInt(Convert.ToDateTime(RDatatime), true);
            // No token exists yet. access_token is therefore empty in both the signature string
            // and the token header.
            string access_token = "";
            string format = "json";
            string method = "synjones.cop.auth.access_token";
            // The body is an empty JSON object, but it is still encrypted, URL-encoded and signed
            // like a business request.
            string request = "{}";
            string sign_method = "rsa";
            string v = "2.0";
            //的加密request
            string request_des = DES3Helper.EncryptExt(request, appSecret);
            Km_Log.WriteLog("获取令牌 加密后request:" + request_des);
            string request_durl = System.Web.HttpUtility.UrlEncode(request_des, Encoding.UTF8);
            Km_Log.WriteLog("获取令牌 URL后request:" + request_durl);
            string signstr = "access_token" + access_token + "app_key" + appid + "format" + format + "method" + method + "request"
                            + request_des + "sign_method" + sign_method + "timestamp" + RDatatime + "v" + v;
            string sign = RSAHelperB.CreateSignRSA(signstr, Prikey);
            sign = System.Web.HttpUtility.UrlEncode(sign, Encoding.UTF8);
            Km_Log.WriteLog("获取令牌 签名:" + sign);
            Dictionary<string, object> req_data = new Dictionary<string, object>();
            req_data.Add("timestamp", timestamp);
            req_data.Add("encryptMethod", "des");
            req_data.Add("signMethod", "rsa");
            req_data.Add("seq", PayOrderNo);
            req_data.Add("format", "json");
            req_data.Add("request", request_durl);
            req_data.Add("sign", sign);

            // Unlike the business calls, this request posts to its own access_token path instead
            // of payment.base.
            string req_url = url.TrimEnd('/') + "/v2.0/synjones.cop.auth.access_token";
            Km_Log.WriteLog("获取令牌 请求地址:" + req_url);
            string req_SendData = Json.ToJson(req_data);
            Km_Log.WriteLog("获取令牌 传入参数：" + req_SendData);
            Dictionary<string, object> req_headdata = new Dictionary<string, object>();
            req_headdata.Add("appId", appid);
            req_headdata.Add("token", access_token);
            req_headdata.Add("method", method);
            try
            {
                string strdata = "";
                // An HTTP failure returns -1 without setting UnionPayParm.msg.
                if (!CommonHelper.HttpExtByC("POST", req_url, "application/json", 20000, req_headdata, req_SendData, out strdata))
                {
                    return -1;
                }

                JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(strdata);
                string respCode = jo["respCode"].ToString();
                Km_Log.WriteLog("获取令牌 银行返回：" + respCode);
                // The full respCode must equal "0000" here, whereas the sale and refund compare
                // only its last four characters.
                if (respCode != "0000")
                {
                    UnionPayParm.msg = "获取令牌失败：" + respCode + ";错误描述：" + jo["respInfo"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                // Replaces any earlier token. A missing obj or access_token throws, and the catch
                // turns that into -1 with a message.
                PayToken = jo["obj"]["access_token"].ToString();
                return 1;
            }
            catch (Exception ex)
            {
                UnionPayParm.msg = "获取令牌异常：" + ex.Message;
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
        }
        #endregion

        #region 获取用户信息
        /// <summary>
        /// 获取用户id
        /// </summary>
        /// <param name="payinfo"></param>
        /// <returns></returns>
        public int GetCustInfo(string payinfo)
        {
            #region 获取ini参数
            // Queries the member behind a payment code and stores payAcctId and acctIdx. It
            // returns 1 on success and -1 otherwise.
            string Prikey = Ini.ReadString("UNIONPAY", "prikey", "");
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string appid = Ini.ReadString("UNIONPAY", "appid", "");
            string appSecret = Ini.ReadString("UNIONPAY", "appSecret", "");
            #endregion
            // seq is built the same way as in GetToken: CashNo, OperNo, the time to the second,
            // and RandomStr(10).
            string PayOrderNo = UnionPayParm.CashNo + UnionPayParm.OperNo + System.DateTime.Now.ToString("yyyyMMddHHmmss") + RandomStr(10);

            //发送的时间Time
            string RDatatime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            //发送的时间戳
            string timestamp = talmenex.Helper.CommonHelper.ConvertDateTimeInt(Convert.ToDateTime(RDatatime), true);
            //request字段
            string mchAcctId = Ini.ReadString("UNIONPAY", "mchAcctId", "");
            Dictionary<string, object> ReqBiz = new Dictionary<string, object> {
                                    {"mchAcctId", mchAcctId},
                                    {"authCode", payinfo}
            };
            // tranAmt is added after the initializer, using the same scaling by 100 as the sale
            // body.
            ReqBiz.Add("tranAmt", (UnionPayParm.SaleMoney * 100).ToString());
            string format = "json";
            string method = "synjones.cloudcard.payment.member.query";
            string request = Json.ToJson(ReqBiz);
            string sign_method = "rsa";
            string v = "2.0";
            //的加密request
            string request_des = DES3Helper.EncryptExt(request, appSecret);
            Km_Log.WriteLog("用户信息 加密后request:" + request_des);
            string request_durl = System.Web.HttpUtility.UrlEncode(request_des, Encoding.UTF8);
            Km_Log.WriteLog("用户信息 URL后request:" + request_durl);
            // Signed with PayToken, so GetToken must have succeeded on this instance first.
            string signstr = "access_token" + PayToken + "app_key" + appid + "format" + format + "method" + method + "request"
                            + request_des + "sign_method" + sign_method + "timestamp" + RDatatime + "v" + v;
            string sign = RSAHelperB.CreateSignRSA(signstr, Prikey);
            sign = System.Web.HttpUtility.UrlEncode(sign, Encoding.UTF8);
            Km_Log.WriteLog("用户信息 签名:" + sign);

            Dictionary<string, object> req_data = new Dictionary<string, object>();
            req_data.Add("timestamp", timestamp);
            req_data.Add("encryptMethod", "des");
            req_data.Add("signMethod", "rsa");
            req_data.Add("seq", PayOrderNo);
            req_data.Add("format", "json");
            req_data.Add("request", request_durl);
            req_data.Add("sign", sign);

            string req_url = url.TrimEnd('/') + "/v2.0/synjones.cop.payment.base";
            Km_Log.WriteLog("用户信息 请求地址:" + req_url);
            string req_SendData = Json.ToJson(req_data);
            Km_Log.WriteLog("用户信息 传入参数：" + req_SendData);
            Dictionary<string, object> req_headdata = new Dictionary<string, object>();
            req_headdata.Add("appId", appid);
            req_headdata.Add("token", PayToken);
            req_headdata.Add("method", method);
            try
            {
                string strdata = "";
                if (!CommonHelper.HttpExtByC("POST", req_url, "application/json", 20000, req_headdata, req_SendData, out strdata))
                {
                    // An HTTP failure returns -1 without setting a message.
                    return -1;
                }
                Km_Log.WriteLog("用户信息 银行返回：" + strdata);

                JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(strdata);
                string respCode = jo["respCode"].ToString();
                // As in GetToken, the whole respCode must equal "0000".
                if (respCode != "0000")
                {
                    UnionPayParm.msg = "用户信息失败：" + respCode + ";错误描述：" + jo["respInfo"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                // Overwrites the shared fields in order. If acctIdx is missing after payAcctId was
                // set, the new payAcctId stays and the catch returns -1.
                payAcctId = jo["obj"]["payAcctId"].ToString();
                acctIdx =  jo["obj"]["acctIdx"].ToString();
                return 1;
            }
            catch (Exception ex)
            {
                // The catch sets the message and returns -1 but writes no log line.
                UnionPayParm.msg = "获取令牌异常：" + ex.Message;
                return -1;
            }
        }
        #endregion
    }

}
