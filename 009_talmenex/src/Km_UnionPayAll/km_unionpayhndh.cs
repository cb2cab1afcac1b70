/*
 * Sends signed JSON POSTs to a merchant-scan payment gateway to charge a scanned customer code,
 * refund an earlier order, and poll the status of either. Pay_Detail and Return_Detail read the
 * gateway URL, merchant number, terminal number and MD5 key from the UNIONPAY section of
 * kmjxc.ini, opening the settings dialog when required values are blank, and then ask the cashier
 * for a code. Each method returns 1 on success and -1 on failure with UnionPayParm.msg set. On a
 * pending result the detail methods store PayType and the generated order number in payparm, and
 * the search methods read that number back to poll.
 */
using talmenex.Helper;


using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace talmenex.Km_UnionPayAll
{
    #region 湖南德合商服支付配置
    public class Km_UnionPayhndh : Km_UnionPayClass
    {
        public static string UnionType = "HNDH:湖南德合商服支付5*Km_UnionPayhndh";

        #region 构造函数(初始参数)
        public Km_UnionPayhndh()
        {
            // The three arrays are parallel and are passed together to the settings dialog. Entry
            // i of str_name, str_ini and str_Desc gives the label, ini key and hint for the same
            // UNIONPAY setting, so the arrays must keep the same length and order. The str_ini
            // keys are the ones the payment methods below read back.
            str_name = new string[] { "请求域名", "商户号", "终端号", "key" };
            str_ini = new string[] { "url", "shop_id", "device", "md5key" };
            str_Desc = new string[] { "请填写银行方的请求域名,如:https://pay.qxdpos.cn/prod-api", "请填写银行方的商户号,如:86860000000041", "请填写银行方的终端号,如:10001218", "请填写银行方的key,如:YOUR_MD5_KEY" };
            funType = "5";
            AcceptFlag = false;//是否支持接口验收
        }
        #endregion
        /// <summary>
        /// Ini and IniFileStr both point at kmjxc.ini beside the executable. The dialog gets the
        /// path and the methods re-read through Ini afterwards, so values the operator saves are
        /// picked up within the same call.
        /// </summary>
        private Vallanor.Common.Km_IniFile Ini = new Vallanor.Common.Km_IniFile(Application.StartupPath + "\\kmjxc.ini");
        public string IniFileStr = Application.StartupPath + "\\kmjxc.ini";
        /// <summary>
        /// 主扫支付
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Detail(PayParameter payparm)
        {
            string UnionStr = "";
            string shop_id = "";
            string url = "";
            string device = "";
            string md5key = "";
            string order_id = "";
            #region 参数配置
            // Only url, shop_id and md5key are checked below; device may be empty and the charge
            // still goes ahead with an empty terminal number.
            url = Ini.ReadString("UNIONPAY", "url", "");
            shop_id = Ini.ReadString("UNIONPAY", "shop_id", "");
            device = Ini.ReadString("UNIONPAY", "device", "");
            md5key = Ini.ReadString("UNIONPAY", "md5key", "");
            // A fresh order number is made on every call. It is sent as order_id and, when the
            // result is pending, kept in payparm.OrderNo so that Pay_Search can query the same
            // order.
            order_id = NewPayOrderNo(0);
            if (url == "" || shop_id == "" || md5key == "")
            {
                // A blank url is replaced by the built-in default and written to the ini, so the
                // file already holds a URL when the dialog opens.
                if (url == "")
                {
                    Ini.WriteString("UNIONPAY", "url", "https://pay.qxdpos.cn/prod-api");
                    url = Ini.ReadString("UNIONPAY", "url", "");
                }
                Km_UnionPayMsgInfo km_unionpaymsg = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                km_unionpaymsg.ShowDialog();
                // A non-empty ReTurn from the dialog aborts with that text as the message. An
                // empty ReTurn means the settings were accepted, and they are re-read below from
                // the same file.
                if (km_unionpaymsg.ReTurn != "") { UnionPayParm.msg = km_unionpaymsg.ReTurn; return -1; }
                url = Ini.ReadString("UNIONPAY", "url", "");
                shop_id = Ini.ReadString("UNIONPAY", "shop_id", "");
                device = Ini.ReadString("UNIONPAY", "device", "");
                md5key = Ini.ReadString("UNIONPAY", "md5key", "");
            }
            #endregion

            // The scan dialog in mode "W" returns the customer's payment code. An empty string
            // means the cashier cancelled, which ends with -1.
            Km_UnionPaywayInfo km_unionwayinfo = new Km_UnionPaywayInfo("W");
            km_unionwayinfo.ShowDialog();
            UnionStr = km_unionwayinfo.Returns;
            if (UnionStr == "")
            {
                UnionPayParm.msg = ("取消扫码支付消费操作！");
                return -1;
            }
            UnionPayParm.PayMemo = GetPayWay(UnionStr);
            // Trailing slashes are trimmed first, so a base saved as "base/" becomes
            // "base/api/pay/microPay" and not a path with a double slash.
            url = url.TrimEnd('/') + "/api/pay/microPay";//API路由
            Km_Log.WriteLog("消费 地址 ==> " + url);

            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("shop_id", shop_id);
            dic.Add("money", UnionPayParm.SaleMoney.ToString());//消费金额
            dic.Add("order_id", order_id);
            dic.Add("auth_code", UnionStr);
            dic.Add("device", device);
            dic.Add("ip", Client_ip);
            // The signature covers only the six fields already in dic, because sign is added after
            // it is computed. Any field added after this line would be sent unsigned, and the
            // money text that is sent must match the text that was signed.
            string sign = dic.CreateSignMd5(md5key, "key");
            Km_Log.WriteLog("消费 签名数据：" + sign);
            dic.Add("sign", sign);//签名数据
            string sendData = Json.ToJson(dic);
            Km_Log.WriteLog("消费 传入参数：" + sendData);
            try
            {
                string data = ClassDoPost(url, sendData,"application/json", "application/json", 20);
                Km_Log.WriteLog("消费 银行返回：" + data);
                // From here on, any exception lands in the catch and not in a -1. This includes a
                // field missing from the response, whose indexer gives null before ToString is
                // called.
                Newtonsoft.Json.Linq.JObject obj = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(data);
                // Only the literal "fail" stops here. Any other value, including an unexpected
                // one, falls through to the pay_status check.
                string result_code = obj["result_code"].ToString();//交易结果状态(具体见业务码表)--用于表示当前接口请求状态，与交易状态无关
                if (result_code == "fail")
                {
                    UnionPayParm.msg = "消费失败：" + result_code + ";错误描述：" + obj["error_msg"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                   
                    return -1;
                }
                string pay_status = obj["pay_status"].ToString();//交易结果状态(具体见业务码表)
                if (pay_status == "success")//消费成功
                {
                    UnionPayParm.msg = ("消费成功");
                    // On success CardNo takes the order_id echoed back in the response, not the
                    // local variable.
                    UnionPayParm.CardNo = obj["order_id"].ToString();//系统订单号
                    Km_Log.WriteLog(" 消费成功！");

                    return 1;
                }
                else if (pay_status == "fail")//消费失败
                {
                    UnionPayParm.msg = "消费失败：" + pay_status + ";错误描述：" + obj["error_msg"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    
                    return -1;
                }
                else
                {
                    // Any pay_status other than success or fail is treated as pending. PayType and
                    // OrderNo are stored so that a later Pay_Search queries this same order_id,
                    // and 0 tells the caller to poll.
                    payparm.PayType = NumPayType.Pay;
                    payparm.OrderNo = order_id;
                    
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + ex.Message.ToString() + ";走人工确认");

                string Returns = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：";
                payparm.PayType = NumPayType.Pay;

                // After an exception the outcome is unknown. PayType is set and the decision goes
                // to CheckOrderOverTime with an empty first argument and the prepared message, and
                // its return value becomes this method's result.
                return CheckOrderOverTime("", payparm, Returns);
            }
        }
        /// <summary>
        /// 主扫查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Search(PayParameter payparm)
        {
            string url = "";
            string shop_id = "";
            string md5key = "";
            #region 参数配置
            // The search reads url with the default as fallback. It never opens the settings
            // dialog and never writes the ini.
            url = Ini.ReadString("UNIONPAY", "url", "https://pay.qxdpos.cn/prod-api");
            shop_id = Ini.ReadString("UNIONPAY", "shop_id", "");
            md5key = Ini.ReadString("UNIONPAY", "md5key", "");
            #endregion
            url = url.TrimEnd('/') + "/api/pay/query";//API路由
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 地址 ==> " + url);
            //请求数据
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("shop_id", shop_id);
            // Queries by payparm.OrderNo, the order_id that Pay_Detail stored when it returned 0.
            // Only shop_id and order_id are covered by the signature.
            dic.Add("order_id", payparm.OrderNo);//商户支付订单号（与refund_order_id不能同时为空）
            string sign = dic.CreateSignMd5(md5key, "key");
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 签名数据：" + sign);
            dic.Add("sign", sign);//签名数据
            string sendData = Json.ToJson(dic);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 传入参数：" + sendData);
            try
            {
                string data = ClassDoPost(url, sendData, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 银行返回：" + data);
                Newtonsoft.Json.Linq.JObject obj = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(data);
                string result_code = obj["result_code"].ToString();//交易结果状态(具体见业务码表)--用于表示当前接口请求状态，与交易状态无关
                if (result_code == "fail")
                {
                    UnionPayParm.msg = "消费失败：" + result_code + ";错误描述：" + obj["error_msg"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                // "01" maps to 1 and "02" maps to -1. Every other order_status returns 0, so the
                // caller can poll again.
                string order_status = obj["order_status"].ToString();//一次支付接口交易状态
                if (order_status == "01")//消费成功
                {
                    UnionPayParm.msg = ("消费成功");
                    // Here CardNo comes from transaction_id, while Pay_Detail fills it from
                    // order_id.
                    UnionPayParm.CardNo = obj["transaction_id"].ToString();//微信支付订单号
                    Km_Log.WriteLog(" 消费成功！");
                    return 1;
                }
                else if (order_status == "02")//消费失败
                {
                    UnionPayParm.msg = "消费失败：" + order_status + ";错误描述：" + obj["result_msg"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 返回异常:" + ex.Message.ToString()+ ";走人工确认");
                string Returns = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：";
                // An exception during the query returns 2 rather than 0 or -1. This lets the
                // caller tell a query that did not complete from one that reported pending or
                // failure.
                return 2;
            }

        }

        /// <summary>
        /// 退款
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Detail(PayParameter payparm)
        {
            string UnionStr = "";
            string shop_id = "";
            string url = "";
            string md5key = "";
            string order_id = "";
            #region 参数配置
            url = Ini.ReadString("UNIONPAY", "url", "https://pay.qxdpos.cn/prod-api");
            shop_id = Ini.ReadString("UNIONPAY", "shop_id", "");
            md5key = Ini.ReadString("UNIONPAY", "md5key", "");
            // Here order_id is the new refund number, sent as refund_order_id. The original sale
            // is identified by the number entered in the scan dialog.
            order_id = NewPayOrderNo(0);
            if (url == "" || shop_id == "" || md5key == "")
            {
                if (url == "")
                {
                    Ini.WriteString("UNIONPAY", "url", "https://pay.qxdpos.cn/prod-api");
                    url = Ini.ReadString("UNIONPAY", "url", "");
                }
                Km_UnionPayMsgInfo km_unionpaymsg = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                km_unionpaymsg.ShowDialog();
                if (km_unionpaymsg.ReTurn != "") { UnionPayParm.msg = km_unionpaymsg.ReTurn; return -1; }
                url = Ini.ReadString("UNIONPAY", "url", "https://pay.qxdpos.cn/prod-api");
                shop_id = Ini.ReadString("UNIONPAY", "shop_id", "");
                md5key = Ini.ReadString("UNIONPAY", "md5key", "");
            }
            #endregion

            // Mode "W1" asks for the original order number, which is sent as shop_order_id. An
            // empty answer means the refund was cancelled.
            Km_UnionPaywayInfo km_unionwayinfo = new Km_UnionPaywayInfo("W1");
            km_unionwayinfo.ShowDialog();
            UnionStr = km_unionwayinfo.Returns;
            if (UnionStr == "")
            {
                UnionPayParm.msg = ("取消扫码支付退款操作！");
                return -1;
            }
            url = url.TrimEnd('/') + "/api/pay/refund";//API路由
            Km_Log.WriteLog("退款 地址 ==> " + url);

            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("shop_id", shop_id);
            // The refund amount is taken from UnionPayParm.SaleMoney, not from the original order.
            dic.Add("money", UnionPayParm.SaleMoney.ToString());//消费金额
            dic.Add("refund_order_id", order_id);//退款系统订单号，不能重复
            dic.Add("shop_order_id", UnionStr);//原系统订单号
            string sign = dic.CreateSignMd5(md5key, "key");
            Km_Log.WriteLog("退款 签名数据：" + sign);
            dic.Add("sign", sign);//签名数据
            string sendData = Json.ToJson(dic);
            Km_Log.WriteLog("退款 传入参数：" + sendData);
            try
            {
                string data = ClassDoPost(url, sendData, "application/json", "application/json", 20);
                Km_Log.WriteLog("退款 银行返回：" + data);
                Newtonsoft.Json.Linq.JObject obj = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(data);

                // Unlike the charge, a refund's outcome is decided by result_code alone. "success"
                // returns 1, "fail" returns -1, and any other value is treated as pending.
                string result_code = obj["result_code"].ToString();//交易结果状态(具体见业务码表)
                if (result_code == "success")//退款交易成功
                {
                    UnionPayParm.msg = ("退款成功");
                    UnionPayParm.CardNo = obj["refund_order_id"].ToString();//智付系统的退款订单号
                    Km_Log.WriteLog(" 退款成功！");
                    return 1;
                }
                else if (result_code == "fail")//退款交易失败
                {
                    UnionPayParm.msg = "退款失败：" + result_code + ";错误描述：" + obj["error_msg"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                else
                {
                    // A pending refund stores PayType Return and the refund number, so
                    // Return_Search can query by refund_order_id.
                    payparm.PayType = NumPayType.Return;
                    payparm.OrderNo = order_id;
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("退款 返回数据异常:" + ex.Message.ToString() + ";走人工确认");

                string Returns = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：";
                payparm.PayType = NumPayType.Return;
                // As in Pay_Detail, an exception hands the unknown outcome to CheckOrderOverTime
                // and returns its result.
                return CheckOrderOverTime("", payparm, Returns);
            }
        }
        /// <summary>
        /// 退款查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Search(PayParameter payparm)
        {
            string url = "";
            string shop_id = "";
            string md5key = "";
            #region 参数配置
            url = Ini.ReadString("UNIONPAY", "url", "https://pay.qxdpos.cn/prod-api");
            shop_id = Ini.ReadString("UNIONPAY", "shop_id", "");
            md5key = Ini.ReadString("UNIONPAY", "md5key", "");
            #endregion
            url = url.TrimEnd('/') + "/api/pay/query";//API路由
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 地址 ==> " + url);
            //请求数据
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("shop_id", shop_id);
            // Uses the same query route as Pay_Search but is keyed on refund_order_id, which is
            // the number Return_Detail stored in payparm.OrderNo.
            dic.Add("refund_order_id", payparm.OrderNo);//退款订单号
            string sign = dic.CreateSignMd5(md5key, "key");
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 签名数据：" + sign);
            dic.Add("sign", sign);//签名数据
            string sendData = Json.ToJson(dic);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 传入参数：" + sendData);
            try
            {
                string data = ClassDoPost(url, sendData, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 银行返回：" + data);
                Newtonsoft.Json.Linq.JObject obj = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(data);
                string result_code = obj["result_code"].ToString();//交易结果状态(具体见业务码表)--用于表示当前接口请求状态，与交易状态无关
                if (result_code == "fail")
                {
                    UnionPayParm.msg = "退款失败：" + result_code + ";错误描述：" + obj["error_msg"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                string refund_status = obj["refund_status"].ToString();//退款状态：05=成功;06=失败;其余=处理中
                if (refund_status == "05")//退款成功
                {
                    UnionPayParm.msg = ("退款成功");
                    UnionPayParm.CardNo = obj["refund_order_id"].ToString();//退款订单号
                    Km_Log.WriteLog(" 退款成功！");
                    return 1;
                }
                else if (refund_status == "06")//退款失败
                {
                    // The failure text here is taken from result_msg, while the request-level
                    // failure above uses error_msg.
                    UnionPayParm.msg = "退款失败：" + refund_status + ";错误描述：" + obj["result_msg"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 返回异常:" + ex.Message.ToString() + ";走人工确认");
                string Returns = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：";
                // As in Pay_Search, an exception yields 2 rather than 0 or -1.
                return 2;
            }
        }
    }
    #endregion
}
