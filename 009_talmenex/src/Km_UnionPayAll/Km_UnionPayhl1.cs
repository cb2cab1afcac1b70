/*
 * Sends scan-to-pay payments, refunds and their status queries to one payment gateway, using three
 * credentials from the UNIONPAY section of kmjxc.ini. Pay_Detail and Return_Detail first call
 * CheckUserSetting, which fills the appConfigId, merchantCode, sign_key and url_main fields. The
 * two query methods reuse those fields without loading them again. Every call builds a flat
 * parameter dictionary, and SendHttpRequest wraps it in an envelope signed by CreateSign and posts
 * it as JSON. The four public methods return 1 for settled success, 0 while the outcome is still
 * open and should be queried again, and -1 for failure, with operator text in UnionPayParm.msg.
 */
using Vallanor.Common;
using talmenex.Entity;
using talmenex.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;


namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPayhl1 : Km_UnionPayClass
    {
        public static string UnionType = "HL1:慧徕店支付接口5*Km_UnionPayhl1";
        /// <summary>
        /// Settings file beside the executable. The same path is passed to the settings dialog, and
        /// CheckUserSetting reads from it on every call.
        /// </summary>
        private string IniFileStr = Application.StartupPath + "\\kmjxc.ini";
        private string appConfigId = "";

        private string merchantCode = "";

        private string sign_key = "";

        /// <summary>
        /// Production base address. CheckUserSetting may replace it with the test host or with
        /// hl1_url, and every endpoint path is appended to it.
        /// </summary>
        private string url_main = "https://hldopenapi-app.3vast.net/openapi-pay";  //地址

        public Km_UnionPayhl1()
            : base()
        {
            // These three arrays are passed together to the settings dialog and must keep the same
            // length and order. Index i pairs a label, a key in the UNIONPAY section that
            // CheckUserSetting reads back, and a hint.
            str_name = new string[] { "应用编号", "商户号", "商户密钥" };
            str_ini = new string[] { "hl1_appId", "hl1_merchantCode", "hl1_key" };
            str_Desc = new string[] { "请填写支付方提供的应用编号(appConfigId)", "请填写支付方提供的商户号(merchantCode)", "请填写支付方提供的商户签名密钥（MD5密钥）" };

            funType = "5";
        }

        /// <summary>
        /// Reloads all three credentials from the ini file on every call, so edits to the file take
        /// effect on the next payment or refund. When any credential is empty, it opens the
        /// settings dialog and returns false even if the user fills the values in there, so the
        /// current operation is dropped and must be started again.
        /// </summary>
        private bool CheckUserSetting()
        {
            Km_IniFile IniUnionpay = new Km_IniFile(IniFileStr);
            appConfigId = IniUnionpay.ReadString("UNIONPAY", "hl1_appId", "");

            merchantCode = IniUnionpay.ReadString("UNIONPAY", "hl1_merchantCode", "");
            sign_key = IniUnionpay.ReadString("UNIONPAY", "hl1_key", "");

            if ((string.IsNullOrEmpty(appConfigId)) || (string.IsNullOrEmpty(merchantCode)) || (string.IsNullOrEmpty(sign_key)))
            {
                var frm = new Km_UnionPayAll.Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                frm.ShowDialog();
                return false;
            }
            // When hl1_debug is 1, the base address switches to the test host. The next line lets
            // hl1_url override either choice.
            if (IniUnionpay.ReadString("UNIONPAY", "hl1_debug", "0") == "1")
            {
                url_main = "https://hldopenapi-testapp.3vast.cn/openapi-pay";
            }
            // The default is the address chosen so far, so when the key is absent the production
            // or test host stays in use.
            url_main = IniUnionpay.ReadString("UNIONPAY", "hl1_url", url_main);

            return true;
        }

        #region 扫码支付 Pay_Detail

        //刷卡支付；出现“请输入密码”一直调用查单接口；出现“系统异常”需要查单时，一直调用查单接口；其他正常返回处理
        public override int Pay_Detail(PayParameter payparm)
        {
            // Steps run in a fixed order: load settings, read the customer's code from the scan
            // dialog, create a fresh order number, pick the wallet from the code, then post to
            // scanPay. A cancelled or empty scan stops before any request is sent.
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }           
            var frm = new Km_UnionPayAll.Km_UnionPaywayInfo("N");
            frm.ShowDialog();
            string authCode = frm.Returns.Trim();
            if (authCode == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }

            // The same new number is used both as orderId and as tradeName in the request.
            string kh_orderid = NewPayOrderNo(0);

            // Only the auth code decides the channel. Codes classified as AliPay send ALI, WeChat
            // codes send WX, and every other code, unrecognised ones included, is sent as YL;
            // PayMemo gets the matching label.
            PayType payType = CommonHelper.GetPayTypeByAuthCode(authCode);
            string tradeway = "";
            if (payType == PayType.AliPay)
            {
                tradeway = "ALI"; //支付宝
                UnionPayParm.PayMemo = "支付宝";
            }
            else if (payType == PayType.WeChat)
            {
                tradeway = "WX";
                UnionPayParm.PayMemo = "微信";
            }
            else
            {
                tradeway = "YL";
                UnionPayParm.PayMemo = "银联云闪付";
            }

            Dictionary<string, string> dic_data = new Dictionary<string, string>();

            dic_data.Add("merchantCode", merchantCode);
            dic_data.Add("appConfigId", appConfigId);
            dic_data.Add("orderId", kh_orderid);
            dic_data.Add("ipAddress", Client_ip);
            dic_data.Add("tradeWay", tradeway);
            // The amount is sent as an integer string in the smallest currency unit. A SaleMoney
            // of 12.34 becomes 1234, and Convert.ToInt32 rounds a product that is not whole rather
            // than cutting it off.
            dic_data.Add("tradeAmt", Convert.ToInt32(UnionPayParm.SaleMoney * 100).ToString());
            dic_data.Add("authCode", authCode);
            dic_data.Add("settleType", "1");
            dic_data.Add("limitPay", "0");
            dic_data.Add("tradeName", kh_orderid);

            // These are stored before the request is sent, so that when this method returns 0 the
            // caller still holds the order number that Pay_Search sends as originOrderId.
            payparm.OrderNo = kh_orderid;
            payparm.PayType = NumPayType.Pay;
            payparm.SearchTick = 3;

            string url = url_main + "/mobileTrade/scanPay";
            string result;
            // Only a transport failure whose text contains PC_ERR_TIMEOUT returns 0, since the
            // gateway may already have taken the payment. Any other failure returns -1 with the
            // raw failure text in msg.
            if (!SendHttpRequest(url, dic_data, out result))
            {
                if (result.Contains("PC_ERR_TIMEOUT"))
                {
                    return 0; //支付状态不确定，需发起查询接口，到确定交易状态成功或失败为止
                }
                else
                {
                    UnionPayParm.msg = "支付请求异常:" + result;
                    return -1;
                }
            }
            //返回date数据处理
            JObject responseData = (JObject)JsonConvert.DeserializeObject(result);
            // code 000000 only means the request was accepted; the outcome is in data.tradeStatus.
            // Status 2 is success, with data.orderId kept in CardNo; status 1 returns 0 for
            // polling; any other value is a failure that carries data.respMsg.
            if (responseData["code"].ToString() == "000000")
            {
                //查询返回该字段为“1”时，状态未知，此时商户需等待一段时间继续调用查询接口。
                //查询返回该字段为“2”时，该笔订单交易成功。
                //查询返回该字段为“3”时，该笔订单交易失败。
                var tradeStatus = responseData["data"]["tradeStatus"].ToString();
                if (tradeStatus == "2")
                {
                    UnionPayParm.msg = "交易成功";
                    UnionPayParm.CardNo = responseData["data"]["orderId"].ToString();
                    Km_Log.WriteLog("Pay_Detail 交易成功！", "", null);
                    return 1; //交易成功，0：交易中，需确认结果，继续调查询接口；-1：交易失败
                }
                else if (tradeStatus == "1")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "交易失败" + responseData["data"]["respMsg"]?.ToString();
                    Km_Log.WriteLog("Pay_Detail 交易失败！" + UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "交易失败" + responseData["msg"]?.ToString();
                Km_Log.WriteLog("Pay_Detail 交易失败！" + UnionPayParm.msg, "", null);
                return -1;
            }
        }

        #endregion 扫码支付 Pay_Detail

        #region 扫码查单 Pay_Search
        /// <summary>
        /// Polls the payment named by payparm.OrderNo. It does not call CheckUserSetting, so it
        /// relies on the fields loaded by the Pay_Detail call that started the trade on this
        /// instance. Each query sends its own freshly generated orderId, with the payment's number
        /// as originOrderId.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            Dictionary<string, string> dic_data = new Dictionary<string, string>();

            dic_data.Add("merchantCode", merchantCode);//必传 商户号
            dic_data.Add("orderId", NewPayOrderNo(0));//必传 订单号
            dic_data.Add("appConfigId", appConfigId);
            dic_data.Add("originOrderId", payparm.OrderNo);//原交易订单号
            string url = url_main + "/mobileTrade/scanQuery";
            string result;
            // Any transport failure here returns 0, not -1, so a network problem during polling
            // keeps the trade open instead of marking it failed.
            if (!SendHttpRequest(url, dic_data, out result))
            {
                return 0;
            }
            //返回date数据处理
            JObject responseData = (JObject)JsonConvert.DeserializeObject(result);
            // The outcome rules match Pay_Detail: tradeStatus 2 succeeds, 1 stays open, and
            // anything else fails.
            if (responseData["code"].ToString() == "000000")
            {
                //查询返回该字段为“1”时，状态未知，此时商户需等待一段时间继续调用查询接口。
                //查询返回该字段为“2”时，该笔订单交易成功。
                //查询返回该字段为“3”时，该笔订单交易失败。
                var tradeStatus = responseData["data"]["tradeStatus"].ToString();
                if (tradeStatus == "2")
                {
                    UnionPayParm.msg = "交易成功";
                    UnionPayParm.CardNo = responseData["data"]["orderId"].ToString();
                    Km_Log.WriteLog("Pay_Search 交易成功！", "", null);
                    return 1; //交易成功，0：交易中，需确认结果，继续调查询接口；-1：交易失败
                }
                else if (tradeStatus == "1")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "交易失败" + responseData["data"]["respMsg"]?.ToString();
                    Km_Log.WriteLog("Pay_Search 交易失败！" + UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "交易失败" + responseData["msg"]?.ToString();
                Km_Log.WriteLog("Pay_Search 交易失败！" + UnionPayParm.msg, "", null);
                return -1;
            }
        }
        #endregion 扫码查单 Pay_Search

        #region 扫码退款 Return_Detail


        //退款；出现“系统异常”需要查单时，一直调用查单接口；其他正常返回处理
        public override int Return_Detail(PayParameter payparm)
        {
            // A refund follows the payment flow, with two differences: the dialog input is the
            // original trade's order number rather than a customer code, and the whole SaleMoney
            // is refunded.
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }
            var frm = new Km_UnionPayAll.Km_UnionPaywayInfo("N");
            frm.ShowDialog();
            string transOrderNo = frm.Returns.Trim();
            if (transOrderNo == "")
            {
                UnionPayParm.msg = "取消退货操作！";
                return -1;
            }

            string kh_orderid = NewPayOrderNo(0);

            Dictionary<string, string> data_dic = new Dictionary<string, string>();
            data_dic.Add("merchantCode", merchantCode);
            data_dic.Add("ipAddress", Client_ip);
            // Uses the same conversion as the payment, so 5.00 is sent as 500.
            data_dic.Add("refundAmt", Convert.ToInt32(UnionPayParm.SaleMoney * 100).ToString());//转分
            data_dic.Add("orderId", kh_orderid);//商户订单号
            data_dic.Add("originOrderId", transOrderNo);//原交易订单号
            data_dic.Add("appConfigId", appConfigId);


            // OrderNo becomes the refund's own new order number and ext1 keeps the original trade
            // number. Return_Search later queries with OrderNo.
            payparm.OrderNo = kh_orderid;
            payparm.ext1 = transOrderNo;
            payparm.PayType = NumPayType.Return;
            payparm.SearchTick = 3;
            string url = url_main + "/mobileTrade/scanRefund";
            string result;
            // As with payments, only a PC_ERR_TIMEOUT failure leaves the refund open for querying;
            // other failures end it with -1.
            if (!SendHttpRequest(url, data_dic, out result))
            {
                if (result.Contains("PC_ERR_TIMEOUT"))
                {
                    return 0; //支付状态不确定，需发起查询接口，到确定交易状态成功或失败为止
                }
                else
                {
                    UnionPayParm.msg = "退款请求异常:" + result;
                    return -1;
                }
            }
            //返回date数据处理
            JObject responseData = (JObject)JsonConvert.DeserializeObject(result);
            // Success needs both code 000000 and tradeStatus 2. Status 1 returns 0 so the caller
            // goes on to Return_Search.
            if (responseData["code"].ToString() == "000000")
            {
                //查询返回该字段为“1”时，状态未知，此时商户需等待一段时间继续调用查询接口。
                //查询返回该字段为“2”时，该笔订单交易成功。
                //查询返回该字段为“3”时，该笔订单交易失败。
                var tradeStatus = responseData["data"]["tradeStatus"].ToString();
                if (tradeStatus == "2")
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = responseData["data"]["orderId"].ToString();
                    Km_Log.WriteLog("Return_Detail 退款成功！", "", null);
                    return 1; //交易成功，0：交易中，需确认结果，继续调查询接口；-1：交易失败
                }
                else if (tradeStatus == "1")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款失败" + responseData["data"]["respMsg"]?.ToString();
                    Km_Log.WriteLog("Return_Detail 退款失败！" + UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "退款失败" + responseData["msg"]?.ToString();
                Km_Log.WriteLog("Return_Detail 退款失败！" + UnionPayParm.msg, "", null);
                return -1;
            }
        }



        #endregion 扫码退款 Return_Detail

        #region 扫码退款查单 Return_Search
        /// <summary>
        /// Queries scanQuery with payparm.OrderNo as originOrderId, which after Return_Detail is
        /// the refund's own order number. The answer is mapped the same way as in Pay_Search but
        /// with refund wording in msg. The credentials come from the CheckUserSetting call made
        /// earlier by Return_Detail on this instance.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            Dictionary<string, string> dic_data = new Dictionary<string, string>();


            dic_data.Add("merchantCode", merchantCode);//必传 商户号
            dic_data.Add("orderId", NewPayOrderNo(0));//商户订单号
            dic_data.Add("originOrderId", payparm.OrderNo);//原交易订单号
            dic_data.Add("appConfigId", appConfigId);
            string url = url_main + "/mobileTrade/scanQuery";
            string result;
            // A transport failure returns 0 so that polling continues.
            if (!SendHttpRequest(url, dic_data, out result))
            {
                return 0;
            }
            //返回date数据处理
            JObject responseData = (JObject)JsonConvert.DeserializeObject(result);
            if (responseData["code"].ToString() == "000000")
            {
                //查询返回该字段为“1”时，状态未知，此时商户需等待一段时间继续调用查询接口。
                //查询返回该字段为“2”时，该笔订单交易成功。
                //查询返回该字段为“3”时，该笔订单交易失败。
                var tradeStatus = responseData["data"]["tradeStatus"].ToString();
                if (tradeStatus == "2")
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = responseData["data"]["orderId"].ToString();
                    Km_Log.WriteLog("Return_Search 退款成功！", "", null);
                    return 1; //交易成功，0：交易中，需确认结果，继续调查询接口；-1：交易失败
                }
                else if (tradeStatus == "1")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款失败" + responseData["data"]["respMsg"]?.ToString();
                    Km_Log.WriteLog("Return_Search 退款失败！" + UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "退款失败" + responseData["msg"]?.ToString();
                Km_Log.WriteLog("Return_Search 退款失败！" + UnionPayParm.msg, "", null);
                return -1;
            }
        }
        #endregion 扫码退款查单 Return_Search



        #region HTTP请求处理
        /// <summary>
        /// Wraps the business parameters in the signed envelope and posts it as JSON, passing 20000
        /// as HttpByC's time limit. Returns HttpByC's success flag, with the response or the
        /// failure text in result.
        /// </summary>
        private bool SendHttpRequest(string url, Dictionary<string, string> reqData, out string result)
        {
            // reqData is rebuilt in ascending key order before it is nested, so its members are
            // serialized in that order both in the signed text and in the posted body.
            reqData = reqData.OrderBy(o => o.Key).ToDictionary(o => o.Key, p => p.Value);

            Dictionary<string, object> dic_2 = new Dictionary<string, object>();
            dic_2.Add("characterSet", "UTF-8");
            dic_2.Add("signType", "MD5");
            // randomData is a new value from NewPayOrderNo(0) on every request. timestamp is the
            // local time as 14 digits, from year to second.
            dic_2.Add("randomData", NewPayOrderNo(0));
            dic_2.Add("timestamp", System.DateTime.Now.ToString("yyyyMMddHHmmss"));
            dic_2.Add("version", "1.0.0");
            dic_2.Add("reqData", reqData);//令 reqData 按照参数名的 ASCII 升序排列后的值

            // 生成签名
            string hmac = CreateSign(dic_2);
            dic_2.Add("hmac", hmac);
            return CommonHelper.HttpByC("POST", url, "application/json", 20000, Json.ToJson(dic_2), out result);

        }

        /// <summary>
        /// 生成签名数据
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        private string CreateSign(Dictionary<string, object> dic)
        {
            // Sorts the envelope keys ordinally, which gives characterSet, randomData, reqData,
            // signType, timestamp, version. Each is joined as key=value&, then key= and the secret
            // are appended, and the MD5 of that text is the hmac.
            string[] keys = dic.Keys.ToArray();
            Array.Sort(keys, string.CompareOrdinal);
            StringBuilder sb = new StringBuilder();
            foreach (var key in keys)
            {
                string value = "";
                if (key == "reqData")
                {
                    // reqData is flattened from its JSON by dropping quotes and turning colons
                    // into '='. For example, {"a":"1","b":"2"} becomes {a=1,b=2}.
                    value = Json.ToJson(dic["reqData"]).Replace("\"", "").Replace(":", "=");
                }
                else
                {
                    // Every other envelope entry is added as a string, so this cast holds as long
                    // as reqData stays the only non-string value in dic_2.
                    value = (string)dic[key];
                }
                sb.Append(key + "=" + value + "&");
            }
            sb.Append("key=" + sign_key);
            string hmac = Md5Helper.GetMD5(sb.ToString());
            return hmac;
        }
        #endregion HTTP请求处理
    }
}
