/*
 * Connects the checkout to a second scan-code payment service that takes one JSON envelope per
 * call, with the operation named by method: trade.pay, trade.query or trade.refund. CheckSetting
 * loads the four bz_ settings into fields. SendRequest and CreateSign then use those fields to
 * wrap the business data, sign the envelope with RSA2 and post it to the configured address. Each
 * reply is parsed twice, first for the outer code and then for the data text, and maps to 1 for
 * success, 0 for still waiting and -1 for failure. Pay_Search depends on fields loaded by an
 * earlier Pay_Detail on the same instance and on the order number it stored in payparm.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Windows.Forms;
using Vallanor.Common;
using talmenex.Km_UnionPayAll;
using talmenex.Helper;
using Newtonsoft.Json.Linq;

namespace talmenex.ElmeNo
{
    /// <summary>
    /// 百佳智慧收单
    /// </summary>
    public class Km_UnionPaybz : Km_UnionPayClass
    {
        public static string UnionType = "BZ:百佳智慧支付接口5*Km_UnionPaybz";

        /// <summary>
        /// CheckSetting and the settings dialog both use this path, so values entered in the dialog
        /// are read on the next call.
        /// </summary>
        private string IniFileStr = Application.StartupPath + "\\cydaren.ini";

        /// <summary>
        /// These four stay empty until CheckSetting runs; SendRequest and CreateSign read them
        /// without loading them, so a request built before any CheckSetting call sends empty
        /// values.
        /// </summary>
        private string url_pay = "";//接口地址
        private string mch_id = "";//商户号
        private string pay_key = "";//支付密钥
        private string rsa_key = "";//RSA私钥

        public Km_UnionPaybz()
        {
            str_name = new string[4] { "接口地址", "商户号", "支付号", "商户密钥" };
            str_ini = new string[4] { "bz_url", "bz_mchid", "bz_paykey", "bz_key" };
            // A third index-aligned array: entry i is the hint shown for key i of str_ini, passed
            // to the dialog along with the labels.
            str_Desc = new string[4] { "请填写支付方接口地址，如:http://api-pay2.zcoresoft.com/pay/api/trade", "请填写银联支付方商户号(mch_id)", "请填写银联支付方支付号(pay_key)", "请填写支付方商户密钥" };
        }

        /// <summary>
        /// Reloads the settings from the file on every call. If any of the four is empty it opens
        /// the dialog and returns false whatever was entered, so the current operation stops and
        /// the next attempt reads the saved values.
        /// </summary>
        private bool CheckSetting()
        {
            Km_IniFile Ini = new Km_IniFile(IniFileStr);
            url_pay = Ini.ReadString("UNIONPAY", "bz_url", "");
            mch_id = Ini.ReadString("UNIONPAY", "bz_mchid", "");
            pay_key = Ini.ReadString("UNIONPAY", "bz_paykey", "");
            rsa_key = Ini.ReadString("UNIONPAY", "bz_key", "");

            if (string.IsNullOrEmpty(url_pay) || string.IsNullOrEmpty(mch_id) || string.IsNullOrEmpty(pay_key) || string.IsNullOrEmpty(rsa_key))
            {
                Km_UnionPayMsgInfo msgInfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                msgInfo.ShowDialog();
                return false;
            }
            return true;
        }

        public override int Pay_Detail(PayParameter payparm)
        {
            if (!CheckSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后再试！";
                return -1;
            }
            Km_UnionPaywayInfo frm = new Km_UnionPaywayInfo("N");
            frm.ShowDialog();
            // Trimmed, so a result of only spaces counts as cancellation.
            string paycode = frm.Returns.Trim();
            if (paycode == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }

            string orderId = NewPayOrderNo(0);
            #region 发送位置
            Dictionary<string, string> dic_data = new Dictionary<string, string>();
            dic_data.Add("auth_code", paycode);
            dic_data.Add("create_time", DateTime.Now.ToString("yyyyMMddHHmmss"));//下单时间
            dic_data.Add("pay_way", "AUTO");//支付方式AUTO 根据消费者提供的付款码（条码）自动判断支付渠道
            // The amount is sent as text with two decimals, e.g. 12.5 becomes "12.50", and is not
            // scaled by 100.
            dic_data.Add("order_amount", UnionPayParm.SaleMoney.ToString("0.00"));//订单金额
            dic_data.Add("mch_order_no", orderId);//★无特殊设定商户平台系统自动推送订单号
            dic_data.Add("body", orderId);//订单摘要

            // The order number goes into payparm before sending, so a timeout that returns 0 still
            // leaves Pay_Search a number to query.
            payparm.OrderNo = orderId;
            payparm.PayType = NumPayType.Pay;

            string result = "";
            if (SendRequest(dic_data, "trade.pay", out result) == false)
            {
                // Only this exact timeout text is treated as pending; any other send failure ends
                // the payment with the text as the message.
                if (result == "请求超时")
                {
                    //重新调用 订单 直到不是 PAYING 返回
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = result;
                }
                return -1;
            }
            JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(result);
            // code, data, order_status and msg are read without null checks and there is no
            // try/catch here, so a reply lacking one of them throws to the caller. sub_code and
            // sub_msg use ?., and a missing sub_code falls into the failure branch.
            if (jo["code"].ToString() == "0")
            {
                // data carries the business result as JSON text, so it is parsed a second time;
                // ToString also yields JSON text if data is an object.
                jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(jo["data"].ToString());
                if (jo["sub_code"]?.ToString() == "SUCCESS")
                {
                    if (jo["order_status"].ToString() == "SUCCESS")
                    {
                        UnionPayParm.CardNo = jo["mch_order_no"].ToString();
                        UnionPayParm.PayMemo = GetPayMemo(jo["pay_way"].ToString());
                        UnionPayParm.msg = "支付成功！";
                        Km_Log.WriteLog(UnionPayParm.msg, "", null);
                        return 1;
                    }
                    else if (jo["order_status"].ToString() == "WAIT")//待支付时也正常返回0, 所以需要重新调用 订单 直到不是 PAYING 返回
                    {
                        // WAIT returns 0, so the caller keeps querying through Pay_Search.
                        return 0;
                    }
                    else
                    {
                        UnionPayParm.msg = "支付失败：" + jo["order_status"].ToString();
                        Km_Log.WriteLog(UnionPayParm.msg, "", null);
                        return -1;
                    }
                }
                else
                {
                    UnionPayParm.msg = "支付失败：" + jo["sub_msg"]?.ToString();
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "支付失败！" + jo["msg"].ToString();
                Km_Log.WriteLog(UnionPayParm.msg, "", null);
                return -1;
            }
            #endregion


        }
        /// <summary>
        /// Queries by the OrderNo stored by Pay_Detail. Any send failure, not only a timeout,
        /// returns 0 so polling continues, and reply handling matches Pay_Detail.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            #region 发送位置
            Dictionary<string, string> dic_data = new Dictionary<string, string>();
            dic_data.Add("mch_order_no", payparm.OrderNo);
            string result = "";
            if (SendRequest(dic_data, "trade.query", out result) == false)
            {
                return 0;
            }
            JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(result);
            if (jo["code"].ToString() == "0")
            {
                jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(jo["data"].ToString());
                if (jo["sub_code"]?.ToString() == "SUCCESS")
                {
                    if (jo["order_status"].ToString() == "SUCCESS")
                    {
                        UnionPayParm.CardNo = jo["mch_order_no"].ToString();
                        UnionPayParm.PayMemo = GetPayMemo(jo["pay_way"].ToString());
                        UnionPayParm.msg = "支付成功！";
                        Km_Log.WriteLog(UnionPayParm.msg);
                        return 1;
                    }
                    else if (jo["order_status"].ToString() == "WAIT")//待支付时也正常返回0, 所以需要重新调用 订单 直到不是 PAYING 返回
                    {
                        return 0;
                    }
                    else
                    {
                        UnionPayParm.msg = "支付失败：" + jo["order_status"].ToString();
                        Km_Log.WriteLog(UnionPayParm.msg);
                        return -1;
                    }
                }
                else
                {
                    UnionPayParm.msg = "支付失败：" + jo["sub_msg"]?.ToString();
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "支付失败！" + jo["msg"].ToString();
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
            #endregion
        }
        public override int Return_Detail(PayParameter payparm)
        {
            if (!CheckSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后再试！";
                return -1;
            }
            Km_UnionPaywayInfo frm = new Km_UnionPaywayInfo("N");
            frm.ShowDialog();
            string mch_refund_order_no = frm.Returns.Trim();//获取的消费订单号
            if (mch_refund_order_no == "")
            {
                UnionPayParm.msg = "取消退货操作！";
                return -1;
            }

            // A new order number identifies the refund itself in mch_order_no, while the original
            // payment goes in mch_refund_order_no.
            string orderId = NewPayOrderNo(0);
            #region 发送位置
            Dictionary<string, string> dic_data = new Dictionary<string, string>();
            dic_data.Add("mch_order_no", orderId);//★退款订单
            dic_data.Add("mch_refund_order_no", mch_refund_order_no);//★要退款的消费订单订单号
            dic_data.Add("refund_amount", UnionPayParm.SaleMoney.ToString("0.00"));//★退款金额:单位：元

            string result = "";
            // A refund has no pending state: any send failure, timeout included, returns -1, and
            // payparm is left unchanged.
            if (SendRequest(dic_data, "trade.refund", out result) == false)
            {
                UnionPayParm.msg = "退款请求异常：" + result;
                Km_Log.WriteLog(UnionPayParm.msg, "", null);
                return -1;
            }
            JObject jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(result);
            if (jo["code"].ToString() == "0")
            {
                jo = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(jo["data"].ToString());
                if (jo["sub_code"]?.ToString() == "SUCCESS")
                {
                    // CardNo takes the mch_order_no echoed in the reply.
                    UnionPayParm.CardNo = jo["mch_order_no"].ToString();
                    UnionPayParm.msg = "退款成功！";
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return 1;
                }
                else
                {
                    UnionPayParm.msg = "退款失败：" + jo["sub_msg"]?.ToString();
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "退款失败！" + jo["msg"].ToString();
                Km_Log.WriteLog(UnionPayParm.msg, "", null);
                return -1;
            }
            #endregion


        }
        /// <summary>
        /// 获取支付方式
        /// </summary>
        private string GetPayMemo(string v)
        {
            // Unknown or empty codes give an empty string.
            string returnStr = "";
            switch (v)
            {
                case "WECHAT": returnStr = "微信"; break;
                case "ALIPAY": returnStr = "支付宝"; break;
                case "UNIONPAY": returnStr = "银联"; break;
                default: break;
            }

            return returnStr;
        }
        /// <summary>
        /// 发送请求
        /// </summary>
        private bool SendRequest(Dictionary<string, string> dic, string tradetype, out string result)
        {
            // The business fields are serialised into one JSON string under data, so the signature
            // covers them as a single value.
            Dictionary<string, object> hash_dic = new Dictionary<string, object>();

            #region 内容初始化
            hash_dic.Add("pay_key", pay_key);
            hash_dic.Add("method", tradetype);
            hash_dic.Add("sign_type", "RSA2");
            hash_dic.Add("data", Json.ToJson(dic));
            // CreateSign runs before Add, so sign is not yet a key and is left out of its own
            // signing string.
            hash_dic.Add("sign", CreateSign(hash_dic));
            #endregion

            // 20000 is passed as the timeout. The return value is the transport's success flag,
            // and result holds either the reply body or the failure text that Pay_Detail compares
            // and shows.
            return CommonHelper.HttpByC("POST", url_pay, "application/json", 20000, Json.ToJson(hash_dic), out result);
        }

        /// <summary>
        /// 创建RSA签名
        /// </summary>
        private object CreateSign(IDictionary parameter)
        {
            StringBuilder sb = new StringBuilder();
            ArrayList akeys = new ArrayList(parameter.Keys);
            // An ordinal sort gives the key order data, method, pay_key, sign_type, producing
            // data=...&method=trade.pay&pay_key=...&sign_type=RSA2.
            akeys.Sort(StringComparer.Ordinal);
            foreach (string k in akeys)
            {
                string v = "";
                // The cast requires every value to be a string or null; empty values are left out
                // of the signing string.
                v = (string)parameter[k];
                if (!string.IsNullOrEmpty(v))
                {
                    sb.Append(k + "=" + v + "&");
                }
            }
            // Removes the trailing separator; if every value were empty the string would be empty.
            string stringSignTemp = sb.ToString().TrimEnd('&');
            Km_Log.WriteLog("签名原文:" + stringSignTemp);

            // rsa_key is passed as the key to RSAHelperB.CreateSignRSA2, and its result becomes
            // the sign value.
            return RSAHelperB.CreateSignRSA2(rsa_key, stringSignTemp);
        }
    }
}
