/*
 * Implements another scan-code payment channel over Km_UnionPayClass, using form-encoded POSTs and
 * an MD5-based signature. CheckUserSetting loads the merchant id, key and base domain from
 * kmjxc.ini and rebuilds the three endpoint URLs. Pay_Detail and Return_Detail take a scanned
 * value from a dialog, build a string dictionary, sign it with CreateSign, flatten it with
 * GetReqStr and send it through CommonHelper.HttpByC. Pay_Search polls by the order number
 * Pay_Detail saved on payparm, with whatever settings a previous CheckUserSetting loaded. Results
 * use 1 for success, 0 for unknown and -1 for failure, with text in UnionPayParm.msg.
 */
using talmenex.Entity;
using talmenex.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPaysg : Km_UnionPayClass
    {
        /// <summary>
        /// Settings file in the start folder, read here and passed to the settings dialog.
        /// </summary>
        readonly String IniFileStr = Application.StartupPath + "\\kmjxc.ini";
        string memberid = "";
        string md5key = "";

        string url = "";
        /// <summary>
        /// Defaults used until CheckUserSetting rebuilds all three URLs from the configured domain.
        /// </summary>
        string url_pay = "https://www.sweetgo.cn/payserver/Unifiedorder";
        string url_paySearch = "https://www.sweetgo.cn/payserver/MemQuerystate";
        string url_return = "https://www.sweetgo.cn/payserver/Refunds";

        public Km_UnionPaysg()
        {

            // Parallel arrays matched by index: label, ini key and help text for each of the three
            // settings.
            str_name = new string[] { "请求域名", "商户号", "商户密钥" };
            str_ini = new string[] { "sg_url", "sg_memberid", "sg_key" };
            str_Desc = new string[] { "请输入银行的请求域名，如:https://www.sweetgo.cn", "请输入支付平台商户号", "请输入支付平台商户密钥（MD5密钥）" };
            funType = "5";

        }

        #region 配置文件读取
        /// <summary>
        /// 检查设置文件是否可用
        /// </summary>
        /// <returns></returns>
        private bool CheckUserSetting()
        {

            Vallanor.Common.Km_IniFile Km_configIniFile = new Vallanor.Common.Km_IniFile(IniFileStr);

            // The domain falls back to the default only when the key is missing; an explicitly
            // empty value still fails the check below.
            url = Km_configIniFile.ReadString("UNIONPAY", "sg_url", "https://www.sweetgo.cn");
            memberid = Km_configIniFile.ReadString("UNIONPAY", "sg_memberid", "");
            md5key = Km_configIniFile.ReadString("UNIONPAY", "sg_key", "");
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(memberid) || string.IsNullOrEmpty(md5key))
            {
                String[] str_name_D = str_name;
                String[] str_ini_D = str_ini;
                Km_UnionPayMsgInfo Km_UnionPayMsgInfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name_D, str_ini_D, "", str_Desc);
                Km_UnionPayMsgInfo.ShowDialog();

                return false;
            }
            else
            {
                url_pay = url.TrimEnd('/') + "/payserver/Unifiedorder";
                url_paySearch = url.TrimEnd('/') + "/payserver/MemQuerystate";
                url_return = url.TrimEnd('/') + "/payserver/Refunds";
            }
            return true;
        }
        #endregion

        #region 付款
        /// <summary>
        /// 扫码枪支付
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns>
        ///    -1 失败
        ///     0 未知
        ///     1 成功
        /// </returns>


        public override int Pay_Detail(PayParameter payparm)
        {

            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }

            // The scanned code is sent as code and also classified by GetPayWay and
            // GetPayTypeByAuthCode; an empty scan, as from a cancelled dialog, aborts with -1.
            Km_UnionPaywayInfo Km_UnionPaywayInfo = new Km_UnionPaywayInfo("N");
            Km_UnionPaywayInfo.ShowDialog();
            string payCode = Km_UnionPaywayInfo.Returns.Trim();
            if (payCode == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }
            else
            {
                UnionPayParm.PayMemo = GetPayWay(payCode);
            }


            string ordernum = NewPayOrderNo(0);


            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("memberid", memberid);
            dic.Add("backurl", "");
            dic.Add("webbackurl", "");
            dic.Add("clienturl", "");
            // The type field follows CommonHelper's classification of the code, with 501 for
            // anything not AliPay, WeChat or Digital.
            PayType paytype = CommonHelper.GetPayTypeByAuthCode(payCode);
            if (paytype == PayType.AliPay)
            {
                dic.Add("type", "201");
            }
            else if (paytype == PayType.WeChat)
            {
                dic.Add("type", "101");
            }
            else if (paytype == PayType.Digital)
            {
                dic.Add("type", "7");
            }
            else
            {
                dic.Add("type", "501");
            }
            dic.Add("body", "No" + ordernum);
            // amount is in the smallest unit: SaleMoney 12.34 is sent as "1234"; Convert.ToInt32
            // rounds an exact half to the even integer.
            dic.Add("amount", Convert.ToInt32(UnionPayParm.SaleMoney * 100).ToString());
            dic.Add("ordernum", ordernum);
            // The sign covers only the entries added so far; code, openid and appid are added
            // after it and sent unsigned, so a field that must be signed has to be added before
            // this call.
            dic.Add("sign", CreateSign(dic));
            dic.Add("code", payCode);
            dic.Add("openid", "");
            dic.Add("appid", "");

            payparm.OrderNo = ordernum;
            payparm.PayType = NumPayType.Pay;

            string result_info;
            // A failure whose text contains PC_ERR_TIMEOUT maps to 0, since the charge may still
            // complete; any other failure maps to -1.
            bool b = CommonHelper.HttpByC("POST", url_pay, "application/x-www-form-urlencoded", 20000, GetReqStr(dic), out result_info);
            if (!b)
            {

                if (result_info.Contains("PC_ERR_TIMEOUT"))
                {
                    return 0;//超时时订单状态未知状态
                }
                else
                {
                    UnionPayParm.msg = "支付请求异常:" + result_info;

                    return -1;
                }

            }

            JObject jObject_Res = JsonConvert.DeserializeObject<JObject>(result_info);

            string state = jObject_Res["state"].ToString();
            string msg = jObject_Res["msg"]?.ToString();
            // A missing or empty data field fails whatever state is. State 0 with data present
            // falls through, but it cannot succeed, because success below requires state 1.
            if (state == "0" || jObject_Res["data"] == null || jObject_Res["data"].ToString() == "")
            {
                if (jObject_Res["data"] == null || jObject_Res["data"].ToString() == "")
                {
                    UnionPayParm.msg = "支付失败" + jObject_Res["msg"]?.ToString();
                    Km_Log.WriteLog("Pay_Detail 支付失败！" + UnionPayParm.msg);
                    return -1;
                }
            }
            // data holds JSON text, so it is parsed again. SUCCESS with state 1 means paid;
            // PAYINGORRETURN or USERPAYING returns 0 for polling; anything else, including a
            // missing status, fails.
            jObject_Res = JsonConvert.DeserializeObject<JObject>(jObject_Res["data"].ToString());
            string order_status = jObject_Res["order_status"]?.ToString();
            if (state == "1" && order_status == "SUCCESS")
            {
                UnionPayParm.msg = "支付成功";
                // CardNo takes the local order number, not a number from the response.
                UnionPayParm.CardNo = ordernum;
                Km_Log.WriteLog("Pay_Detail 支付成功！");
                return 1;
            }
            else if (order_status == "PAYINGORRETURN" || order_status == "USERPAYING")
            {
                return 0;
            }
            else
            {

                UnionPayParm.msg = "支付失败";
                Km_Log.WriteLog("Pay_Detail 支付失败！ 支付状态值" + order_status);
                return -1;
            }

        }


        //支付查询
        public override int Pay_Search(PayParameter payparm)
        {

            // Only memberid and ordernum are signed and sent. A transport failure returns 0 so
            // polling continues; the response is read exactly as in Pay_Detail.
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("memberid", memberid);
            dic.Add("ordernum", payparm.OrderNo);
            dic.Add("sign", CreateSign(dic));

            string result_info;
            bool b = CommonHelper.HttpByC("POST", url_paySearch, "application/x-www-form-urlencoded", 20000, GetReqStr(dic), out result_info);
            if (!b)
            {
                return 0; //其他状态返回未知状态，继续查询
            }

            JObject jObject_Res = JsonConvert.DeserializeObject<JObject>(result_info);

            string state = jObject_Res["state"].ToString();
            string msg = jObject_Res["msg"]?.ToString();
            if (state == "0" || jObject_Res["data"] == null || jObject_Res["data"].ToString() == "")
            {
                if (jObject_Res["data"] == null || jObject_Res["data"].ToString() == "")
                {
                    UnionPayParm.msg = "支付失败" + jObject_Res["msg"]?.ToString();
                    Km_Log.WriteLog("Pay_Search 支付失败！" + UnionPayParm.msg);
                    return -1;
                }
            }
            jObject_Res = JsonConvert.DeserializeObject<JObject>(jObject_Res["data"].ToString());
            string order_status = jObject_Res["order_status"]?.ToString();
            if (state == "1" && order_status == "SUCCESS")
            {
                UnionPayParm.msg = "支付成功";
                UnionPayParm.CardNo = payparm.OrderNo;
                Km_Log.WriteLog("Pay_Search 支付成功！");
                return 1;
            }
            else if (order_status == "PAYINGORRETURN" || order_status == "USERPAYING")
            {
                return 0;
            }
            else
            {

                UnionPayParm.msg = "支付失败";
                Km_Log.WriteLog("Pay_Search 支付失败！ 支付状态值" + order_status);
                return -1;
            }
        }

        /// <summary>
        /// 退款退货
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
            // The operator enters the order number of the sale to refund; it is sent as ordernum
            // and saved on payparm.
            Km_UnionPaywayInfo Km_UnionPaywayInfo = new Km_UnionPaywayInfo("N");
            Km_UnionPaywayInfo.ShowDialog();
            string reoutOrderNum = Km_UnionPaywayInfo.Returns.Trim();
            if (reoutOrderNum == "")
            {
                UnionPayParm.msg = "取消退货操作！";
                return -1;
            }
            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("memberid", memberid);
            // Unlike payment, the refund amount goes in currency units with two decimals: 12.5
            // becomes "12.50".
            dic.Add("amount", UnionPayParm.SaleMoney.ToString("0.00"));
            dic.Add("ordernum", reoutOrderNum);
            dic.Add("sign", CreateSign(dic));

            payparm.OrderNo = reoutOrderNum;
            payparm.PayType = NumPayType.Return;

            string result_info;
            bool b = CommonHelper.HttpByC("POST", url_return, "application/x-www-form-urlencoded", 20000, GetReqStr(dic), out result_info);
            // No timeout case here: every transport failure is final and returns -1.
            if (!b)
            {
                UnionPayParm.msg = "退款请求异常:" + result_info;
                return -1;
            }


            JObject jObject_Res = JsonConvert.DeserializeObject<JObject>(result_info);
            string state = jObject_Res["state"].ToString();
            // Only state 1 succeeds, and CardNo then takes outordernum from the response.
            if (state == "1")
            {
                UnionPayParm.msg = "退款成功";
                UnionPayParm.CardNo = jObject_Res["outordernum"].ToString();
                Km_Log.WriteLog("Return_Detail 退款成功！");
                return 1;
            }
            else
            {
                UnionPayParm.msg = "退款失败" + jObject_Res["msg"]?.ToString();
                Km_Log.WriteLog("Return_Detail 退款失败！" + UnionPayParm.msg);
                return -1;
            }

        }


        #endregion

        #region 内部处理函数
        //MD5签名格式(小写)
        private string CreateSign(IDictionary parameter)
        {

            // Builds k=v& for each entry in ordinal key order (uppercase before lowercase) and
            // ends with key= plus md5key. For memberid M1 and ordernum O2 the input is
            // memberid=M1&ordernum=O2&key= followed by the key. Values are cast to string, so
            // every entry must be a string, and an entry named key is written with the configured
            // key instead of its value.
            StringBuilder sb = new StringBuilder();
            ArrayList akeys = new ArrayList(parameter.Keys);
            akeys.Sort(StringComparer.Ordinal);   // ordinal
            foreach (string k in akeys)
            {
                if (k == "key")
                {
                    sb.Append("key=" + md5key + "&");
                }
                else
                {
                    string v = (string)parameter[k];
                    sb.Append(k + "=" + v + "&");

                }

            }
            // 把API密钥加在最后

            sb.Append("key=" + md5key);
            string sign = sb.ToString();
            sign = MD5Util.GetMD5(sign, "utf-8").ToLower();
            Km_Log.WriteLog("MD5后" + sign);
            // Base64 encodes the 32-character lowercase hex text, not the raw 16-byte digest.
            sign = Convert.ToBase64String(Encoding.UTF8.GetBytes(sign));
            Km_Log.WriteLog("转Base64后" + sign);
            return sign;

        }
        //组合请求体
        private string GetReqStr(Dictionary<string, string> dic)
        {
            // Joins entries as k=v with & between them, in the dictionary's enumeration order and
            // with values as given: a=1 and b=2 give a=1&b=2, and an empty dictionary gives an
            // empty string.
            string str = "";

            foreach (var item in dic)
            {
                str += item.Key + "=" + item.Value + "&";
            }
            str = str.TrimEnd('&');

            return str;
        }
        public static string UnionType = "SG:思维付支付接口5*Km_UnionPaysg";


        #endregion



    }
}
