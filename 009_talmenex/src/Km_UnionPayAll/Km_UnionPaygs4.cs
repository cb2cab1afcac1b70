/*
 * Implements a scan-to-pay card payment provider that signs form posts to a bank gateway for
 * payment, payment query, refund and refund query, and also talks to a separate profit service.
 * Pay_Detail and Return_Detail first load settings through CheckUserSetting. They then show a
 * dialog to get a scanned payment code or an original order number, and fetch a rate from the
 * profit service through GetProfitInfo. Only after that do they send the signed gateway request.
 * Pay_Main and Return_Main wrap the base flow: when a Detail method has stored an order number in
 * UnionPayParm.CardId, they report the final result to the notify service. Pay_Search and
 * Return_Search read the configuration fields without loading them, so they rely on values left by
 * an earlier CheckUserSetting call on the same instance. Every entry point returns 1 for success,
 * 0 for an unknown or pending state, and -1 for failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Net;
using System.IO;
using talmenex.Helper;
using Vallanor.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPaygs4 : Km_UnionPayClass
    {
        //聚富通 api地址
        private const string url_pay = "/api/jft/api/pay/qrcode/V2";
        /// <summary>
        /// Each path is both appended to _url for the request and passed to CreateSign, which
        /// places it in front of the signed string, so changing a path also changes the signature.
        /// </summary>
        private const string url_paysearch = "/api/jft/api/pay/query/order/V1";
        private const string url_return = "/api/jft/api/pay/refund/accept/V1";
        private const string url_returnquery = "/api/jft/api/pay/refund/query/V1";

        /// <summary>
        /// The gateway fields stay empty until CheckUserSetting fills them from the UNIONPAY
        /// section of the ini file.
        /// </summary>
        private string appId = "";//分配的appid
        private string outVendorId = "";//商户编号
        private string outUserId = "";//用户编号
        private string rsakey = "";//签名接口私钥
        private string _url = "";

        //子订单
        private string url_profit = "";
        /// <summary>
        /// The profit and notify settings serve the second service used by GetProfitInfo and
        /// NotifyResult: appIdF goes into a request header, and fixStrF and appKeyF go only into
        /// the token hash.
        /// </summary>
        private string url_notify = "";//手工接单 通知地址
        private string appIdF = "";
        private string appKeyF = "";
        private string fixStrF = "";
        private string branchId = "";//门店编号

        /// <summary>
        /// The same ini file holds the settings edited in the configuration dialog and the daily
        /// counter kept by GetoutUserId.
        /// </summary>
        private string IniFileStr = Application.StartupPath + "\\kmjxc.ini";

        public Km_UnionPaygs4()
        {
            // The three arrays run in parallel: index i of str_name, str_ini and str_Desc is the
            // label, ini key and hint for one setting. All three hold 11 entries and must keep the
            // same order, because CheckUserSetting hands them together to the settings dialog.
            this.str_name = new string[] { "接口环境地址", "合作方编号", "收方商户编号", "用户外部编号", "RSA签名私钥", "子订单接口地址",
                                            "支付结果通知地址", "子订单固定前缀", "子订单APPID", "子订单APPKEY", "ERP门店编码" };
            this.str_ini = new string[] { "gs4_url", "gs4_appId", "gs4_outVendorId", "gs4_outUserId", "gs4_key",
                                          "gs4_urlprofit", "gs4_urlnotify", "gs4_fixStrF", "gs4_appIdF", "gs4_appKeyF", "gs4_branchId" };
            this.str_Desc = new string[] { 
                "请填写调用银行接口的地址，如:https://gw.open.icbc.com.cn",
                "请填写银行方提供的合作方编号(appId)，如:",
                "请填写银行方提供的收方商户编号(outVendorId)，如:",
                "请填写用户外部编号(outUserId),可以自定义用于区分各终端交易，如:A001",
                "请填写商户RSA私钥(放在一行填写),如:"+ 
                "MIIEvQIBADANB......u1g0Q8xRuVUg=",
                "请填写子订单接口的接口地址，如:http://127.0.0.1:80/icbc/getProfitInfo",
                "请填写支付结果通知地址，如http://127.0.0.1:80/icbc/payResultNotify",
                "请填写子订单接口的固定前缀内容",
                "请填写子订单接口的APPID",
                "请填写子订单接口的APPKEY",
                "请填写ERP对应的门店编码"
            };
        }

        /// <summary>
        /// 商品交易主入口
        /// </summary>
        /// <param name="auo_param">交易参数</param>
        /// <returns>返回:1,成功 0,交易中 -1 失败</returns>
        public override int Pay_Main(Km_UnionPayParm auo_param)
        {
            // Clears any order number on the passed parameters before the base flow runs.
            // Afterwards UnionPayParm.CardId is non-empty only if an order number was assigned
            // during this run, and only then is the result sent to the notify service.
            auo_param.CardId = "";

            int re = base.Pay_Main(auo_param);
            if (UnionPayParm.CardId != "")
            {
                // NotifyResult reduces re to 1 or 0, so a pending result is reported the same way
                // as a failure.
                NotifyResult(re, UnionPayParm.CardId);
            }

            return re;
        }

        /// <summary>
        /// 支付
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Detail(PayParameter payparm)
        {
            // This check must run first because it is what loads every field used below. When a
            // setting is missing it has already shown the settings dialog, so this method only
            // sets the message.
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }

            // The dialog's trimmed Returns value is taken as the customer's payment code. An empty
            // value means the operator cancelled.
            Km_UnionPaywayInfo _unionpayinfo = new Km_UnionPaywayInfo("N");
            _unionpayinfo.ShowDialog();

            string authCode = _unionpayinfo.Returns.Trim();
            if (authCode == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }


            string url = _url + url_pay;

            //取平台 orderno
            string orderno = NewPayOrderNo(0); 

            string rate;
            // The profit lookup comes before CardId is set. If it fails, the method returns -1
            // without Pay_Main sending any notification. The empty third argument marks this as a
            // payment, not a refund.
            if (!GetProfitInfo(UnionPayParm.SaleMoney, orderno, "", out rate))
            {
                return -1;
            }

            // From this point on, Pay_Main will notify the profit side of whatever result comes
            // back.
            UnionPayParm.CardId = orderno;

            // The single rate from the profit service is copied into all five sub-merchant rate
            // fields. The amount is the default ToString of SaleMoney, so 12.5 is sent as "12.5".
            // Building this body also advances the daily counter in GetoutUserId.
            string value = Json.ToJson(
                new Dictionary<string, object>
                { 
                    {"appId", appId},
                    {"outVendorId", outVendorId},
                    {"outUserId", GetoutUserId()},
                    {"outOrderId", orderno},
                    {"trxIp", Client_ip},
                    {"trxChannel", "08"},
                    {"payAmount", UnionPayParm.SaleMoney.ToString()},
                    {"qrCode", authCode},
                    {"payType", "01"},
                    {"varNote", "订单号:" + orderno},
                    {"notifyUrl", "http://www.test.com/test"},
                    {"goodsName","Storeline"},
                    {"subMerRateWx", rate},
                    {"subMerRateZfb", rate},
                    {"subMerRateOwn", rate},
                    {"subMerRateOther", rate},
                    {"subMerRateDigital", rate}
                });
            Km_Log.WriteLog("支付请求BizContent:" + value, "", null);


            //定义所有请求参数K_V键值对   
            var dict = new Dictionary<string, string>();
            // These are the seven signed common parameters. Because msg_id and timestamp are new
            // for each call, the signature differs on every request.
            dict.Add("app_id", appId);
            dict.Add("msg_id", NewPayOrderNo(0));
            dict.Add("format", "json");
            dict.Add("charset", "UTF-8");
            dict.Add("sign_type", "RSA2");
            dict.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            dict.Add("biz_content", value);
            // The form body is built by hand in a fixed order and is not sorted like the signed
            // string. The sign value is not part of what gets signed. Only sign is URL-encoded;
            // biz_content is sent as raw JSON.
            string postData_s = CreateSign(dict, url_pay);
            var checkcontent = "app_id=" + appId
                             + "&msg_id=" + dict["msg_id"]
                             + "&format=json&charset=UTF-8&sign_type=RSA2"
                             + "&sign=" + postData_s
                             + "&timestamp=" + dict["timestamp"]
                             + "&biz_content=" + value;

            // OrderNo and PayType are set before the HTTP call, so even a timeout that returns 0
            // leaves the order number available for a later Pay_Search.
            payparm.OrderNo = orderno;
            payparm.PayType = NumPayType.Pay;

            string result;
            // A transport failure whose text contains PC_ERR_TIMEOUT returns 0, because the
            // payment may still have gone through and needs a query. Any other failure returns -1
            // with the raw text as the message.
            if (!CommonHelper.HttpByC("POST", url, "application/x-www-form-urlencoded", 20000, checkcontent, out result))
            {
                if (result.Contains("PC_ERR_TIMEOUT"))
                {
                    return 0;
                }

                UnionPayParm.msg = "支付请求异常:" + result;
                return -1;

            }

            //2019-06-18 服务器返回VALADATE时，有问题，所以直接取出biz_content
            JObject o_j = (JObject)JsonConvert.DeserializeObject(result);
            // The outer JSON is parsed only to pull out response_biz_content, and its text is then
            // parsed again as the real result object.
            result = o_j["response_biz_content"].ToString();
            o_j = JsonConvert.DeserializeObject<JObject>(result);

            // When return_code is "0", orderStatus decides the result: "02" gives 1, "01" gives 0,
            // and any other status gives -1. A non-zero return_code always gives -1.
            if (o_j["return_code"].ToString() == "0")//成功
            {
                if (o_j["orderStatus"].ToString() == "02")//成功
                {
                    UnionPayParm.msg = "交易成功";
                    // For a payment, CardNo takes the gateway's own orderId, not the merchant
                    // order number.
                    UnionPayParm.CardNo = o_j["orderId"].ToString();

                    Km_Log.WriteLog("Pay_Detail 交易成功！", "", null);
                    return 1;
                }
                else if (o_j["orderStatus"].ToString() == "01")//待支付
                {
                    return 0;
                }
                else //不管啥原因 聚富通 接口查询不说成功或待支付 就应为不成功
                {
                    UnionPayParm.msg = "交易失败 支付状态" + o_j["orderStatus"].ToString();
                    Km_Log.WriteLog("Pay_Detail 交易失败！" + UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            else
            {
                // The null-conditional means a missing return_msg leaves only the fixed failure
                // text.
                UnionPayParm.msg = "交易失败" + o_j["return_msg"]?.ToString();

                Km_Log.WriteLog("Pay_Detail 交易失败！" + UnionPayParm.msg, "", null);
                return -1;
            }
        }

        /// <summary>
        /// 获取用户编号
        /// 客户端规则，4位机器识别码+8位日期+门店5位递增编码(日期变化，清零重起)
        /// </summary>
        /// <returns></returns>
        private string GetoutUserId()
        {
            // Builds the configured outUserId, then today's yyyyMMdd, then a five-digit daily
            // sequence kept in the ini file. For example, with outUserId A001 and a stored count
            // of 41 for today, the count becomes 42 and the result ends in 00042. Each call writes
            // the counter back, so every request that builds a body uses up one number.
            Vallanor.Common.Km_IniFile km_IniFile = new Vallanor.Common.Km_IniFile(this.IniFileStr);

            string re = outUserId;
            string dateStr = DateTime.Now.ToString("yyyyMMdd");
            re += dateStr;
            string readValue = km_IniFile.ReadString("UNIONPAY", "gs4_dateStr", "");
            // On the first call of a new day, the counter and the stored date are reset and the
            // sequence starts at 00001.
            if (readValue != dateStr)
            {
                km_IniFile.WriteString("UNIONPAY", "gs4_dateStr", dateStr);
                km_IniFile.WriteString("UNIONPAY", "gs4_dateCnt", "1");
                re += "00001";
            }
            else
            {
                int num = km_IniFile.ReadInt("UNIONPAY", "gs4_dateCnt", 1) + 1;
                // After 99999 the sequence wraps back to 1 instead of growing to six digits.
                if (num > 99999)
                {
                    num = 1;
                }
                km_IniFile.WriteInt("UNIONPAY", "gs4_dateCnt", num);
                re += num.ToString().PadLeft(5, '0');
            }

            return re;
        }

        /// <summary>
        /// Queries the payment by the merchant order number that Pay_Detail stored in
        /// payparm.OrderNo. Unlike Pay_Detail, any transport failure here returns 0, so the state
        /// stays unknown and can be queried again.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            string url = _url + url_paysearch;

            string orderno = payparm.OrderNo;

            string value = Json.ToJson(
                new Dictionary<string, object>
                { 
                    {"appId", appId},
                    {"outVendorId", outVendorId},
                    {"outOrderId", orderno}
                });
            Km_Log.WriteLog("订单状态查询请求BizContent:" + value, "", null);


            //定义所有请求参数K_V键值对   
            var dict = new Dictionary<string, string>();
            dict.Add("app_id", appId);
            dict.Add("msg_id", NewPayOrderNo(0));
            dict.Add("format", "json");
            dict.Add("charset", "UTF-8");
            dict.Add("sign_type", "RSA2");
            dict.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            dict.Add("biz_content", value);
            string postData_s = CreateSign(dict, url_paysearch);
            var checkcontent = "app_id=" + appId
                             + "&msg_id=" + dict["msg_id"]
                             + "&format=json&charset=UTF-8&sign_type=RSA2"
                             + "&sign=" + postData_s
                             + "&timestamp=" + dict["timestamp"]
                             + "&biz_content=" + value;

            string result;
            if (!CommonHelper.HttpByC("POST", url, "application/x-www-form-urlencoded", 20000, checkcontent, out result))
            {
                return 0;
            }

            //2019-06-18 服务器返回VALADATE时，有问题，所以直接取出biz_content
            JObject o_j = (JObject)JsonConvert.DeserializeObject(result);
            result = o_j["response_biz_content"].ToString();
            o_j = JsonConvert.DeserializeObject<JObject>(result);


            // The status rules match Pay_Detail. On success, though, CardNo takes outOrderId from
            // the response instead of orderId.
            if (o_j["return_code"].ToString() == "0")//成功
            {
                if (o_j["orderStatus"].ToString() == "02")//成功
                {
                    UnionPayParm.msg = "交易成功";
                    UnionPayParm.CardNo = o_j["outOrderId"].ToString();

                    Km_Log.WriteLog("Pay_Search 交易成功！", "", null);
                    return 1;
                }
                else if (o_j["orderStatus"].ToString() == "01")//待支付
                {
                    return 0;
                }
                else //不管啥原因 聚富通 接口查询不说成功或待支付 就应为不成功
                {
                    UnionPayParm.msg = "交易失败 支付状态" + o_j["orderStatus"].ToString();
                    Km_Log.WriteLog("Pay_Search 交易失败！" + UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "交易失败" + o_j["return_msg"]?.ToString();

                Km_Log.WriteLog("Pay_Search 交易失败！" + UnionPayParm.msg, "", null);
                return -1;
            }
        }

        /// <summary>
        /// 退货主入口
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns></returns>
        public override int Return_Main(Km_UnionPayParm auo_param)
        {
            // Follows the same pattern as Pay_Main: clear the order number, run the base flow,
            // then notify only if Return_Detail assigned a refund number.
            auo_param.CardId = "";

            int re = base.Return_Main(auo_param);
            if (UnionPayParm.CardId != "")
            {
                NotifyResult(re, UnionPayParm.CardId);
            }

            return re;
        }

        /// <summary>
        /// 退款
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Detail(PayParameter payparm)
        {
            // Loads the configuration exactly as Pay_Detail does and must also come first.
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }

            Km_UnionPaywayInfo _unionpayinfo = new Km_UnionPaywayInfo("N");
            _unionpayinfo.ShowDialog();

            // Here the dialog value is the original payment's order number. An empty value cancels
            // the refund.
            string orgOrderno = _unionpayinfo.Returns.Trim();
            if (orgOrderno == "")
            {
                UnionPayParm.msg = "取消退货操作！";
                return -1;
            }

            string url = _url + url_return;

            // A new refund number is created. It becomes refundId, CardId and payparm.OrderNo, and
            // Return_Search later queries by it.
            string orderno = NewPayOrderNo(0); //新退单号

            string rate;
            // Passing the original order number makes GetProfitInfo send payType -1 together with
            // oldOrderNo.
            if (!GetProfitInfo(UnionPayParm.SaleMoney, orderno, orgOrderno, out rate))
            {
                return -1;
            }

            UnionPayParm.CardId = orderno;

            // The refund body uses vendorId, userId and orderId keys instead of the out-prefixed
            // keys of the payment body, and asks for the whole SaleMoney as refundAmount.
            string value = Json.ToJson(
                new Dictionary<string, object>
                { 
                    {"appId", appId},
                    {"vendorId", outVendorId},
                    {"userId", GetoutUserId()},
                    {"payType", "01"},
                    {"orderId", orgOrderno},
                    {"refundId", orderno},
                    {"refundAmount", UnionPayParm.SaleMoney.ToString()},
                    {"notifyUrl", "http://www.test.com/test"}
                });
            Km_Log.WriteLog("支付请求BizContent:" + value, "", null);


            //定义所有请求参数K_V键值对   
            var dict = new Dictionary<string, string>();
            dict.Add("app_id", appId);
            dict.Add("msg_id", NewPayOrderNo(0));
            dict.Add("format", "json");
            dict.Add("charset", "UTF-8");
            dict.Add("sign_type", "RSA2");
            dict.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            dict.Add("biz_content", value);
            string postData_s = CreateSign(dict, url_return);
            var checkcontent = "app_id=" + appId
                             + "&msg_id=" + dict["msg_id"]
                             + "&format=json&charset=UTF-8&sign_type=RSA2"
                             + "&sign=" + postData_s
                             + "&timestamp=" + dict["timestamp"]
                             + "&biz_content=" + value;

            // Set before the HTTP call for the same reason as in Pay_Detail: a timeout still
            // leaves the refund number available for Return_Search.
            payparm.OrderNo = orderno;
            payparm.PayType = NumPayType.Return;

            string result;
            if (!CommonHelper.HttpByC("POST", url, "application/x-www-form-urlencoded", 20000, checkcontent, out result))
            {
                if (result.Contains("PC_ERR_TIMEOUT"))
                {
                    return 0;
                }

                UnionPayParm.msg = "退款请求异常:" + result;
                return -1;

            }

            //2019-06-18 服务器返回VALADATE时，有问题，所以直接取出biz_content
            JObject o_j = (JObject)JsonConvert.DeserializeObject(result);
            result = o_j["response_biz_content"].ToString();
            o_j = JsonConvert.DeserializeObject<JObject>(result);

            if (o_j["return_code"].ToString() == "0")//成功
            {
                // The refund state is taken from the first entry of subRefunds: "03" gives 1, "01"
                // or "02" gives 0, and any other state gives -1. CardNo then takes the ri field.
                string refundState = o_j["subRefunds"][0]["rs"].ToString();
                if (refundState == "03")//成功
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = o_j["ri"].ToString();
                    Km_Log.WriteLog("Return_Detail 退款成功！", "", null);
                    return 1;
                }
                else if (refundState == "02" || refundState == "01")//待支付 退款中
                {
                    return 0;
                }
                else //不管啥原因 聚富通 接口查询不说成功或待支付 就应为不成功
                {
                    UnionPayParm.msg = "退款失败 退款状态" + refundState;
                    Km_Log.WriteLog("Return_Detail 退款失败！" + UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "退款失败" + o_j["return_msg"]?.ToString();

                Km_Log.WriteLog("Return_Detail 交易失败！" + UnionPayParm.msg, "", null);
                return -1;
            }
        }

        /// <summary>
        /// Queries a refund by the refund number that Return_Detail stored in payparm.OrderNo. A
        /// transport failure returns 0, leaving the state unknown.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            string url = _url + url_returnquery;

            string orderno = payparm.OrderNo;

            string value = Json.ToJson(
                new Dictionary<string, object>
                { 
                    {"appId", appId},
                    {"payType", "01"},
                    {"vendorId", outVendorId},
                    {"refundId", orderno}
                });
            Km_Log.WriteLog("订单状态查询请求BizContent:" + value, "", null);


            //定义所有请求参数K_V键值对   
            var dict = new Dictionary<string, string>();
            dict.Add("app_id", appId);
            dict.Add("msg_id", NewPayOrderNo(0));
            dict.Add("format", "json");
            dict.Add("charset", "UTF-8");
            dict.Add("sign_type", "RSA2");
            dict.Add("timestamp", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            dict.Add("biz_content", value);
            string postData_s = CreateSign(dict, url_returnquery);
            var checkcontent = "app_id=" + appId
                             + "&msg_id=" + dict["msg_id"]
                             + "&format=json&charset=UTF-8&sign_type=RSA2"
                             + "&sign=" + postData_s
                             + "&timestamp=" + dict["timestamp"]
                             + "&biz_content=" + value;

            string result;
            if (!CommonHelper.HttpByC("POST", url, "application/x-www-form-urlencoded", 20000, checkcontent, out result))
            {
                return 0;
            }

            //2019-06-18 服务器返回VALADATE时，有问题，所以直接取出biz_content
            JObject o_j = (JObject)JsonConvert.DeserializeObject(result);
            result = o_j["response_biz_content"].ToString();
            o_j = JsonConvert.DeserializeObject<JObject>(result);


            if (o_j["return_code"].ToString() == "0")//成功
            {
                // refundStatus follows the same codes as Return_Detail. A failed status message
                // also includes error_msg when the response has one.
                if (o_j["refundStatus"].ToString() == "03")//成功
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = o_j["refundId"].ToString();

                    Km_Log.WriteLog("Return_Search 退款成功！", "", null);
                    return 1;
                }
                else if (o_j["refundStatus"].ToString() == "01" || o_j["refundStatus"].ToString() == "02")//待支付
                {
                    return 0;
                }
                else //不管啥原因 聚富通 接口查询不说成功或待支付 就应为不成功
                {
                    UnionPayParm.msg = "退款失败 状态:" + o_j["refundStatus"].ToString() + " " + o_j["error_msg"]?.ToString();
                    Km_Log.WriteLog("Return_Search 交易失败！" + UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "退款失败" + o_j["return_msg"]?.ToString();

                Km_Log.WriteLog("Return_Search 交易失败！" + UnionPayParm.msg, "", null);
                return -1;
            }
        }



        /// <summary>
        /// Maps a channel code to a display name. Codes 19 and 26 share one name, as do 27, 28 and
        /// 29, and any other value, including null, gives an empty string.
        /// </summary>
        private string GetPayMemo(string v)
        {
            string re = "";
            switch (v)
            {
                case "17":
                    re = "微信";
                    break;
                case "18":
                    re = "支付宝";
                    break;
                case "19":
                case "26":
                    re = "云闪付";
                    break;
                case "27":
                case "28":
                case "29":
                    re = "数字人民币";
                    break;
            }
            return re;
        }




        #region 一些公用方法
        /// <summary>
        /// The text after '*' matches this class name.
        /// </summary>
        public static string UnionType = "GS4:工行聚富通接口5*Km_UnionPaygs4";

        /// <summary>
        /// 签名方法
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        private string CreateSign(Dictionary<string, string> dic, string urlstr)
        {
            // Keys are sorted ordinally, so the common parameters come out as app_id, biz_content,
            // charset, format, msg_id, sign_type, timestamp. Values are joined unencoded as
            // key=value pairs.
            string[] keys = dic.Keys.ToArray<string>();
            Array.Sort(keys, new Comparison<string>(string.CompareOrdinal));
            StringBuilder stringBuilder = new StringBuilder();
            foreach (string key in keys)
            {
                string value = dic[key];
                stringBuilder.Append(key + "=" + value + "&");
            }
            // The last '&' is trimmed and the API path plus '?' goes in front, giving a string
            // such as path?app_id=...&biz_content=...&timestamp=....
            string signContent = urlstr + "?" + stringBuilder.ToString().TrimEnd(new char[] { '&' });

            Vallanor.Common.Km_Log.WriteLog("待签名字符串:" + signContent, "", null);

            // The configured key string is turned into XML key parameters by the helper, then
            // loaded into a provider so the full private key can be exported.
            string parameters = PayUtils.RSAPrivateKeyJava2DotNet(rsakey);
            RSACryptoServiceProvider rsacryptoServiceProvider = new RSACryptoServiceProvider();
            byte[] rgbData = Encoding.UTF8.GetBytes(signContent);
            rsacryptoServiceProvider.FromXmlString(parameters);

            // The exported private parameters are imported into a second provider, and that
            // provider does the signing.
            RSACryptoServiceProvider signer = new RSACryptoServiceProvider();
            RSAParameters keyParameters = rsacryptoServiceProvider.ExportParameters(true);
            signer.ImportParameters(keyParameters);

            using (SHA256CryptoServiceProvider hashAlgorithm = new SHA256CryptoServiceProvider())
            {
                // SignData with the SHA256 OID hashes the UTF-8 bytes and produces an RSA PKCS#1
                // v1.5 SHA-256 signature.
                byte[] signature = signer.SignData(rgbData, CryptoConfig.MapNameToOID("SHA256"));

                // The Base64 signature is URL-encoded because the form body is not encoded as a
                // whole, and '+', '/' and '=' would otherwise be misread.
                return UrlEncode(Convert.ToBase64String(signature));
            }
        }

        /// <summary>
        /// Encodes one character at a time. A character whose encoding is longer than one character
        /// is replaced by the upper-cased encoding, so '+' becomes %2B and '/' becomes %2F. A space
        /// encodes to '+', which has length 1, so it passes through unchanged as a space.
        /// </summary>
        public string UrlEncode(string str)
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < str.Length; i++)
            {
                char c = str[i];
                if (System.Web.HttpUtility.UrlEncode(c.ToString()).Length > 1)
                {
                    stringBuilder.Append(System.Web.HttpUtility.UrlEncode(c.ToString()).ToUpper());
                }
                else
                {
                    stringBuilder.Append(c);
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// 检查参数设置
        /// </summary>
        /// <returns></returns>
        private bool CheckUserSetting()
        {
            // Settings are re-read from the ini file on every call, so edits made in the dialog
            // apply from the next transaction.
            Km_IniFile km_IniFile = new Km_IniFile(this.IniFileStr);
            appId = km_IniFile.ReadString("UNIONPAY", "gs4_appId", "");
            outVendorId = km_IniFile.ReadString("UNIONPAY", "gs4_outVendorId", "");
            outUserId = km_IniFile.ReadString("UNIONPAY", "gs4_outUserId", "");
            rsakey = km_IniFile.ReadString("UNIONPAY", "gs4_key", "");
            _url = km_IniFile.ReadString("UNIONPAY", "gs4_url", "");

            url_profit = km_IniFile.ReadString("UNIONPAY", "gs4_urlprofit", "");
            url_notify = km_IniFile.ReadString("UNIONPAY", "gs4_urlnotify", "");
            fixStrF = km_IniFile.ReadString("UNIONPAY", "gs4_fixStrF", "");
            appIdF = km_IniFile.ReadString("UNIONPAY", "gs4_appIdF", "");
            appKeyF = km_IniFile.ReadString("UNIONPAY", "gs4_appKeyF", "");
            branchId = km_IniFile.ReadString("UNIONPAY", "gs4_branchId", "");



            // All eleven settings are required, including the profit and notify ones, even though
            // Pay_Search and Return_Search use only the gateway fields.
            if (String.IsNullOrEmpty(appId) || String.IsNullOrEmpty(outVendorId) || String.IsNullOrEmpty(outUserId) || String.IsNullOrEmpty(rsakey) || String.IsNullOrEmpty(_url)
                || String.IsNullOrEmpty(url_profit) || String.IsNullOrEmpty(fixStrF) || String.IsNullOrEmpty(appIdF) || String.IsNullOrEmpty(appKeyF) || String.IsNullOrEmpty(branchId) || String.IsNullOrEmpty(url_notify))
            {
                // Opens the settings dialog with the parallel name, key and hint arrays so the
                // operator can fill in the missing values. The method still returns false, so the
                // current transaction stops.
                Km_UnionPayMsgInfo km_UnionPayMsgInfo = new Km_UnionPayMsgInfo(this.UnionPayParm, this.IniFileStr, this.str_name, this.str_ini, "", this.str_Desc);
                km_UnionPayMsgInfo.ShowDialog();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Posts JSON with branchId, orderNo and amount to url_profit, and reads back result.rate.
        /// For a payment of 12.5 the body carries "amount":12.5 as a number and "payType":1. For a
        /// refund it carries "payType":-1 and oldOrderNo.
        /// </summary>
        private bool GetProfitInfo(double OrderAmount, string orderNo, string orgOrderno, out string rate)
        {
            rate = "";

            var dic = new Dictionary<string, object>()
            {
                { "branchId", branchId},
                { "orderNo", orderNo},
                { "amount", OrderAmount },
            };

            if (orgOrderno != "")
            {
                dic.Add("payType", -1);
                dic.Add("oldOrderNo", orgOrderno);
            }
            else
            {
                dic.Add("payType", 1);
            }



            string postData = Json.ToJson(dic);

            string msg;
            // On a transport failure the message from SendDataByPost, such as the timeout text,
            // becomes the transaction message.
            if (!SendDataByPost(url_profit, postData, out msg))
            {
                UnionPayParm.msg = msg;
                return false;
            }

            JObject o_j = (JObject)JsonConvert.DeserializeObject(msg);

            // Only code "200" counts as success. Any other code fails the transaction before the
            // gateway is ever called.
            if (o_j["code"].ToString() != "200")
            {
                UnionPayParm.msg = "请求商户信息失败，返回码" + o_j["code"].ToString();
                return false;
            }

            rate = o_j["result"]["rate"].ToString();

            return true;
        }

        /// <summary>
        /// Reports the final outcome of a payment or refund to the notify service. Any re other
        /// than 1, whether 0 or -1, is sent as 0.
        /// </summary>
        private void NotifyResult(int re, string orderno)
        {
            if (re != 1)
            {
                re = 0;
            }

            var dic = new Dictionary<string, object>()
            {
                { "branchId", branchId},
                { "orderNo", orderno},
                { "result", re},
            };

            // Tries at most three times and stops at the first reply whose code is "200". If all
            // attempts fail, nothing is reported to the caller.
            for (int i = 1; i < 4; i++)
            {
                string msg;
                if (!SendDataByPost(url_notify, Json.ToJson(dic), out msg))
                {
                    continue;
                }

                JObject o_j = (JObject)JsonConvert.DeserializeObject(msg);
                if (o_j["code"].ToString() != "200")
                {
                    continue;
                }
                break;
            }

        }

        /// <summary>
        /// Sends a JSON POST to the profit or notify service and returns the response body in Msg.
        /// Only a WebException is caught; any other exception reaches the caller.
        /// </summary>
        private bool SendDataByPost(string url, string content, out string Msg)
        {
            Msg = "";

            try
            {
                Km_Log.WriteLog("请求商户信息" + content, "", null);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // HttpWebRequest.Timeout is in milliseconds, so this waits five seconds.
                request.Timeout = 5000;
                request.ContentType = "application/json";
                request.Accept = "application/json";
                request.Method = "POST";

                // The same timestamp goes into the token hash and the Timestamp header, so the
                // receiver can rebuild the token from the headers plus the shared key.
                string ts = CommonHelper.ConvertDateTimeInt(DateTime.Now, false);
                string token = Gettoken(ts);
                request.Headers.Add("Authorization", "Bearer " + token);
                request.Headers.Add("AppId", appIdF);
                request.Headers.Add("Timestamp", ts);

                Stream reqStream = request.GetRequestStream();
                byte[] buffer = Encoding.UTF8.GetBytes(content);
                reqStream.Write(buffer, 0, buffer.Length);
                reqStream.Close();


                // GetResponse throws a WebException for non-success HTTP statuses, so those land
                // in the catch and return false with the exception message.
                Stream stream = request.GetResponse().GetResponseStream();
                StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                string result = reader.ReadToEnd();
                stream.Close();
                reader.Close();
                Msg = result;
                Km_Log.WriteLog("返回内容:" + Msg, "", null);
                return true;
            }
            catch (WebException ex)
            {
                Km_Log.WriteLog("请求商户信息调用异常:" + ex.Message, "", null);
                Msg = ex.Message;
                // A timeout is given a fixed message, which GetProfitInfo then shows as the
                // transaction message.
                if (ex.Status == WebExceptionStatus.Timeout)
                {
                    Msg = "请求超时";
                }
                return false;
            }
        }

        /// <summary>
        /// The token is the MD5 of the four values joined with '&amp;': with fixStrF P, appIdF a,
        /// ts t and appKeyF k, the hashed input is P&amp;a&amp;t&amp;k.
        /// </summary>
        private string Gettoken(string ts)
        {
            return Md5Helper.GetMD5(fixStrF + "&" + appIdF + "&" + ts + "&" + appKeyF, null);
        }
        #endregion
    }
}
