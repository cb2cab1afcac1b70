/*
 * Adapts a scan-to-pay gateway to the Km_UnionPayClass contract of pay, pay query, refund and
 * refund query, each returning 1 for success, 0 for a pending or unknown outcome that needs a
 * later query, and -1 for failure, with the reason put in UnionPayParm.msg. Each request is built
 * as a string dictionary, signed by CreateSign, posted as JSON by SendDataByPost, and its XML
 * reply is read field by field through GetXMLNode. CheckUserSetting loads merchant_id and md5_key
 * from the ini file; only the two detail methods call it, so the search methods sign with whatever
 * an earlier call on the same instance loaded. Pay_Detail and Return_Detail write the order number
 * (and, for refunds, the scanned id) into PayParameter so the matching search method can look the
 * transaction up again.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Collections.Generic;
using talmenex.Helper;
using Vallanor.Common;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPayls : Km_UnionPayClass
    {
        /// <summary>
        /// Settings live in the UNIONPAY section of an ini file in the executable's directory, and
        /// CheckUserSetting rereads it on every call.
        /// </summary>
        private string IniFileStr = Application.StartupPath + @"\kmjxc.ini";
        //商户号
        private string merchant_id="";
        //通讯秘钥
        private string md5_key="";

        //请求地址
        private string Main_url = "https://paygate.leshuazf.com/cgi-bin/lepos_pay_gateway.cgi";
        /// <summary>
        /// The interface type string is the display name followed directly by funType, then "*"
        /// and the class name.
        /// </summary>
        public static string UnionType = "LS:乐刷聚合支付接口" +
                "5" + "*" +
                "Km_UnionPayls";

        public Km_UnionPayls()
        {
            // Labels and ini keys pair by index: the config dialog opened in CheckUserSetting
            // shows str_name[i] and stores it under str_ini[i], and CheckUserSetting reads those
            // same keys back.
            str_name = new string[] {"商户号", "商户秘钥"};
            str_ini = new string[] { "ls_merchantid", "ls_key" };
           // This value must match the "5" embedded in UnionType.
           funType = "5";//T或J或5
        }


        /// <summary>
        /// Runs one scan payment: check config, read the customer's code from a dialog, send
        /// upload_authcode, then map resp_code, result_code and status to 1, 0 or -1.
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)
        {
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }

            //调用被扫获取授权码
            Km_UnionPaywayInfo Km_UnionPaywayinfo = new Km_UnionPaywayInfo("N");
            // The dialog blocks until the cashier scans or cancels; an empty result after trimming
            // is treated as a cancel.
            Km_UnionPaywayinfo.ShowDialog();
            string authCode = Km_UnionPaywayinfo.Returns.Trim();

            if (authCode == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }

            // A fresh number is made for every attempt and becomes third_order_id, the key
            // Pay_Search later queries by.
            string orderno = NewPayOrderNo(0);

            string username = UnionPayParm.OperNo;
            // An empty operator or till number falls back to the fixed values below, so the
            // request always has user_name and pos_no filled in.
            if (string.IsNullOrEmpty(username)) //用户名
            {
                username = "9001";
            }
            string posno = UnionPayParm.CashNo; //终端号
            if (string.IsNullOrEmpty(posno))
            {
                posno = "99";
            }


            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("service","upload_authcode");
            dic.Add("sign_type","MD5");
            dic.Add("auth_code", authCode);           
            dic.Add("merchant_id", merchant_id);
            dic.Add("third_order_id", orderno);
            // Scales the sale amount by 100 so the gateway gets hundredths, e.g. 12.5 becomes 1250
            // before ToString.
            dic.Add("amount", (UnionPayParm.SaleMoney * 100).ToString());
            // The "N" format gives 32 hex digits with no dashes, a new random nonce per request.
            dic.Add("nonce_str", Guid.NewGuid().ToString("N"));
            dic.Add("body", "QuaneRel" + orderno);
            dic.Add("pos_no", posno);
            dic.Add("user_name", username);

            Dictionary<string, object> returndic = new Dictionary<string, object>();
            // The argument is evaluated before Add, so the dictionary being signed does not yet
            // contain "sign" itself.
            dic.Add("sign", CreateSign(dic));

            // The order number and type are saved before sending so that a timeout (return 0)
            // still leaves Pay_Search enough to query the outcome.
            payparm.OrderNo = orderno;
            payparm.PayType = NumPayType.Pay;

            string respContent;
            // A timeout returns 0 because the payment may have gone through; any other send error
            // is final.
            if (!SendDataByPost(Main_url,Json.ToJson(dic), out respContent))
            {
                if (respContent == "请求超时")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "支付请求异常:" + respContent;
                    return -1;
                }

            }

            XmlDocument xmldom = new XmlDocument();
            xmldom.XmlResolver = null;
            xmldom.LoadXml(respContent);

            // resp_code reports the exchange, result_code the business result, and status the
            // payment state; all three must pass for success.
            if (GetXMLNode(respContent, "resp_code") == "0")
            {
                //返回通信结果
                if (GetXMLNode(respContent, "result_code") == "0")
                {

                    string status = GetXMLNode(respContent, "status");
                    if (status == "2")//支付成功
                    {
                        UnionPayParm.msg = "交易成功";
                        UnionPayParm.CardNo = GetXMLNode(respContent, "leshua_order_id"); //乐刷交易订单号
                        // The pay_way code becomes a readable channel name; an unknown code leaves
                        // PayMemo empty.
                        UnionPayParm.PayMemo = GetPayMemo(GetXMLNode(respContent, "pay_way"));

                        Vallanor.Common.Km_Log.WriteLog("Pay_Detail 交易成功！", "", null);
                        return 1;
                    }
                    else if (status == "0")
                    {
                        //等待状态需要交易查询
                        return 0;
                    }
                    else
                    {
                        UnionPayParm.msg = "交易失败:状态码" + status + GetXMLNode(respContent, "error_msg");
                        Vallanor.Common.Km_Log.WriteLog("Pay_Detail 交易失败！" + UnionPayParm.msg, "", null);
                        return -1;
                    }

                }
                else
                {
                    UnionPayParm.msg = "交易失败:" + GetXMLNode(respContent, "error_msg");
                    Vallanor.Common.Km_Log.WriteLog("Pay_Detail 交易失败！" + UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            else
            {
                string respmsg = GetXMLNode(respContent, "resp_msg");
                UnionPayParm.msg = "交易失败:" + respmsg;
                Vallanor.Common.Km_Log.WriteLog("Pay_Detail 交易失败！" + UnionPayParm.msg, "", null);
                return -1;
            }

        }

        /// <summary>
        /// Queries the order saved by Pay_Detail via query_status and maps the reply with the same
        /// rules, so a repeated pending status keeps returning 0.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("service", "query_status");
            dic.Add("sign_type", "MD5");
            dic.Add("merchant_id", merchant_id);
            dic.Add("third_order_id", payparm.OrderNo);
            dic.Add("nonce_str", Guid.NewGuid().ToString("N"));
            dic.Add("sign", CreateSign(dic));

            string respContent;
            if (!SendDataByPost(Main_url,Json.ToJson(dic), out respContent))
            {
                // Any send failure, timeout or not, returns 0 here, because the outcome stays
                // unknown and the caller can query again.
                return 0;
            }

            if (GetXMLNode(respContent, "resp_code") == "0")
            {
                //返回通信结果
                if (GetXMLNode(respContent, "result_code") == "0")
                {
                    string status = GetXMLNode(respContent, "status");
                    if (status == "2")//支付成功
                    {
                        UnionPayParm.msg = "交易成功";
                        UnionPayParm.CardNo = GetXMLNode(respContent, "leshua_order_id"); //乐刷交易订单号
                        UnionPayParm.PayMemo = GetPayMemo(GetXMLNode(respContent, "pay_way"));

                        Vallanor.Common.Km_Log.WriteLog("Pay_Search 交易成功！", "", null);
                        return 1;
                    }
                    else if (status == "0")
                    {
                        //等待状态需要交易查询
                        return 0;
                    }
                    else
                    {
                        UnionPayParm.msg = "交易失败:状态码" + status + GetXMLNode(respContent, "error_msg");
                        Vallanor.Common.Km_Log.WriteLog("Pay_Search 交易失败！" + UnionPayParm.msg, "", null);
                        return -1;
                    }

                }
                else
                {
                    UnionPayParm.msg = "交易失败:" + GetXMLNode(respContent, "error_msg");
                    Vallanor.Common.Km_Log.WriteLog("Pay_Search 交易失败！" + UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "交易失败:" + GetXMLNode(respContent, "resp_msg");
                Vallanor.Common.Km_Log.WriteLog("Pay_Search 交易失败！" + UnionPayParm.msg, "", null);

                return -1;
            }
        }

        /// <summary>
        /// Refunds a sale: the scanned text is sent as the gateway's order id of the original
        /// payment, and a new number names the refund.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }

            //调用被扫获取授权码
            Km_UnionPaywayInfo Km_UnionPaywayinfo = new Km_UnionPaywayInfo("N");
            Km_UnionPaywayinfo.ShowDialog();
            string authCode = Km_UnionPaywayinfo.Returns.Trim();

            if (authCode == "")
            {
                UnionPayParm.msg = "取消退款操作！";
                return -1;
            }

            string orderno = NewPayOrderNo(0);

            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("service", "unified_refund");
            dic.Add("sign_type", "MD5");
            dic.Add("merchant_id", merchant_id);
            dic.Add("leshua_order_id", authCode);
            dic.Add("merchant_refund_id", orderno);
            // The refund amount comes from the current SaleMoney, scaled by 100 as in Pay_Detail.
            dic.Add("refund_amount", (UnionPayParm.SaleMoney * 100).ToString());
            dic.Add("nonce_str", Guid.NewGuid().ToString("N"));
            dic.Add("sign", CreateSign(dic));

            payparm.OrderNo = orderno;
            payparm.PayType = NumPayType.Return;
            // ext1 keeps the original order id because Return_Search must send it together with
            // the refund number.
            payparm.ext1 = authCode;
            string respContent;
            if (!SendDataByPost(Main_url, Json.ToJson(dic), out respContent))
            {
                if (respContent == "请求超时")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款请求异常:" + respContent;
                    return -1;
                }
                
            }


            if (GetXMLNode(respContent, "resp_code") == "0")
            {
                //返回通信结果
                if (GetXMLNode(respContent, "result_code") == "0")
                {

                    string status = GetXMLNode(respContent, "status");
                    // Refund states differ from payment states: 11 is done, 10 is pending, and
                    // anything else ends as failure.
                    if (status == "11")//退款成功
                    {
                        UnionPayParm.msg = "退款成功";
                        UnionPayParm.CardNo = GetXMLNode(respContent, "leshua_refund_id"); //乐刷退款单号     

                        Vallanor.Common.Km_Log.WriteLog("Return_Detail 交易成功！", "", null);
                        return 1;
                    }
                    else if (status == "10")
                    {
                        //等待状态需要交易查询
                        return 0;
                    }
                    else
                    {
                        UnionPayParm.msg = "退款失败:状态码" + status + GetXMLNode(respContent, "error_msg");
                        Vallanor.Common.Km_Log.WriteLog("Return_Detail 交易失败！" + UnionPayParm.msg , "", null);
                        return -1;
                    }

                }
                else
                {
                    UnionPayParm.msg = "交易失败:" + GetXMLNode(respContent, "error_msg");
                    Vallanor.Common.Km_Log.WriteLog("Pay_Detail 交易失败！" + UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "交易失败:" + GetXMLNode(respContent, "resp_msg");
                Vallanor.Common.Km_Log.WriteLog("Pay_Detail 交易失败！" + UnionPayParm.msg, "", null);
                return -1;
            }
           
        }

        /// <summary>
        /// Looks up a refund by the original order id in ext1 and the refund number in OrderNo,
        /// both written by Return_Detail.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("service", "unified_query_refund");
            dic.Add("sign_type", "MD5");
            dic.Add("merchant_id", merchant_id);
            dic.Add("leshua_order_id", payparm.ext1);
            dic.Add("merchant_refund_id", payparm.OrderNo);
            dic.Add("nonce_str", Guid.NewGuid().ToString("N"));
            dic.Add("sign", CreateSign(dic));

            string respContent;

            if (!SendDataByPost(Main_url, Json.ToJson(dic), out respContent))
            {
                return 0;
            }

            if (GetXMLNode(respContent, "resp_code") == "0")
            {
                //返回通信结果
                if (GetXMLNode(respContent, "result_code") == "0")
                {

                    string status = GetXMLNode(respContent, "status");
                    if (status == "11")//退款成功
                    {
                        UnionPayParm.msg = "退款成功";
                        UnionPayParm.CardNo = GetXMLNode(respContent, "leshua_refund_id"); //乐刷退款单号     

                        Vallanor.Common.Km_Log.WriteLog("Return_Search 退款成功！", "", null);
                        return 1;
                    }
                    else if (status == "10")
                    {
                        //等待状态需要交易查询
                        return 0;
                    }
                    else
                    {
                        UnionPayParm.msg = "退款失败:状态码" + status + GetXMLNode(respContent, "error_msg");
                        Vallanor.Common.Km_Log.WriteLog("Return_Search 退款失败！" + UnionPayParm.msg, "", null);
                        return -1;
                    }

                }
                else
                {
                    UnionPayParm.msg = "退款失败:" + GetXMLNode(respContent, "error_msg");
                    Vallanor.Common.Km_Log.WriteLog("Return_Search 交易失败！" + UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "交易失败:" + GetXMLNode(respContent, "resp_msg");
                Vallanor.Common.Km_Log.WriteLog("Return_Search 交易失败！" + UnionPayParm.msg, "", null);
                return -1;
            }
        }

        /// 向服务器发送请求. 
        /// 
        /// <returns>返回请求是否正常</returns>
        private bool SendDataByPost(string url, string content,out string Msg)
        {
            Msg = "";

            // Posts with a 20-second timeout; on failure Msg carries the helper's error text,
            // which the callers compare against the timeout message to choose between 0 and -1.
            return CommonHelper.HttpByC("POST", url, "application/json", 20*1000, content, out Msg);

        }

        /**
         * 生成签名字符串方法
         * @param parameter
         * @return
         */
        private object CreateSign(IDictionary parameter)
        {

            StringBuilder builder = new StringBuilder();
            // Keys are sorted with ordinal comparison, so an underscore (0x5F) sorts before
            // lowercase letters and "merchant_id" comes before "merchant_refund_id".
            ArrayList list = new ArrayList(parameter.Keys);
            list.Sort(StringComparer.Ordinal);
            foreach (string key in list)
            {
                // Every value is cast to string, which holds because every caller adds only
                // strings, amounts included.
                string value = (string)parameter[key];
                // Empty or null values are left out of the signed text, e.g. an empty merchant_id
                // would not appear at all.
                if (!string.IsNullOrEmpty(value))
                {
                    builder.Append(key + "=" + value + "&");
                }
            }
            // The key is appended last, giving text such as
            // "amount=1250&auth_code=…&user_name=9001&key=<md5_key>", which is then hashed.
            builder.Append("key=" + md5_key);

            return Md5Helper.GetMD5(builder.ToString(), null);

        }


        /// <summary>
        /// Returns true only when both merchant id and key are non-empty; ls_url, when present,
        /// replaces the default endpoint for this instance.
        /// </summary>
        private bool CheckUserSetting()
        {
            Km_IniFile Km_inicfg = new Km_IniFile(IniFileStr);
            merchant_id = Km_inicfg.ReadString("UNIONPAY", "ls_merchantid", "");
            md5_key = Km_inicfg.ReadString("UNIONPAY", "ls_key", "");
            Main_url = Km_inicfg.ReadString("UNIONPAY", "ls_url", Main_url);

            if (string.IsNullOrEmpty(merchant_id) || string.IsNullOrEmpty(md5_key))
            {
                // After the settings dialog closes it still returns false, so the user has to
                // start the operation again, which the message set by the callers asks for.
                Km_UnionPayMsgInfo fdsss = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr,str_name, str_ini,"",null);
                fdsss.ShowDialog();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps the gateway's pay_way codes to display names for PayMemo; any other value,
        /// including an empty string, gives an empty memo.
        /// </summary>
        private string GetPayMemo(string v)
        {
            string pay_memo = "";
            switch(v)
            {      
                case "WXZF":
                    pay_memo = "微信";
                    break;
                case "ZFBZF":
                    pay_memo = "支付宝";
                    break;
                case "UPSMZF":
                    pay_memo = "银联";
                    break;
                case "DCPAY":
                    pay_memo = "数字货币";
                    break;                
            }
            return pay_memo;
        }

        /// <summary>
        /// Parses the whole reply on each call and reads a direct child of the root element.
        /// </summary>
        private string GetXMLNode(string Content, string Path)
        {
            try
            {
                XmlDocument xmldom = new XmlDocument();
                // A null resolver keeps the parser from loading any external resources that the
                // reply might reference.
                xmldom.XmlResolver = null;
                xmldom.LoadXml(Content);
                // A missing node makes SelectSingleNode return null, and the resulting exception
                // is caught below.
                return xmldom.SelectSingleNode("leshua/" + Path).InnerText;
            }
            catch (Exception e)
            {
                Vallanor.Common.Km_Log.WriteLog("解析节点" + Path + "异常:" + e.Message, "", null);
                // Malformed XML or a missing field both give an empty string, so a comparison such
                // as resp_code == "0" just fails and the caller reports failure.
                return "";
            }

        }

    }
}
