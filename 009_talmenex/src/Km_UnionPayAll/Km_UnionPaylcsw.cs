/*
 * Runs barcode payments, status queries and refunds against an HTTP payment service by posting
 * signed JSON. Pay_Detail and Return_Detail first call CheckUserSetting, which reloads the
 * merchant number, terminal id, terminal IP, MD5 key and base URL from an ini file into instance
 * fields. They then read a scanned code from a dialog, build a request map, sign it with CreatSign
 * and post it. They store their trace number and request time on the PayParameter, and Pay_Search
 * sends these back to look up that transaction. Pay_Search does not reload settings, so it uses
 * whatever the fields held from the last settings check on this instance. Results are 1 for
 * success, 0 for an unknown outcome and -1 for failure, with text in UnionPayParm.msg.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using talmenex.Helper;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// 利楚支付实现类
    /// </summary>
    public class Km_UnionPaylcsw : Km_UnionPayClass
    {
        public static string UnionType = "LCSW:利楚商服支付接口5*Km_UnionPaylcsw";

        /// <summary>
        /// Default endpoint; CheckUserSetting replaces it with the optional LCSW_url ini value and
        /// falls back to the current value when that key is absent.
        /// </summary>
        private string url_base = "https://pay.lcsw.cn/lcsw";  //生产环境

        /// <summary>
        /// The settings file sits beside the executable; CheckUserSetting and the settings dialog
        /// both receive this path.
        /// </summary>
        private string IniFileStr = System.Windows.Forms.Application.StartupPath + "\\kmjxc.ini";

        /// <summary>
        /// These four fields stay empty until CheckUserSetting fills them, and each request copies
        /// them into its message.
        /// </summary>
        private string merchant_no = "";
        private string terminal_id = "";
        private string terminal_ip = "";
        private string md5_key = "";

        /// <summary>
        /// 构造函数
        /// </summary>
        public Km_UnionPaylcsw()
        {
            // The three arrays are index-aligned (label, ini key, help text) and are passed
            // together to the settings dialog; LCSW_url is not among them.
            str_name = new string[] { "商户号", "终端号", "公网IP", "秘钥" };
            str_ini = new string[] { "LCSW_merchantno", "LCSW_terminalid", "LCSW_terminalip", "LCSW_Key" };
            str_Desc = new string[] {
                "请填写银联方提供的商户号，如000000000000000",
                "请填写银联方提供的终端号，如00000000",
                "请填写本机公网IP，如203.0.113.10",
                "请填写银联方提供的MD5秘钥，如YOUR_MD5_KEY" };
            funType = "5";
        }

        #region 消费接口
        /// <summary>
        /// 消费接口
        /// </summary> 
        public override int Pay_Detail(PayParameter payparm)
        {
            // 参数检查
            if (!CheckUserSetting())
            {
                // CheckUserSetting has already shown the settings dialog before returning false,
                // so only the message is set here.
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }

            // 扫码获取  
            Km_UnionPaywayInfo payWayInfo = new Km_UnionPaywayInfo("N");
            payWayInfo.ShowDialog();
            // An empty value after trimming is treated as the cashier cancelling the scan.
            string authCode = payWayInfo.Returns.Trim();
            if (authCode == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }

            // The loading indicator is closed on both outcomes of the HTTP call below.
            Km_PayLoading.StartLoadingExt("正在进行银联支付.....");

            // 单号
            string billno = NewPayOrderNo(0);
            // 交易时间YYYYMMDDhhmmss
            string trade_time = System.DateTime.Now.ToString("yyyyMMddHHmmss");

            // 消费请求商户报文
            Dictionary<string, string> jsonMap = new Dictionary<string, string>();
            // service_id selects the operation: 010 here for payment, 020 in Pay_Search for a
            // query, and 030 in Return_Detail for a refund.
            jsonMap.Add("pay_ver", "201");
            jsonMap.Add("pay_type", "000");
            jsonMap.Add("service_id", "010");
            jsonMap.Add("merchant_no", merchant_no);
            jsonMap.Add("terminal_id", terminal_id);
            jsonMap.Add("terminal_ip", terminal_ip);
            jsonMap.Add("terminal_trace", billno);
            jsonMap.Add("terminal_time", trade_time);
            jsonMap.Add("auth_no", authCode);
            // The amount is sent in cents, so a SaleMoney of 12.34 becomes "1234".
            jsonMap.Add("total_fee", Convert.ToInt32(UnionPayParm.SaleMoney * 100).ToString());
            jsonMap.Add("order_body", "单号" + billno);

            // The signature is computed before key_sign is added, so key_sign itself is not part
            // of the signed string.
            string key_sign = CreatSign(jsonMap);
            jsonMap.Add("key_sign", key_sign);  // 签名

            // The trace number and time are kept on payparm so that Pay_Search can send them as
            // pay_trace and pay_time.
            payparm.OrderNo = billno;
            payparm.ext1 = trade_time;
            payparm.PayType = NumPayType.Pay;

            string url = url_base + "/pay/open/barcodepay";
            string response;
            // The request times out after 20000 milliseconds.
            if (!CommonHelper.HttpByC("POST", url, "application/json", 20000, Json.ToJson(jsonMap), out response))
            {
                Km_PayLoading.EndLoading();
                // A timeout leaves the payment state unknown, so 0 is returned and the outcome is
                // left to a later query.
                if (response.Contains("PC_ERR_TIMEOUT"))      //返回超时
                {
                    return 0;
                }
                UnionPayParm.msg = "支付请求异常:" + response;
                return -1;
            }

            Km_PayLoading.EndLoading();

            JObject o = JsonConvert.DeserializeObject<JObject>(response);
            // return_code reports whether the request was handled, and result_code then gives the
            // payment outcome.
            if (o["return_code"].ToString() == "01")        // 返回数值
            {
                if (o["result_code"].ToString() == "01")     //支付状态
                {
                    UnionPayParm.msg = "交易成功";
                    UnionPayParm.CardNo = o["out_trade_no"].ToString();
                    // The service's payment channel code becomes a readable channel name; unmapped
                    // codes give an empty memo.
                    UnionPayParm.PayMemo = GetPayMemo(o["pay_type"].ToString());
                    Km_Log.WriteLog("Pay_Detail 交易成功！", "");
                    return 1;
                }
                else if (o["result_code"].ToString() == "03")
                {
                    // Result code 03 means the payment is still undetermined, so 0 asks the caller
                    // to check again.
                    return 0;            //支付未知以无卡主扫接口返回为准
                }
                else     //支付失败
                {
                    UnionPayParm.msg = string.Format("消费失败 返回值:{0} {1}", o["result_code"].ToString(), o["return_msg"].ToString());
                    Km_Log.WriteLog(UnionPayParm.msg, "");
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = string.Format("消费失败 返回值:{0}描述:{1}", o["return_code"].ToString(), o["return_msg"].ToString());
                Km_Log.WriteLog(UnionPayParm.msg, "");
                return -1;
            }
        }

        #endregion

        #region 查询接口
        /// <summary>
        /// 查询接口
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            // 单号
            string billno = NewPayOrderNo(0);
            // 交易时间YYYYMMDDhhmmss
            string trade_time = System.DateTime.Now.ToString("yyyyMMddHHmmss");

            // 查询请求商户报文
            Dictionary<string, string> jsonMap = new Dictionary<string, string>();
            // The query gets its own new trace number and time, while the original payment is
            // identified by pay_trace and pay_time.
            jsonMap.Add("pay_ver", "201");
            jsonMap.Add("pay_type", "000");
            jsonMap.Add("service_id", "020");
            jsonMap.Add("merchant_no", merchant_no);
            jsonMap.Add("terminal_id", terminal_id);
            jsonMap.Add("terminal_trace", billno);
            jsonMap.Add("terminal_time", trade_time);
            jsonMap.Add("pay_trace", payparm.OrderNo);
            jsonMap.Add("pay_time", payparm.ext1);
            string key_sign = CreatSign(jsonMap);
            jsonMap.Add("key_sign", key_sign);  // 签名

            string url = url_base + "/pay/open/query";
            string response;
            // Any failed post returns 0, so a network error is reported as unknown rather than
            // failed.
            if (!CommonHelper.HttpByC("POST", url, "application/json", 20000, Json.ToJson(jsonMap), out response))
            {
                return 0;
            }

            JObject o = JsonConvert.DeserializeObject<JObject>(response);
            if (o["return_code"].ToString() == "01")
            {
                if (o["result_code"].ToString() == "01")
                {
                    // trade_state is read with a null check. When result_code is 01 but
                    // trade_state is missing or not SUCCESS, control reaches the 03 test, fails
                    // it, and returns -1 with the result_code message.
                    if (o["trade_state"]?.ToString() == "SUCCESS")
                    {
                        UnionPayParm.msg = "交易成功";
                        UnionPayParm.CardNo = o["out_trade_no"].ToString();
                        UnionPayParm.PayMemo = GetPayMemo(o["pay_type"].ToString());
                        Km_Log.WriteLog("Pay_Search 交易成功！", "");
                        return 1;
                    }
                }
                if (o["result_code"].ToString() == "03")
                {
                    return 0;            //支付未知以无卡主扫接口返回为准
                }
                else
                {
                    UnionPayParm.msg = string.Format("消费失败 返回值:{0} {1}", o["result_code"].ToString(), o["return_msg"].ToString());
                    Km_Log.WriteLog(UnionPayParm.msg, "");
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = string.Format("消费失败 返回值:{0}描述:{1}", o["return_code"].ToString(), o["return_msg"].ToString());
                Km_Log.WriteLog(UnionPayParm.msg, "");
                return -1;
            }
        }
        #endregion

        #region 退款接口
        /// <summary>
        /// 退款接口
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            // 参数检查
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }

            // 扫码获取  
            Km_UnionPaywayInfo returnPayWayInfo = new Km_UnionPaywayInfo("N");
            returnPayWayInfo.ShowDialog();
            string authCode = returnPayWayInfo.Returns.Trim();
            if (authCode == "")
            {
                UnionPayParm.msg = "取消退货操作！";
                return -1;
            }

            Km_PayLoading.StartLoadingExt("正在进行银联退款.....");

            // 单号
            string billno = NewPayOrderNo(0);
            // 交易时间YYYYMMDDhhmmss
            string trade_time = System.DateTime.Now.ToString("yyyyMMddHHmmss");

            // 退款请求商户报文
            Dictionary<string, string> jsonMap = new Dictionary<string, string>();
            jsonMap.Add("pay_ver", "201");
            jsonMap.Add("pay_type", "000");
            jsonMap.Add("service_id", "030");
            jsonMap.Add("merchant_no", merchant_no);
            jsonMap.Add("terminal_id", terminal_id);
            jsonMap.Add("terminal_trace", billno);
            jsonMap.Add("terminal_time", trade_time);
            // The scanned value is sent as the platform order number of the original payment, the
            // kind of value Pay_Detail stores in CardNo.
            jsonMap.Add("out_trade_no", authCode);
            // The refund amount uses the same cent conversion, so 5.00 becomes "500".
            jsonMap.Add("refund_fee", Convert.ToInt32(UnionPayParm.SaleMoney*100).ToString());

            string key_sign = CreatSign(jsonMap);
            jsonMap.Add("key_sign", key_sign);  // 签名

            payparm.OrderNo = billno;
            payparm.ext1 = trade_time;
            payparm.PayType = NumPayType.Return;

            string url = url_base + "/pay/open/refund";
            string response;
            if (!CommonHelper.HttpByC("POST", url, "application/json", 20000, Json.ToJson(jsonMap), out response))
            {
                Km_PayLoading.EndLoading();
                if (response.Contains("PC_ERR_TIMEOUT"))      //返回超时
                {
                    // For a refund timeout, the new trace number is checked through
                    // CheckOrderOverTime, and its result becomes this method's result.
                    return CheckOrderOverTime(payparm.OrderNo, payparm, "交易结果查询异常，请人工确认交易结果！");
                }
                UnionPayParm.msg = "退款请求异常:" + response;
                return -1;
            }

            Km_PayLoading.EndLoading();

            JObject o = JsonConvert.DeserializeObject<JObject>(response);
            if (o["return_code"].ToString() == "01")        // 返回数值
            {
                // Unlike payment, no 03 branch exists here, so any result_code other than 01
                // counts as a failed refund.
                if (o["result_code"].ToString() == "01")     //支付状态
                {
                    UnionPayParm.msg = "退款成功";
                    // The refund order number returned by the service is stored in CardNo.
                    UnionPayParm.CardNo = o["out_refund_no"].ToString();
                    Km_Log.WriteLog("Return_Detail 退款成功！", "");
                    return 1;
                }
                else     //支付失败
                {
                    UnionPayParm.msg = string.Format("退款失败 返回值:{0} {1}", o["result_code"].ToString(), o["return_msg"].ToString());
                    Km_Log.WriteLog(UnionPayParm.msg, "");
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = string.Format("退款失败 返回值:{0}描述:{1}", o["return_code"].ToString(), o["return_msg"].ToString());
                Km_Log.WriteLog(UnionPayParm.msg, "");
                return -1;
            }
        }

        #endregion

        #region 公共方法
        /// <summary>
        /// 数据格式转换
        /// </summary>
        private string GetPayMemo(string v)
        {
            string payMemo = "";
            // Codes outside the four cases leave the memo as an empty string.
            switch (v)
            {
                case "020":
                    payMemo = "支付宝";
                    break;
                case "010":
                    payMemo = "微信";
                    break;
                case "100":
                    payMemo = "翼支付";
                    break;
                case "110":
                    payMemo = "银联";
                    break;
            }
            return payMemo;
        }

        /// <summary>
        /// 参数检查
        /// </summary>
        private bool CheckUserSetting()
        {
            // Settings are read from the ini file on every call, so edits made through the
            // settings dialog apply to the next attempt.
            Vallanor.Common.Km_IniFile settingIni = new Vallanor.Common.Km_IniFile(IniFileStr);
            merchant_no = settingIni.ReadString("UNIONPAY", "LCSW_merchantno", "");
            terminal_id = settingIni.ReadString("UNIONPAY", "LCSW_terminalid", "");
            terminal_ip = settingIni.ReadString("UNIONPAY", "LCSW_terminalip", "");
            md5_key = settingIni.ReadString("UNIONPAY", "LCSW_Key", "");  //Md5密钥
            // The base URL is read last and keeps its previous value when the ini file has no
            // LCSW_url entry.
            url_base = settingIni.ReadString("UNIONPAY", "LCSW_url", url_base);

            bool flag = string.IsNullOrEmpty(merchant_no) 
                || string.IsNullOrEmpty(terminal_id) 
                || string.IsNullOrEmpty(terminal_ip) 
                || string.IsNullOrEmpty(md5_key);

            if (flag)
            {
                // After the dialog closes, the method still returns false, so the current
                // operation stops and the cashier must start it again.
                Km_UnionPayMsgInfo settingInfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                settingInfo.ShowDialog();
                return false;
            }
            return true;
        }

        private string CreatSign(IDictionary dic)
        {
            StringBuilder buf = new StringBuilder();
            ArrayList akeys = new ArrayList(dic.Keys);
            // Keys are sorted ordinally. For example, {pay_ver=201, auth_no=X} gives
            // "auth_no=X&pay_ver=201&", to which "access_token=" and the MD5 key are appended
            // before hashing.
            akeys.Sort(StringComparer.Ordinal);
            foreach (string k in akeys)
            {
                string v = dic[k].ToString();
                // Empty values are still included, giving "key=&", so every key in the map is part
                // of the signature.
                if (string.IsNullOrEmpty(v))
                {
                    v = "";
                }
                buf.Append(k + "=" + v + "&");
            }
            string signHead = Md5Helper.GetMD5(buf.ToString() + "access_token=" + md5_key, null);
            return signHead;
        }
        #endregion

    }
}
