/*
 * Implements sale, sale query, refund and refund query against a payment API that takes JSON
 * bodies carrying an MD5 signature. Pay_Detail and Return_Detail first call CheckUserSetting,
 * which loads the domain, mchNo, appId and md5Key from the UNIONPAY section of kmjxc.ini into
 * instance fields. Pay_Search and Return_Search read those fields without reloading them, so they
 * need an earlier Pay_Detail or Return_Detail on the same instance. Each request dictionary is
 * signed by CreateSign and posted through CommonHelper.HttpByC. The reply's data state maps to 1
 * success, 0 pending and -1 failure, with UnionPayParm.msg set.
 */
using talmenex.Helper;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using static talmenex.Helper.CommonHelper;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPayjp : Km_UnionPayClass
    {
        private string IniFileStr = Application.StartupPath + "\\kmjxc.ini";
        private string posurl = "";//请求域名
        private string mchNo = "";//商户号
        private string appId = "";//应用ID
        private string md5Key = "";//商户密钥

        public Km_UnionPayjp()
        {
            // Labels, ini keys and help texts are paired by index; CheckUserSetting passes all
            // three arrays to the configuration dialog, so they must stay the same length and
            // order.
            str_name = new string[] { "请求域名", "商户号", "应用ID", "商户密钥" };
            str_ini = new string[] { "jp_url", "jp_mchNo", "jp_appId", "jp_key" };
            str_Desc = new string[] { "请填写银联接口方提供的域名，如:https://pay.jeepay.vip",
                                      "请填写银联接口方提供的商户号" ,
                                      "请填写银联接口方提供的应用ID" ,
                                      "请填写银联接口方提供的商户密钥" };
            funType = "5";
        }

        #region 重载 - 扫码消费接口

        /// <summary>
        /// 扫码消费
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Detail(PayParameter payparm)
        {
            // Loads the four settings into the fields; false means the dialog was shown and this
            // attempt ends.
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }
            /*扫码方式*/
            Km_UnionPaywayInfo wf = new Km_UnionPaywayInfo("N");
            wf.ShowDialog();
            string authCode = wf.Returns.Trim();
            if (authCode == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }

            string posurl_uri = posurl.TrimEnd('/') + "/api/pay/unifiedOrder";
            string posOrderNo = NewPayOrderNo(0);
            Dictionary<string, object> payDic = new Dictionary<string, object>();
            payDic.Add("mchNo", mchNo);
            payDic.Add("appId", appId);
            payDic.Add("mchOrderNo", posOrderNo);
            payDic.Add("wayCode", "AUTO_BAR");
            // The amount is sent in hundredths as an integer: a SaleMoney of 12.34 becomes 1234.
            payDic.Add("amount", Convert.ToInt32(UnionPayParm.SaleMoney * 100));
            payDic.Add("currency", "cny");
            payDic.Add("subject", "单号:" + posOrderNo);
            payDic.Add("body", "单号:" + posOrderNo);
            // channelExtra is itself a JSON string such as {"authCode":"..."}, nested inside the
            // body.
            payDic.Add("channelExtra", Json.ToJson(new { authCode = authCode }));
            payDic.Add("reqTime", ConvertDateTimeInt(DateTime.Now, false));
            payDic.Add("version", "1.0");
            payDic.Add("signType", "MD5");
            // The sign is added last, so it is computed over every other entry, including signType
            // and version, and not over itself; a field added after this would be unsigned.
            payDic.Add("sign", CreateSign(payDic));

            // Stored before posting so that Pay_Search can query this mchOrderNo even after a
            // timeout returns 0. ext1 keeps the auth code so Pay_Search can derive PayMemo.
            payparm.OrderNo = posOrderNo;
            payparm.PayType = NumPayType.Pay;
            payparm.ext1 = authCode;
            string strMsg;
            if (!CommonHelper.HttpByC("POST", posurl_uri, "application/json", 20000, Json.ToJson(payDic), out strMsg))
            {
                // A timeout leaves the result unknown, so 0 hands over to querying; any other
                // transport error is a failure.
                if (strMsg.Contains("PC_ERR_TIMEOUT"))//超时返回
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "支付请求异常:" + strMsg;
                    return -1;
                }
            }

            Newtonsoft.Json.Linq.JObject payresp = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(strMsg);
            // code "0" means the request was accepted. The ?. makes a reply without "code" take
            // the else branch, and a missing "msg" leaves the message as just "支付失败".
            if (payresp["code"]?.ToString() == "0")
            {
                //state【0-订单生成，1-支付中，2-支付成功，3-支付失败，4-已撤销，5-已退款，6-订单关闭】
                payresp = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(payresp["data"].ToString());
                if (payresp["orderState"].ToString() == "2")
                {
                    UnionPayParm.msg = "支付成功";
                    // CardNo is taken from the merchant order number in the reply, which is the
                    // number sent above.
                    UnionPayParm.CardNo = payresp["mchOrderNo"].ToString();
                    UnionPayParm.PayMemo = GetPayMemo(authCode);
                    Km_Log.WriteLog("Pay_Detail 支付成功！", "");
                    return 1;
                }
                else if (payresp["orderState"].ToString() == "1")//支付中
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "支付失败 状态" + payresp["orderState"].ToString();
                    Km_Log.WriteLog("Pay_Detail 支付失败！" + UnionPayParm.msg, "");
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "支付失败" + payresp["msg"]?.ToString();
                Km_Log.WriteLog("Pay_Detail 支付失败！" + UnionPayParm.msg, "");
                return -1;
            }
        }
        #endregion

        #region 重载 - 订单查询接口
        /// <summary>
        /// 订单查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Search(PayParameter payparm)
        {
            string posurl_uri = posurl.TrimEnd('/') + "/api/pay/query";

            Dictionary<string, object> searchDic = new Dictionary<string, object>();
            searchDic.Add("mchNo", mchNo);
            searchDic.Add("appId", appId);
            // payparm.OrderNo must be the mchOrderNo that Pay_Detail stored before posting.
            searchDic.Add("mchOrderNo", payparm.OrderNo);
            searchDic.Add("reqTime", ConvertDateTimeInt(DateTime.Now, false));
            searchDic.Add("version", "1.0");
            searchDic.Add("signType", "MD5");
            searchDic.Add("sign", CreateSign(searchDic));

            string strMsg;
            if (!CommonHelper.HttpByC("POST", posurl_uri, "application/json", 20000, Json.ToJson(searchDic), out strMsg))
            {
                // Any transport failure, not only a timeout, returns 0, so the caller can query
                // again.
                return 0;
            }

            Newtonsoft.Json.Linq.JObject search = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(strMsg);
            if (search["code"]?.ToString() == "0")
            {
                //state【0-订单生成，1-支付中，2-支付成功，3-支付失败，4-已撤销，5-已退款，6-订单关闭】
                search = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(search["data"].ToString());
                if (search["state"].ToString() == "2")
                {
                    UnionPayParm.msg = "支付成功";
                    UnionPayParm.CardNo = search["mchOrderNo"].ToString();
                    // The auth code kept in ext1 by Pay_Detail supplies the payment-type label.
                    UnionPayParm.PayMemo = GetPayMemo(payparm.ext1);
                    Km_Log.WriteLog("Pay_Search 支付成功！", "");
                    return 1;
                }
                else if (search["state"].ToString() == "1")//支付中
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "支付失败 状态" + search["state"].ToString();
                    Km_Log.WriteLog("Pay_Search 支付失败！" + UnionPayParm.msg, "");
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "支付失败" + search["msg"]?.ToString();
                Km_Log.WriteLog("Pay_Search 支付失败！" + UnionPayParm.msg, "");
                return -1;
            }
        }
        #endregion

        #region 重载 - 退款接口
        /// <summary>
        /// 退款
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Detail(PayParameter payparm)
        {
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }
            /*扫码方式*/
            Km_UnionPaywayInfo wf = new Km_UnionPaywayInfo("N");
            wf.ShowDialog();
            // The scanned or typed value is used as the original sale's merchant order number.
            string orderNo = wf.Returns.Trim();
            if (orderNo == "")
            {
                UnionPayParm.msg = "取消退货操作！";
                return -1;
            }

            string posurl_uri = posurl.TrimEnd('/') + "/api/refund/refundOrder";
            // The new refund number, sent as mchRefundNo and kept in payparm.OrderNo for
            // Return_Search.
            string posOrderNo = NewPayOrderNo(0);
            Dictionary<string, object> returnDic = new Dictionary<string, object>();
            returnDic.Add("mchNo", mchNo);
            returnDic.Add("appId", appId);
            returnDic.Add("mchOrderNo", orderNo);
            returnDic.Add("mchRefundNo", posOrderNo);
            // Scaled to hundredths the same way as the sale amount.
            returnDic.Add("refundAmount", Convert.ToInt32(UnionPayParm.SaleMoney * 100));
            returnDic.Add("currency", "cny");
            returnDic.Add("reqTime", ConvertDateTimeInt(DateTime.Now, false));
            returnDic.Add("refundReason", "前台收银退款");
            returnDic.Add("version", "1.0");
            returnDic.Add("signType", "MD5");
            returnDic.Add("sign", CreateSign(returnDic));

            payparm.OrderNo = posOrderNo;
            payparm.PayType = NumPayType.Return;
            string strMsg;
            if (!CommonHelper.HttpByC("POST", posurl_uri, "application/json", 20000, Json.ToJson(returnDic), out strMsg))
            {
                if (strMsg.Contains("PC_ERR_TIMEOUT"))//超时返回
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款请求异常:" + strMsg;
                    return -1;
                }
            }

            Newtonsoft.Json.Linq.JObject presp = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(strMsg);
            if (presp["code"]?.ToString() == "0")
            {
                presp = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(presp["data"].ToString());
                //state【0-订单生成，1-退款中，2-退款成功，3-退款失败 ，8-转入退款，9-已关闭 】
                if (presp["state"].ToString() == "2")
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = presp["mchRefundNo"].ToString();
                    Km_Log.WriteLog("Return_Detail 退款成功！", "");
                    return 1;
                }
                else if (presp["state"].ToString() == "1")//退款中
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款失败 状态" + presp["state"].ToString();
                    Km_Log.WriteLog("Return_Detail 退款失败！" + UnionPayParm.msg, "");
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "退款失败" + presp["msg"]?.ToString();
                Km_Log.WriteLog("Return_Detail 退款失败！" + UnionPayParm.msg, "");
                return -1;
            }
        }
        #endregion

        #region 重载 - 退款查询接口
        /// <summary>
        /// 退款查询接口
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Search(PayParameter payparm)
        {
            string posurl_uri = posurl.TrimEnd('/') + "/api/refund/query";

            Dictionary<string, object> returnSrcDic = new Dictionary<string, object>();
            returnSrcDic.Add("mchNo", mchNo);
            returnSrcDic.Add("appId", appId);
            // payparm.OrderNo must be the refund number that Return_Detail stored.
            returnSrcDic.Add("mchRefundNo", payparm.OrderNo);
            returnSrcDic.Add("reqTime", ConvertDateTimeInt(DateTime.Now, false));
            returnSrcDic.Add("version", "1.0");
            returnSrcDic.Add("signType", "MD5");
            returnSrcDic.Add("sign", CreateSign(returnSrcDic));
            string strMsg;
            if (!CommonHelper.HttpByC("POST", posurl_uri, "application/json", 20000, Json.ToJson(returnSrcDic), out strMsg))
            {
                // As in Pay_Search, every transport failure is reported as pending.
                return 0;
            }

            Newtonsoft.Json.Linq.JObject presp = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(strMsg);
            if (presp["code"]?.ToString() == "0")
            {
                presp = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(presp["data"].ToString());
                //state【0-订单生成，1-退款中，2-退款成功，3-退款失败，8-转入退款，9-已关闭】
                if (presp["state"].ToString() == "2")
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = presp["mchRefundNo"].ToString();
                    Km_Log.WriteLog("Return_Search 退款成功！", "");
                    return 1;
                }
                else if (presp["state"].ToString() == "1")//退款中
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款失败 状态" + presp["state"].ToString();
                    Km_Log.WriteLog("Return_Search 退款失败！" + UnionPayParm.msg, "");
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "退款失败" + presp["msg"]?.ToString();
                Km_Log.WriteLog("Return_Search 退款失败！" + UnionPayParm.msg, "");
                return -1;
            }
        }


        #endregion

        /// <summary>
        /// 支付方式
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        private string GetPayMemo(string v)
        {
            string PayMemo = "";
            var pytype = CommonHelper.GetPayTypeByAuthCode(v);
            switch (pytype)
            {
                case Entity.PayType.WeChat:
                    PayMemo = "微信";
                    break;
                case Entity.PayType.AliPay:
                    PayMemo = "支付宝";
                    break;
                case Entity.PayType.Digital:
                    PayMemo = "数币";
                    break;
                case Entity.PayType.UnionPay:
                    PayMemo = "云闪付";
                    break;
                default:
                    break;
            }
            return PayMemo;
        }

        #region 签名处理
        /// <summary>
        /// Sorts the keys by ordinal order and joins non-empty values as k=v&amp;, then appends
        /// key=md5Key and hashes the result with Md5Helper. For mchNo "M1", appId "A1" and an empty
        /// body, it hashes "appId=A1&amp;mchNo=M1&amp;key=" followed by md5Key.
        /// </summary>
        private object CreateSign(IDictionary parameter)
        {
            StringBuilder buffer = new StringBuilder();
            ArrayList akeys = new ArrayList(parameter.Keys);
            akeys.Sort(StringComparer.Ordinal);
            foreach (string k in akeys)
            {
                // Numbers such as amount enter the signature as their ToString text; entries whose
                // text is empty are left out entirely.
                string v = parameter[k].ToString();
                if (!string.IsNullOrEmpty(v))
                {
                    buffer.Append(k + "=" + v + "&");
                }
            }
            buffer.Append("key=" + md5Key);
            return Helper.Md5Helper.GetMD5(buffer.ToString(), null);
        }
        #endregion

        /// <summary>
        /// 验证客户配置信息
        /// </summary>
        /// <returns></returns>
        private bool CheckUserSetting()
        {
            Vallanor.Common.Km_IniFile iniFile = new Vallanor.Common.Km_IniFile(IniFileStr);
            appId = iniFile.ReadString("UNIONPAY", "jp_appId", "");
            mchNo = iniFile.ReadString("UNIONPAY", "jp_mchNo", "");
            md5Key = iniFile.ReadString("UNIONPAY", "jp_key", "");
            posurl = iniFile.ReadString("UNIONPAY", "jp_url", "");
            // An empty domain is replaced with a fixed default and written back to the ini, so
            // later loads find it.
            if (string.IsNullOrEmpty(posurl))
            {
                posurl = "https://pay.jeepay.vip";
                iniFile.IniWriteValue("UNIONPAY", "jp_url", posurl);
            }

            // The dialog is shown, but false is returned even if values are entered, so the
            // operation stops with the retry message and the next attempt reloads the settings.
            if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(mchNo) || string.IsNullOrEmpty(md5Key))
            {
                Km_UnionPayMsgInfo sm = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                sm.ShowDialog();
                return false;
            }
            return true;
        }

        public static string UnionType = "JP:计全付支付接口5*Km_UnionPayjp";
    }
}
