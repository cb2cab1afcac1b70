/*
 * Connects the store's card-payment flow to a remote aggregated payment service over HTTP for
 * barcode payments, order queries, refunds and refund queries. Each public operation first calls
 * checksetting, which loads the API key, signing key and host from the ini file and asks the user
 * for missing keys. It then builds a parameter dictionary, signs it with createSign and posts it
 * as a form body. The JSON reply is mapped to 1 for success, -1 for failure or 0 for an unknown
 * outcome. Pay_Detail and Return_Detail store identifiers in the PayParameter that Pay_Search and
 * Return_Search later send back.
 */
using Vallanor.Common;
using talmenex.Helper;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// 中山广捷聚合支付接口 
    /// </summary>
    public class Km_UnionPaygj : Km_UnionPayClass
    {
        public static string UnionType = "GJ:中山广捷聚合支付接口5*Km_UnionPaygj";
        /// <summary>
        /// Both the settings dialog in checksetting and the Ini reader below use this path.
        /// </summary>
        static string IniFileStr = Km_Log.AppDir + "\\kmjxc.ini";
        Km_IniFile Ini = new Km_IniFile(IniFileStr);
        /// <summary>
        /// These stay empty until checksetting reads them. After a non-empty read they are kept, so
        /// later calls skip the ini file for them.
        /// </summary>
        private string apikey = "";
        private string signkey = "";
        /// <summary>
        /// This is only the default host. checksetting replaces it with the ini value gj_url on
        /// every call.
        /// </summary>
        private string url_host = "http://api2.lfwin.com";
        /// <summary>
        /// The endpoint properties are expression-bodied, so they rebuild from url_host on each
        /// access. That is how a configured gj_url reaches every request.
        /// </summary>
        private string url_pay => url_host + "/payapi/pay/barcode";
        private string url_return => url_host + "/payapi/pay/refund_order";
        private string url_pays => url_host + "/payapi/pay/query_order";
        private string url_returns => url_host + "/payapi/pay/query_refund";

        /// <summary>
        /// 构造函数
        /// </summary>
        public Km_UnionPaygj()
        {
            // These three arrays run parallel by index: the label, the ini key and the hint for
            // each setting. checksetting passes them to the settings dialog.
            str_name = new string[] { "商户APIKEY", "商户加密秘钥" };
            str_ini = new string[] { "gj_apikey", "gj_signkey" };
            str_Desc = new string[] { "请填写银联接口方提供的商户APIKEY", "请填写银联接口方提供的商户加密秘钥" };

        }
        /// <summary>
        /// 扫码消费
        /// </summary>
        /// <returns></returns>
        public override int Pay_Detail(PayParameter payparm)
        {
           
            string errmsg = "";
            if (!checksetting(out errmsg))
            {
                
                UnionPayParm.msg = errmsg;
                return -1;
            }
            // A new local order number is made for every payment attempt, before the user enters
            // anything.
            string orderNo = NewPayOrderNo(0);
            // The dialog's text becomes dynamic_id, the code scanned from the customer. A blank
            // value counts as a cancel.
            Km_UnionPaywayInfo wax = new Km_UnionPaywayInfo("N"); wax.ShowDialog();
            string method = wax.Returns.Trim();
            if (method=="")
            {
                UnionPayParm.msg = "取消银联消费操作！";
                return -1;
            }
            Dictionary<string, string> param = new Dictionary<string, string>();

            param.Add("service", "pay.comm.barcode");

            param.Add("apikey", apikey);
            param.Add("money", UnionPayParm.SaleMoney.ToString("0.00"));
            param.Add("dynamic_id", method);
            param.Add("mch_orderid", orderNo);
            // The nonce is a fixed prefix followed by three digits from getrandom.
            param.Add("nonce_str", "999999999" + getrandom());
            string signature = createSign(param);
            string putstr = signature;
            // The local order time is kept in ext1 so that Pay_Search can identify the order by
            // mch_orderid plus order_time when no platform order id is known.
            string time = CommonHelper.ConvertDateTimeInt(DateTime.Now, true);
           
            // These fields are set before the request is sent. A timeout still leaves enough data
            // in payparm for a later Pay_Search.
            payparm.OrderNo = orderNo;
            payparm.PayType = NumPayType.Pay;
            payparm.ext1 = time;
            string responseString;
            // 返回：- 0 ：异常；1：成功；-1 ：失败；
            if (!CommonHelper.HttpByC("POST", url_pay,  "application/x-www-form-urlencoded", 20000, putstr, out responseString))
            {
                // A timeout returns 0 instead of -1, so the payment is treated as undecided rather
                // than failed.
                if (responseString.Contains("PC_ERR_TIMEOUT"))
                {
                    return 0;
                }
                UnionPayParm.msg = "支付请求异常:" + responseString;
                return -1;
            }
            // A status other than 10000 is a rejected request. Under status 10000, paystatus 1
            // means paid and 2 means failed.
            JObject res = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(responseString);
            //结果不成功 
            if (res["status"].ToString() != "10000")
            {
                UnionPayParm.msg = string.Format("支付失败:错误状态[{0}]错误信息[{1}]", res["status"].ToString(), res["message"].ToString());
                Km_Log.WriteLog("Pay_Detail 支付失败！" + UnionPayParm.msg);
                return -1;
            }
            else if(res["status"].ToString() == "10000" && res["paystatus"].ToString()=="1") //结果成功
            {

                UnionPayParm.msg = "支付成功";
                // The platform order id goes into CardNo on success.
                UnionPayParm.CardNo=res["orderid"].ToString();
                Km_Log.WriteLog("Pay_Detail 支付成功！");
                return 1;

            }
            else if (res["status"].ToString() == "10000" && res["paystatus"].ToString() == "2")
            {
                UnionPayParm.msg = "支付失败";
                Km_Log.WriteLog("Pay_Detail 支付失败！" + UnionPayParm.msg);
                return -1;

            }
            // This line runs only when status is 10000 and paystatus is neither 1 nor 2. It saves
            // the platform order id for Pay_Search and returns 0 for a pending outcome.
            payparm.ext2 = res["orderid"]?.ToString(); //聚合订单号

            return 0;

        }

        /// <summary>
        /// 交易查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Search(PayParameter payparm)
        {
            string errmsg = "";
            if (!checksetting(out errmsg))
            {
                UnionPayParm.msg = errmsg;
                // Unlike Pay_Detail, a configuration failure here returns 0 (undecided), not -1.
                return 0;
            }
           
            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("service", "pay.comm.query_order");

            // The platform order id from ext2 is used when present. Otherwise the query falls back
            // to the local order number plus the time saved by Pay_Detail.
            if (!string.IsNullOrEmpty(payparm.ext2))
            {
                param.Add("orderid", payparm.ext2);
            }
            else
            {
                param.Add("mch_orderid", payparm.OrderNo);
                param.Add("order_time", payparm.ext1);
            }
            param.Add("apikey", apikey);
            param.Add("nonce_str", "999999999" + getrandom());
                        
            string signature = createSign(param);
            string putstr = signature;
            string responseString;
            // 返回：- 0 ：异常；1：成功；-1 ：失败；
            if (!CommonHelper.HttpByC("POST", url_pays, "application/x-www-form-urlencoded", 20000, putstr, out responseString))
            {
                // Any transport failure during a query leaves the state undecided.
                return 0;
            }
            JObject res = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(responseString);
            //支付成功 
          
             if (res["status"].ToString() == "10000" && res["paystatus"]?.ToString() == "1" )//结果成功
            {

                UnionPayParm.msg = "支付成功";
                Km_Log.WriteLog("Pay_Search 支付成功！");
                UnionPayParm.CardNo = res["orderid"].ToString();
                return 1;

            }
            else if (res["status"].ToString() == "10000" && res["paystatus"]?.ToString() == "2")
            {
                UnionPayParm.msg = "支付失败";
                Km_Log.WriteLog("Pay_Search 支付失败！" + UnionPayParm.msg);
                return -1;
            }
          
            // Any reply other than paystatus 1 or 2 under status 10000 returns 0, so the caller
            // can query again.
            return 0;
           
        }
        /// <summary>
        /// 退款
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Detail(PayParameter payparm)
        {
            string errmsg = "";
            if (!checksetting(out errmsg))
            {
                
                UnionPayParm.msg = errmsg;
                return -1;
            }
            string method = "";
            // The dialog's text here is used as orderid, the platform order that the refund
            // applies to. A blank value cancels.
            Km_UnionPaywayInfo wax = new Km_UnionPaywayInfo("N"); wax.ShowDialog();
            method = wax.Returns.Trim();
            if (method=="")
            {
                UnionPayParm.msg = "取消银联退款操作！";
                return -1;
            }
            // The result of GetUnionOrderNo is sent as mch_refund_no and also stored as
            // payparm.OrderNo, so Return_Search can send the same value.
            string oldrn = GetUnionOrderNo();
            Dictionary<string, string> param = new Dictionary<string, string>();

            param.Add("service", "pay.comm.refund_order");
           
            param.Add("apikey", apikey);
            param.Add("orderid", method);
            param.Add("nonce_str", "999999999" + getrandom());

            // The refund amount is the current sale amount, formatted with two decimals.
            param.Add("refundmoney", UnionPayParm.SaleMoney.ToString("0.00"));
            param.Add("mid", UnionPayParm.OperNo);
            param.Add("mch_refund_no", oldrn);
           
            string signature = createSign(param);
            string putstr = signature;
            payparm.OrderNo = oldrn;
            payparm.PayType = NumPayType.Return;
            // ext1 keeps the refunded platform order id for Return_Search.
            payparm.ext1 = method;
            string responseString;
            // 返回：- 0 ：异常；1：成功；-1 ：失败；
            if (!CommonHelper.HttpByC("POST", url_return ,  "application/x-www-form-urlencoded", 20000, putstr, out responseString))
            {
                if (responseString.Contains("PC_ERR_TIMEOUT"))
                {
                    return 0;
                }
                UnionPayParm.msg = "退款请求异常:"+responseString;

                return -1;
            }
            JObject res = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(responseString);
            //退货成功 
            if (res["status"]?.ToString() == "10000")
            {
                UnionPayParm.msg = "退货成功";
                Km_Log.WriteLog("Return_Detail 退货成功！");
                 UnionPayParm.CardNo = res["orderid"].ToString();
                return 1;

            } 
            if (res["status"]?.ToString() == "4000")
            {
                UnionPayParm.msg = "退货失败:"+res["message"].ToString();
                Km_Log.WriteLog("Return_Detail 退货失败！" + UnionPayParm.msg);
                return -1;

            }
          
            return 0;
        }
        public override int Return_Search(PayParameter payparm)
        {
            string errmsg = "";
            if (!checksetting(out errmsg))
            {
                UnionPayParm.msg = errmsg;
                return 0;
            }
            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("service", "pay.comm.query_refund");

            param.Add("apikey", apikey);
            // Both identifiers come from the fields that Return_Detail stored in payparm.
            param.Add("orderid",payparm.ext1);
            param.Add("mch_refund_no", payparm.OrderNo);
            param.Add("nonce_str", "999999999" + getrandom());

            string signature = createSign(param);
            string putstr = signature;
            string responseString;
            // 返回：- 0 ：异常；1：成功；-1 ：失败；
            if (!CommonHelper.HttpByC("POST", url_returns, "application/x-www-form-urlencoded", 20000, putstr, out responseString))
            {
                return 0;
            }
            JObject res = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(responseString);
            //退货成功 
            if (res["status"].ToString() == "10000")
            {
                UnionPayParm.msg = "退款成功";
                Km_Log.WriteLog("退款成功！");
                // On success the order id is taken from the first entry of the lists array in the
                // reply.
                UnionPayParm.CardNo = res["lists"][0]["orderid"].ToString();
                return 1;

            }
            if (res["status"].ToString() == "4000")
            {

                UnionPayParm.msg = string.Format("退货失败:错误状态[{0}]错误信息[{1}]", res["status"].ToString(), res["message"].ToString());

                Km_Log.WriteLog("退货失败！" + UnionPayParm.msg);
                return -1;

            }
          

            return 0;
           
        }
     
        /// <summary>
        /// Keys are sorted, and null or empty values and any sign or signType entries are skipped.
        /// Each kept pair is appended as k=v&amp;, then signkey=&lt;key&gt; is added, and the
        /// result is hashed with MD5 to lower-case hex. For example, {apikey:A, money:1.00} becomes
        /// apikey=A&amp;money=1.00&amp;signkey=S for hashing. The method returns
        /// apikey=A&amp;money=1.00&amp;sign=&lt;hash&gt;, which is used as the whole POST body
        /// without the key.
        /// </summary>
        private string createSign(IDictionary<string, string> parameter)
        {
            // 除去数组中的空值和签名参数
            StringBuilder buffer = new StringBuilder();
            string stb = "";
            ArrayList akeys = new ArrayList(new List<string>(parameter.Keys));

            //排序
            akeys.Sort();
            stb = "";
            foreach (string k in akeys)
            {
                String value = parameter[k];
                if (null != value
                    && "".CompareTo(value) != 0
                    && "sign".CompareTo(k) != 0
                    && "signType".CompareTo(k) != 0)
                {
                    buffer.Append(k + "=" + value + "&");
                }
            }

            // This captures the body without the key before signkey is appended, so the secret is
            // hashed but never sent.
            stb = buffer.ToString(); //不带key的去掉个签名类型的字符串。

            
            //拼接key所用签名串
            buffer.Append("signkey="+ signkey);
            var waitSignStr = buffer.ToString();//待签名的字符串
            // The log masks the key value.
            Km_Log.WriteLog("待签名字符串" + stb + "signkey=***");
            //签名后串
            var sign = MD5Util.GetMD5(waitSignStr, "utf-8").ToLower(); ;
            Km_Log.WriteLog("签名后" + sign);
            //拼接除key外的字符串 md5签名 

            stb = stb +string.Format("sign={0}", sign);

            return stb;


        }

        /// <summary>
        /// 检测配置
        /// </summary>
        /// <returns></returns>
        private bool checksetting(out string errmsg)
        {
            errmsg = "";
            // The current host is passed as the default, so an absent gj_url keeps the built-in
            // address.
            url_host = Ini.ReadString("UNIONPAY", "gj_url", url_host);
            if (string.IsNullOrEmpty(apikey))
            {
                apikey = Ini.ReadString("UNIONPAY", "gj_apikey", "");
            }
            if (string.IsNullOrEmpty(signkey))
            {
                signkey = Ini.ReadString("UNIONPAY", "gj_signkey", "");
            }
            // If either key is still empty, the settings dialog writes the ini file and both keys
            // are read again. If they remain empty, the dialog's ReTurn text becomes the error.
            if (string.IsNullOrEmpty(apikey) || string.IsNullOrEmpty(signkey) )
            {

                //先录入基本信息
                Km_UnionPayMsgInfo msg = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                msg.ShowDialog();
                apikey = Ini.ReadString("UNIONPAY", "gj_apikey", "");
                signkey = Ini.ReadString("UNIONPAY", "gj_signkey", "");
                if (string.IsNullOrEmpty(apikey) || string.IsNullOrEmpty(signkey))
                {
                    errmsg = msg.ReTurn;
                    return false;
                }
               
                
            }
            return true;
        }

        /// <summary>
        /// 随机码  100 - 998
        /// </summary>
        /// <returns></returns>
        private string getrandom()
        {
            Random rand = new Random();
            // Random.Next excludes its upper bound, so the result is a three-digit number from 100
            // to 998.
            return rand.Next(100, 999).ToString();
        }

    }
}
