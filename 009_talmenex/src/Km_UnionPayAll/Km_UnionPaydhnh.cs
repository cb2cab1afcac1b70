/*
 * Runs scan-code sale and refund transactions for one payment gateway by posting signed JSON to a
 * URL read from kmjxc.ini. UnionPay_Sale and UnionPay_Return store the caller's parameters in
 * UnionPayParm and hand off to Pay_Main or Return_Main. Pay_Detail, Return_Detail and the two
 * query methods all read that stored object, so an entry method has to run first. Each request
 * adds its fields in a set order, gets a sign from CreateSign, and is posted through ClassDoPost.
 * CreateSign joins the values with GetKeyValue, appends the md5key and hashes the result with MD5.
 * Results come back as 1 for done, 0 for pending with payparm holding the order number to query,
 * and -1 for failure with the reason in UnionPayParm.msg.
 */
using System;
using System.Collections.Generic;
using System.Text;
using talmenex.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPaydhnh : Km_UnionPayClass
    {
        /// <summary>
        /// Kept as a field rather than a local so the catch blocks can name the host in the
        /// connection error message; every request method reads it again from the ini file.
        /// </summary>
        private string postUrl;//请求地址
        /// <summary>
        /// Same path that Ini opens; it is passed to the settings dialog so the dialog works on the
        /// very file that Ini rereads right after the dialog closes.
        /// </summary>
        public string IniFileStr = System.Environment.CurrentDirectory + "\\kmjxc.ini";//配置文件信息
        private Vallanor.Common.Km_IniFile Ini = new Vallanor.Common.Km_IniFile(System.Environment.CurrentDirectory + "\\kmjxc.ini");
        /// <summary>
        /// A display label and the class name joined by '*'.
        /// </summary>
        public static string UnionType = "DHNH:德宏农行扫码支付5" + "*" + "Km_UnionPaydhnh";        
        public Km_UnionPaydhnh()
        {
            // Labels and ini keys pair up by position for the settings dialog, so the third label
            // edits md5key; keep both arrays in the same order.
            this.str_name = new string[] { "请求地址", "商户编号", "约定字符串" };
            this.str_ini = new string[] { "url", "mch_id", "md5key" };
            this.funType = "5";
        }

        public override int UnionPay_Sale(Km_UnionPayParm auo_param)
        {
            this.UnionPayParm = auo_param;
            return this.Pay_Main(auo_param);
        }

        public override int UnionPay_Return(Km_UnionPayParm auo_param)
        {
            this.UnionPayParm = auo_param;
            return this.Return_Main(auo_param);
        }

        // 消费交易
        public override int Pay_Detail(PayParameter payparm)
        {
            // Settings are read on every call, so changes to kmjxc.ini take effect without
            // creating a new instance.
            postUrl = Ini.ReadString("UNIONPAY", "url", "");
            string mch_id = Ini.ReadString("UNIONPAY", "mch_id", "");
            string key = Ini.ReadString("UNIONPAY", "md5key", "");
            // If any of the three values is empty, the settings dialog opens before any request is
            // built.
            if (postUrl == "" || mch_id == "" || key == "")
            {
                Km_UnionPayMsgInfo km_UnionPayMsgInfo = new Km_UnionPayMsgInfo(this.UnionPayParm, this.IniFileStr, this.str_name, this.str_ini, "", null);
                km_UnionPayMsgInfo.ShowDialog();
                // A non-empty ReTurn is treated as the reason to stop and becomes the message; an
                // empty one means go on, so the three values are reread from the file.
                if (km_UnionPayMsgInfo.ReTurn != "")
                {
                    this.UnionPayParm.msg = km_UnionPayMsgInfo.ReTurn;
                    return -1;
                }
                postUrl = Ini.ReadString("UNIONPAY", "url", "");
                mch_id = Ini.ReadString("UNIONPAY", "mch_id", "");
                key = Ini.ReadString("UNIONPAY", "md5key", "");
            }
            // The same number goes into the request and, on the pending and exception paths, into
            // payparm.OrderNo, so a later query looks up exactly this order.
            string PayOrderNo = NewPayOrderNo(0);
            Km_Log.WriteLog("消费 请求地址:" + postUrl, "", null);
            Km_UnionPaywayInfo km_UnionPaywayInfo = new Km_UnionPaywayInfo("W");
            km_UnionPaywayInfo.ShowDialog();
            // The customer's scanned code; a blank value means the dialog was closed without a
            // scan.
            string auth_code = km_UnionPaywayInfo.Returns.Trim();
            if (auth_code == "")
            {
                this.UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }
            // Order of the Add calls matters: GetKeyValue joins the values in insertion order, so
            // moving a field changes the sign.
            JObject reqJson = new JObject();
            reqJson.Add("Func", "ABCPaySwept");
            reqJson.Add("mch_id", mch_id);
            reqJson.Add("device_info", this.UnionPayParm.CashNo);
            reqJson.Add("mch_emp_id", this.UnionPayParm.OperNo);
            reqJson.Add("OrderNo", PayOrderNo);
            // Amount in the smallest unit, e.g. SaleMoney 12.5 becomes "1250".
            reqJson.Add("BillAmt", (this.UnionPayParm.SaleMoney * 100.00000).ToString());
            reqJson.Add("auth_code", auth_code);
            // A 12-digit value running from month down to hundredths of a second, so it changes on
            // each request.
            reqJson.Add("nonce_str", DateTime.Now.ToString("MMddHHmmssff"));

            string sign = CreateSign(reqJson, key);
            Km_Log.WriteLog("消费 得到签名数据:" + sign, "", null);
            // Added only after CreateSign, so the sign is not part of its own input.
            reqJson.Add("sign", sign);
            Km_Log.WriteLog("消费 传入参数:" + Json.ToJson(reqJson), "", null);
            try
            {
                string getvalue = this.ClassDoPost(postUrl, Json.ToJson(reqJson), "application/json", "application/json", 20);
                Km_Log.WriteLog("消费 传出参数:" + getvalue, "", null);
                // A reply that is not JSON or lacks Code or Msg throws here and lands in the
                // catch, where it is handled as an unknown outcome rather than a plain failure.
                JObject resJson = JsonConvert.DeserializeObject<JObject>(getvalue);
                string Resp = resJson["Code"].ToString();
                string Msg = resJson["Msg"].ToString();
                if (Resp == null)
                {
                    Resp = "";
                }
                // On "00" the sale is done and CardNo gets the locally generated order number; the
                // gateway's trade_no is only logged.
                if (Resp == "00")//支付成功
                {
                    string transactionId = resJson["trade_no"].ToString();
                    this.UnionPayParm.msg = "消费成功";
                    Km_Log.WriteLog("消费成功！第三方商户订单号:" + transactionId, "", null);
                    this.UnionPayParm.CardNo = PayOrderNo;
                    return 1;
                }
                else if (Resp == "01" || Resp == "02")//支付中或交易状态未知
                {
                    // Codes "01" and "02" return 0 with payparm filled so Pay_Search can query
                    // this order by OrderNo.
                    payparm.PayType = NumPayType.Pay;
                    payparm.OrderNo = PayOrderNo;
                    return 0;
                }
                else //支付失败
                {
                    this.UnionPayParm.msg = "消费失败 银行返回码:" + Resp + " 返回信息:" + Msg;
                    Km_Log.WriteLog("UnionPay_sale 消费失败！" + this.UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                string stringValue = "消费 返回数据异常:" + ex.Message.ToString()+";走人工确认";
                Km_Log.WriteLog(stringValue, "", null);
                // The text is matched in both Chinese and English because .NET localizes exception
                // messages; this send failure ends with -1 at once instead of taking the
                // manual-confirmation path.
                if (stringValue.Contains("基础连接已经关闭: 发送时发生错误") ||
                    stringValue.Contains("The underlying connection was closed: An unexpected error occurred on a send"))
                {
                    this.UnionPayParm.msg = "【" + Km_UnionCommon.km_payfun.PayStrParm.GmcTypeName + "】交易请求的域名[" + postUrl + "]连接异常!";
                    return -1;
                }
                // Any other exception leaves the outcome unknown, so payparm is filled and
                // CheckOrderOverTime receives the order number along with a message that quotes it
                // for manual confirmation.
                payparm.PayType = NumPayType.Pay;
                payparm.OrderNo = PayOrderNo;
                string strMsg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + PayOrderNo;
                return CheckOrderOverTime(payparm.OrderNo, payparm, strMsg);
            }
        }

        // 退款交易
        public override int Return_Detail(PayParameter payparm)
        {
            postUrl = Ini.ReadString("UNIONPAY", "url", "");
            string mch_id = Ini.ReadString("UNIONPAY", "mch_id", "");
            string key = Ini.ReadString("UNIONPAY", "md5key", "");
            if (postUrl == "" || mch_id == "" || key == "")
            {
                Km_UnionPayMsgInfo km_UnionPayMsgInfo = new Km_UnionPayMsgInfo(this.UnionPayParm, this.IniFileStr, this.str_name, this.str_ini, "", null);
                km_UnionPayMsgInfo.ShowDialog();
                if (km_UnionPayMsgInfo.ReTurn != "")
                {
                    this.UnionPayParm.msg = km_UnionPayMsgInfo.ReTurn;
                    return -1;
                }
                postUrl = Ini.ReadString("UNIONPAY", "url", "");
                mch_id = Ini.ReadString("UNIONPAY", "mch_id", "");
                key = Ini.ReadString("UNIONPAY", "md5key", "");
            }
            string PayOrderNo = NewPayOrderNo(0);
            Km_Log.WriteLog("退款 请求地址:" + postUrl, "", null);
            // Here the scanned or typed value is the original sale's order number; it is sent as
            // OrderNo, while the newly generated PayOrderNo becomes RefundNo.
            Km_UnionPaywayInfo km_UnionPaywayInfo = new Km_UnionPaywayInfo("W1");
            km_UnionPaywayInfo.ShowDialog();
            string auth_code = km_UnionPaywayInfo.Returns.Trim();
            if (auth_code == "")
            {
                this.UnionPayParm.msg = "取消扫码退款操作！";
                return -1;
            }
            JObject reqJson = new JObject();
            reqJson.Add("Func", "Refund");
            reqJson.Add("mch_id", mch_id);
            reqJson.Add("device_info", this.UnionPayParm.CashNo);
            reqJson.Add("RefundNo", PayOrderNo);
            reqJson.Add("OrderNo", auth_code);
            reqJson.Add("Refund_fee", (this.UnionPayParm.SaleMoney * 100.00000).ToString());
            reqJson.Add("nonce_str", DateTime.Now.ToString("MMddHHmmssff"));

            string sign = CreateSign(reqJson, key);
            Km_Log.WriteLog("退款 得到签名数据:" + sign, "", null);
            reqJson.Add("sign", sign);
            Km_Log.WriteLog("退款 传入参数:" + Json.ToJson(reqJson), "", null);
            try
            {
                string getvalue = this.ClassDoPost(postUrl, Json.ToJson(reqJson), "application/json", "application/json", 20);
                Km_Log.WriteLog("退款 传出参数:" + getvalue, "", null);
                JObject resJson = JsonConvert.DeserializeObject<JObject>(getvalue);
                string Resp = resJson["Code"].ToString();
                string Msg = resJson["Msg"].ToString();
                if (Resp == null)
                {
                    Resp = "";
                }
                // Even an accepted refund returns 0 rather than 1, so the refund counts as done
                // only after Return_Search confirms it by RefundNo.
                if (Resp == "00")
                {
                    payparm.PayType = NumPayType.Return;
                    payparm.OrderNo = PayOrderNo;
                    return 0;
                }
                else
                {
                    this.UnionPayParm.msg = "退款失败 银行返回码:" + Resp + " 返回信息:" + Msg;
                    Km_Log.WriteLog("退款失败！" + this.UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                string stringValue = "退款 返回数据异常:" + ex.Message.ToString() + ";走人工确认";
                Km_Log.WriteLog(stringValue, "", null);
                if (stringValue.Contains("基础连接已经关闭: 发送时发生错误") ||
                    stringValue.Contains("The underlying connection was closed: An unexpected error occurred on a send"))
                {
                    this.UnionPayParm.msg = "【" + Km_UnionCommon.km_payfun.PayStrParm.GmcTypeName + "】交易请求的域名[" + postUrl + "]连接异常!";
                    return -1;
                }
                payparm.PayType = NumPayType.Return;
                payparm.OrderNo = PayOrderNo;
                string strMsg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + PayOrderNo;
                return CheckOrderOverTime(payparm.OrderNo, payparm, strMsg);
            }
        }

        // 消费交易查询
        public override int Pay_Search(PayParameter payparm)
        {
            // Unlike the transaction methods, queries neither check for empty settings nor open
            // the dialog; the values go into the request as read.
            postUrl = Ini.ReadString("UNIONPAY", "url", "");
            string mch_id = Ini.ReadString("UNIONPAY", "mch_id", "");
            string key = Ini.ReadString("UNIONPAY", "md5key", "");
            // TryCount is put into every log line and message so successive query attempts can be
            // told apart.
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "查询 请求地址:" + postUrl, "", null);
            JObject reqJson = new JObject();
            reqJson.Add("Func", "GetStatus");
            reqJson.Add("mch_id", mch_id);
            reqJson.Add("device_info", this.UnionPayParm.CashNo);
            reqJson.Add("OrderNo", payparm.OrderNo);
            reqJson.Add("nonce_str", DateTime.Now.ToString("MMddHHmmssff"));

            string sign = CreateSign(reqJson, key);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "查询 得到签名数据:" + sign, "", null);
            reqJson.Add("sign", sign);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "查询 传入参数:" + Json.ToJson(reqJson), "", null);
            try
            {
                string getvalue = this.ClassDoPost(postUrl, Json.ToJson(reqJson), "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "查询 传出参数:" + getvalue, "", null);
                JObject resJson = JsonConvert.DeserializeObject<JObject>(getvalue);
                string Resp = resJson["Code"].ToString();
                string Msg = resJson["Msg"].ToString();
                if (Resp == null)
                {
                    Resp = "";
                }
                if (Resp == "00")//支付成功
                {
                    string transactionId = resJson["trade_no"].ToString();
                    this.UnionPayParm.msg = "消费成功";
                    Km_Log.WriteLog("消费成功！第三方商户订单号:" + transactionId , "", null);
                    // On a successful query CardNo receives the gateway's trade_no.
                    this.UnionPayParm.CardNo = transactionId;
                    return 1;
                }
                else if (Resp == "01" || Resp == "02")//支付中或交易状态未知
                {
                    // OrderNo is left unchanged so the next attempt queries the same order.
                    payparm.PayType = NumPayType.Pay;
                    return 0;
                }
                else //支付失败
                {
                    this.UnionPayParm.msg = "第"+payparm.TryCount.ToString()+"查询失败 银行返回码:" + Resp + " 返回信息:" + Msg;
                    Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "查询失败！" + this.UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                payparm.PayType = NumPayType.Pay;
                string strMsg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message;
                return CheckOrderOverTime(payparm.OrderNo, payparm, strMsg);
            }
        }


        // 退款交易查询
        public override int Return_Search(PayParameter payparm)
        {
            postUrl = Ini.ReadString("UNIONPAY", "url", "");
            string mch_id = Ini.ReadString("UNIONPAY", "mch_id", "");
            string key = Ini.ReadString("UNIONPAY", "md5key", "");
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "退款查询 请求地址:" + postUrl, "", null);
            JObject reqJson = new JObject();
            reqJson.Add("Func", "RefundQuery");
            reqJson.Add("mch_id", mch_id);
            reqJson.Add("device_info", this.UnionPayParm.CashNo);
            // payparm.OrderNo here holds the refund number that Return_Detail generated, not the
            // original sale's number.
            reqJson.Add("RefundNo", payparm.OrderNo);
            reqJson.Add("nonce_str", DateTime.Now.ToString("MMddHHmmssff"));

            string sign = CreateSign(reqJson, key);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "退款查询 得到签名数据:" + sign, "", null);
            reqJson.Add("sign", sign);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "退款查询 传入参数:" + Json.ToJson(reqJson), "", null);
            try
            {
                string getvalue = this.ClassDoPost(postUrl, Json.ToJson(reqJson), "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "退款查询 传出参数:" + getvalue, "", null);
                JObject resJson = JsonConvert.DeserializeObject<JObject>(getvalue);
                string Resp = resJson["Code"].ToString();
                string Msg = resJson["Msg"].ToString();
                if (Resp == null)
                {
                    Resp = "";
                }
                if (Resp == "00")
                {
                    this.UnionPayParm.msg = "退款成功";
                    Km_Log.WriteLog("退款成功！", "", null);
                    return 1;
                }
                else if (Resp == "01")
                {
                    payparm.PayType = NumPayType.Return;
                    return 0;
                } 
                else
                {
                    this.UnionPayParm.msg = "第"+payparm.TryCount.ToString()+"退款查询失败 银行返回码:" + Resp + " 返回信息:" + Msg;
                    Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "退款查询失败！" + this.UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("第"+payparm.TryCount.ToString()+"退款查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                payparm.PayType = NumPayType.Return;
                string strMsg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message;
                return CheckOrderOverTime(payparm.OrderNo, payparm, strMsg);
            }
        }

        // 签名
        public string CreateSign(JObject strsign, string md5key)
        {
            // Built outside the try, so an exception from GetKeyValue is not caught here.
            string strValue = GetKeyValue(strsign);
            try
            {
                // The key goes at the end, e.g. values "A" and "B" with key "K" give the input
                // "ABK", and the hex digest is lowered.
                string strkey = strValue + md5key;
                Km_Log.WriteLog("签名前字符串：" + strValue, "", null); 

                return MD5Util.GetMD5(strkey,"utf-8").ToLower();
            }
            catch (Exception ex)
            {
                string strShowError = "签名数据异常:" + ex.Message.ToString();
                Km_Log.WriteLog(strShowError, "", null);
                this.UnionPayParm.msg = "提示:" + strShowError;
				// On error the method returns an empty string, and the caller still adds it as the
				// sign and posts the request.
				return "";
			}
		}

        // 将数据拼接
        public string GetKeyValue(JObject res)
        {
            StringBuilder stringBuilder = new StringBuilder();
            // Only the values are appended, with no keys and no separators, in the JObject's
            // insertion order; a string token yields its raw text.
            foreach (KeyValuePair<string, JToken> keyValuePair in res)
            {
                string keyvalue = keyValuePair.Value.ToString();//value
                stringBuilder.Append(keyvalue);
            }
            return stringBuilder.ToString();
        }
    }

}
