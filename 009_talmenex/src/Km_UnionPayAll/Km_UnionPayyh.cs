/*
 * Runs scan payment, payment query and refund requests over a JSON HTTP API. The payment methods
 * return 1 for success, -1 for failure or cancel and 0 for an open outcome; refund returns only 1
 * or -1. CheckUserSetting loads the organization, terminal, merchant, key and location settings
 * from the ini file into shared fields. Each method builds a flat string dictionary from those
 * fields, CreateSign hashes a fixed subset of it plus the key, and the digest is added as
 * signValue before the dictionary is posted as JSON. Replies are judged by returnCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vallanor.Common;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using talmenex.Entity;
using talmenex.Helper;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPayyh : Km_UnionPayClass
    {
        /// <summary>
        /// These fields are filled by CheckUserSetting. urlBase starts with a default, which is
        /// replaced by the ini value or restored when that value is empty.
        /// </summary>
        private string orgNo = "";
        private string termNo = "";
        private string merId = "";
        private string deviceLocation = "";
        private string md5Key = "";
        private string urlBase = "http://yinhepay.com.cn:8087/YinHeLoan/yinHe";

        public Km_UnionPayyh()
        {
            // The three arrays are parallel: index i gives the label, ini key and help text of one
            // setting shown in the config dialog.
            str_name = new string[6] { "接口地址", "机构号", "设备号", "商户号", "签名密钥", "经纬度" };
            str_ini = new string[6] { "yh_url", "yh_orgNo", "yh_termNo", "yh_merId", "yh_md5Key", "yh_deviceLocation" };
            str_Desc = new string[6] { "请填写支付方提供的接口地址，如:http://yinhepay.com.cn:8087/YinHeLoan/yinHe", "请填写支付方提供的机构号", "请填写支付方提供的设备号", "请填写支付方提供的商户号", "请填写支付方提供的签名密钥", "请填写商户注册的经纬度，示例值（+39.924198/+116.521026）" };

            this.funType = "5";
        }

        #region 接口方法
        /// <summary>
        /// urlBase is not part of the required check, because an empty yh_url is replaced by the
        /// default and written back to the ini. Only the other five values can open the config
        /// dialog, and the method returns false even after it, so the operation must be retried.
        /// </summary>
        private bool CheckUserSetting()
        {
            string path = Application.StartupPath + "\\kmjxc.ini";
            Km_IniFile inif = new Km_IniFile(path);

            orgNo = inif.ReadString("UNIONPAY", "yh_orgNo", "");
            termNo = inif.ReadString("UNIONPAY", "yh_termNo", "");
            merId = inif.ReadString("UNIONPAY", "yh_merId", "");
            md5Key = inif.ReadString("UNIONPAY", "yh_md5Key", "");
            deviceLocation = inif.ReadString("UNIONPAY", "yh_deviceLocation", "");
            urlBase = inif.ReadString("UNIONPAY", "yh_url", "");
            if (urlBase == "")
            {
                urlBase = "http://yinhepay.com.cn:8087/YinHeLoan/yinHe";
                inif.WriteString("UNIONPAY", "yh_url", urlBase);
            }

            if (string.IsNullOrEmpty(orgNo) || string.IsNullOrEmpty(termNo) || string.IsNullOrEmpty(merId) || string.IsNullOrEmpty(md5Key) || string.IsNullOrEmpty(deviceLocation))
            {
                Km_UnionPayMsgInfo frmCfg = new Km_UnionPayMsgInfo(UnionPayParm, path, str_name, str_ini, "", str_Desc);
                frmCfg.ShowDialog();
                this.UnionPayParm.msg = "请在接口配置完成后重试";

                return false;
            }
            return true;
        }

        /// <summary>
        /// 扫码消费（正扫）
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Detail(PayParameter payparm)
        {
            if (!CheckUserSetting()) return -1;
            //先获取授权码
            string authCode = "";
            // The preset code is read from the shared km_payfun UnionParm, not from
            // this.UnionPayParm.
            if (!string.IsNullOrEmpty(talmenex.Km_UnionCommon.km_payfun.UnionParm.AuthCode))
                authCode = talmenex.Km_UnionCommon.km_payfun.UnionParm.AuthCode;
            else
            {
                Km_UnionPaywayInfo PayType = new Km_UnionPaywayInfo("N");
                PayType.ShowDialog();
                authCode = PayType.Returns.Trim();
            }
            if (authCode == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }
            // The payment type is chosen from the code's wallet: WeChat gives "1", AliPay "2" and
            // anything else "4". The PayMemo set in each branch is then replaced by
            // GetPayWay(authCode), so only paytype carries forward.
            PayType type = CommonHelper.GetPayTypeByAuthCode(authCode);
            string paytype = "";//支付类型，分为微信、支付宝、云闪付：
            if (type == PayType.WeChat)
            {
                UnionPayParm.PayMemo = "微信";
                paytype = "1";
            }
            else if (type == PayType.AliPay)
            {
                UnionPayParm.PayMemo = "支付宝";
                paytype = "2";
            }
            else
            {
                UnionPayParm.PayMemo = "云闪付";
                paytype = "4";
            }
            UnionPayParm.PayMemo = GetPayWay(authCode);
            string pay_order_no = NewPayOrderNo(0);

            Dictionary<string, string> data = new Dictionary<String, string>();
            data.Add("orgNo", orgNo);
            data.Add("charset", "UTF-8");
            data.Add("termNo", termNo);
            data.Add("termType", "YNPI");//接入类型
            data.Add("txtTime", DateTime.Now.ToString("yyyyMMddHHmmss"));//发送时间
            data.Add("signType", "MD5");    //写死
            data.Add("transNo", pay_order_no);
            data.Add("merId", merId);
            // The amount is sent in cents as a 12-digit zero-padded string. Convert.ToInt32 rounds
            // rather than truncates, so 12.34 becomes 1234 and then "000000001234".
            data.Add("amt", Convert.ToInt32(UnionPayParm.SaleMoney * 100).ToString().PadLeft(12, '0'));
            data.Add("subject", pay_order_no);
            data.Add("payType", paytype);
            data.Add("authCode", authCode);//支付宝、微信、云闪付二维码
            data.Add("occurAdd", Client_ip);
            data.Add("deviceLocation", deviceLocation);

            // signValue is computed from the entries above and added last, so it is not part of
            // its own input.
            data.Add("signValue", CreateSign(data));

            payparm.OrderNo = pay_order_no;
            // ext1 keeps paytype so that Pay_Search sends the same payType, and OrderNo is the
            // transNo it queries.
            payparm.ext1 = paytype;
            payparm.PayType = NumPayType.Pay;
            //post
            string url = urlBase + "/yinHePayScan.action";
            string resp_data;
            // Failure of the HTTP call returns 0, so the order can still be resolved by
            // Pay_Search.
            if (!CommonHelper.HttpByC("POST", url, "application/json; charset=utf-8", 20000, Json.ToJson(data), out resp_data))
                return 0;
            JObject jsonDict = JsonConvert.DeserializeObject<JObject>(resp_data);
            string code = jsonDict["returnCode"].ToString();
            // Codes "106" and "110" leave the result open (0). Every other code other than "0000"
            // is a failure, with the code and returnMsg put in msg.
            if (code == "0000")//交易成功
            {
                UnionPayParm.msg = "支付成功";
                UnionPayParm.CardNo = jsonDict["tradeNo"].ToString();
                Km_Log.WriteLog("Pay_Detail 支付成功！");
                return 1;
            }
            else if (code == "106" || code == "110")
                return 0;
            else//支付失败
            {
                UnionPayParm.msg = "支付失败,返回码" + code + "返回内容" + jsonDict["returnMsg"].ToString();
                Km_Log.WriteLog("Pay_Detail 支付失败！ " + UnionPayParm.msg);
                return -1;
            }
        }




        /// <summary>
        /// 扫码消费查询（正扫）
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>

        public override int Pay_Search(PayParameter payparm)
        {
            // Returns 0 rather than -1 when settings are missing. It rebuilds the request with the
            // saved transNo and payType and uses the current UnionPayParm.SaleMoney for amt.
            if (!CheckUserSetting()) return 0;
            Dictionary<string, string> data = new Dictionary<String, string>();
            data.Add("orgNo", orgNo);
            data.Add("charset", "UTF-8");
            data.Add("termNo", termNo);
            data.Add("termType", "YNPI");//写死
            data.Add("txtTime", DateTime.Now.ToString("yyyyMMddHHmmss"));
            data.Add("signType", "MD5");    //写死
            data.Add("transNo", payparm.OrderNo);
            data.Add("merId", merId);
            data.Add("amt", Convert.ToInt32(UnionPayParm.SaleMoney * 100).ToString().PadLeft(12, '0'));
            data.Add("payType", payparm.ext1);

            data.Add("signValue", CreateSign(data));

            string url = urlBase + "/queryOrderInfo.action";
            string resp_data;

            if (!CommonHelper.HttpByC("POST", url, "application/json; charset=utf-8", 20000, Json.ToJson(data), out resp_data))
                return 0;
            JObject jsonDict = JsonConvert.DeserializeObject<JObject>(resp_data);

            string code = jsonDict["returnCode"].ToString();
            if (code == "0000")//交易成功
            {
                UnionPayParm.msg = "支付成功";
                // The success reply is read for orderNum here, whereas Pay_Detail reads tradeNo.
                UnionPayParm.CardNo = jsonDict["orderNum"].ToString();
                Km_Log.WriteLog("Pay_Search 支付成功！");
                return 1;
            }
            else if (code == "106" || code == "110")
                return 0;
            else//支付失败
            {
                UnionPayParm.msg = "支付失败,返回码" + code + "返回内容" + jsonDict["returnMsg"].ToString();
                Km_Log.WriteLog("Pay_Search 支付失败！ " + UnionPayParm.msg);
                return -1;
            }
        }


        /// <summary>
        /// 扫码退款(默认为正扫退款)
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Detail(PayParameter payparm)
        {
            // Always prompts for a code and ignores any preset AuthCode. The entered value is sent
            // as transNo, the field that carries the payment order number in Pay_Detail, and a new
            // NewPayOrderNo(1) becomes refundNo.
            if (!CheckUserSetting()) return -1;
            //先获取授权码
            Km_UnionPaywayInfo PayType = new Km_UnionPaywayInfo("N");
            PayType.ShowDialog();
            string authCode = PayType.Returns.Trim();
            if (authCode == "")
            {
                UnionPayParm.msg = "取消退款操作！";
                return -1;
            }
            string pay_order_no = NewPayOrderNo(1);
            Dictionary<string, string> data = new Dictionary<String, string>();
            data.Add("orgNo", orgNo);
            data.Add("charset", "UTF-8");
            data.Add("termNo", termNo);
            data.Add("termType", "YNPI");//写死
            data.Add("txtTime", DateTime.Now.ToString("yyyyMMddHHmmss"));
            data.Add("signType", "MD5");    //写死
            data.Add("transNo", authCode);
            data.Add("merId", merId);
            data.Add("amt", Convert.ToInt32(UnionPayParm.SaleMoney * 100).ToString().PadLeft(12, '0'));
            data.Add("payType", "");
            data.Add("refundNo", pay_order_no);
            // The signature covers only the fixed fields listed in CreateSign, so refundNo and
            // payType are sent unsigned.
            data.Add("signValue", CreateSign(data));

            //post
            string url = urlBase + "/refundWmpPay.action";
            string resp_data;

            // Here a transport failure is a definite -1 rather than an open 0.
            if (!CommonHelper.HttpByC("POST", url, "application/json; charset=utf-8", 20000, Json.ToJson(data), out resp_data))
            {
                UnionPayParm.msg = "退款失败," + resp_data;
                Km_Log.WriteLog("Return_Detail 退款失败！ " + UnionPayParm.msg);
                return -1;
            }

            JObject jsonDict = JsonConvert.DeserializeObject<JObject>(resp_data);
            string code = jsonDict["returnCode"].ToString();
            if (code == "0000")
            {
                UnionPayParm.msg = "退款成功";
                // The refund reference is taken from channelOrderNum.
                UnionPayParm.CardNo = jsonDict["channelOrderNum"].ToString();
                Km_Log.WriteLog("Return_Detail 退款成功！");
                return 1;
            }
            else
            {
                UnionPayParm.msg = "退款失败,返回码" + code + "返回内容" + jsonDict["returnMsg"].ToString();
                Km_Log.WriteLog("Return_Detail 退款失败！ " + UnionPayParm.msg);
                return -1;
            }
        }

        #region 工具-加签
        /// <summary>
        /// Builds a fixed-order string of amt, merId, orgNo, termNo, transNo and txtTime, appends
        /// md5Key with no separator, and returns the MD5 of its UTF-8 bytes. merId, orgNo and
        /// termNo come from the fields, not from dic. For example, amt 000000001234, merId M1,
        /// orgNo O1, termNo T1, transNo X1 and txtTime t give
        /// "amt=000000001234&amp;merId=M1&amp;orgNo=O1&amp;termNo=T1&amp;transNo=X1&amp;txtTime=t",
        /// followed directly by the key.
        /// </summary>
        private string CreateSign(Dictionary<string, string> dic)
        {
            string amt = "";

            // amt falls back to empty when absent. transNo and txtTime have no such fallback and
            // must be present in dic.
            if (dic.Keys.Contains("amt"))
                amt = dic["amt"].ToString();

            return Md5Helper.GetMD5(string.Format(
                "amt={0}&merId={1}&orgNo={2}&termNo={3}&transNo={4}&txtTime={5}{6}",
               amt,
               merId,
               orgNo,
               termNo,
               dic["transNo"].ToString(),
               dic["txtTime"].ToString(),
               md5Key), Encoding.UTF8);
        }
        #endregion

        #endregion

        /// <summary>
        /// The part after '*' is this class's name.
        /// </summary>
        public static string UnionType = "YH:华夏银行移动支付接口5*Km_UnionPayyh";
    }
}
