/*
 * Handles barcode payments, refunds and their status queries against a cloud payment gateway. Each
 * operation builds a shared request envelope with GetDicCommon, adds a key-sorted JSON
 * biz_content, signs the whole envelope with CreatSign and posts it as JSON to url_base. Merchant
 * settings are read from the INI file into instance fields by CheckUserSetting, which only
 * Pay_Detail and Return_Detail call, so the two query methods depend on an earlier call having
 * filled those fields on the same instance. Each operation method returns 1 for success, 0 for a
 * result still pending or unknown, and -1 for failure with UnionPayParm.msg set.
 */
using Vallanor.Common;
using talmenex.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPayyzf2 : Km_UnionPayClass
    {
        /// <summary>
        /// Default gateway address; CheckUserSetting replaces it with the INI value YZF2_url when
        /// that key is present.
        /// </summary>
        string url_base = "https://ecogateway.alipay-eco.com/gateway.do";

        public static string UnionType = "YZF2:大董智慧刷脸5*Km_UnionPayyzf2";
        /// <summary>
        /// Settings file beside the executable; read by CheckUserSetting and also passed to the
        /// settings dialog.
        /// </summary>
        string IniFileStr = Application.StartupPath + "\\kmjxc.ini";
        /// <summary>
        /// Merchant values stay empty until CheckUserSetting loads them; every request built
        /// afterwards uses them.
        /// </summary>
        string b_app_id = "";
        string cp_mid = "";
        string cp_store_id = "";
        string rsa_key = "";

        public Km_UnionPayyzf2()
        {

            // The three arrays are parallel: str_name[i] labels the INI key str_ini[i] and
            // str_Desc[i] is its hint, and CheckUserSetting passes all three to the settings
            // dialog. The keys must match the ones CheckUserSetting reads, or saved values will
            // not be found.
            str_name = new string[] { "应用ID", "商户ID", "商户门店编号" ,"秘钥"};
            str_ini = new string[] { "YZF2_bappid", "YZF2_cpmid", "YZF2_cpstoreid", "YZF2_Key" };
            str_Desc = new string[] { "请填写支付平台网关应用ID，如:B15630567409", "请填写支付平台商户号，如：20220410115800003542271405453135", "请填写支付平台门店编号，如：20220410115800552695209805497466", "请填写商户秘钥（云平台配置的成对秘钥中的私钥）" };

            funType = "5";
        }

        /// <summary>
        /// 支付宝/微信刷卡支付(主扫条码)
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)
        {
            // Settings are loaded first; if a required value is missing the settings dialog is
            // shown and this payment is abandoned even if the user completes the dialog.
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }
            // A code already captured in the shared payment state is used directly; the operator
            // is asked to scan only when it is empty.
            string authCode = Km_UnionCommon.km_payfun.UnionParm.AuthCode;

            if (string.IsNullOrEmpty(authCode))
            {
                Km_UnionPaywayInfo a = new Km_UnionPaywayInfo("N");
                a.ShowDialog();
                authCode = a.Returns.Trim();
            }

            // An empty entry after trimming is treated as the operator cancelling.
            if (authCode == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }

            // This number is sent as out_order_no and stored on payparm so Pay_Search can look the
            // trade up later.
            string newOrderNo = NewPayOrderNo(0);

            string operNo = UnionPayParm.OperNo;
            if (string.IsNullOrEmpty(operNo))
            {
                // Fallback operator id when the current session has none.
                operNo = "9001";
            }
            Dictionary<string, object> sPara = GetDicCommon("ant.antfin.eco.cloudpay.trade.pay");

            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("out_order_no", newOrderNo);
            param.Add("scene", "bar_code");
            param.Add("total_amount", UnionPayParm.SaleMoney.ToString());
            param.Add("auth_code", authCode);
            param.Add("cp_mid", cp_mid);
            param.Add("subject", newOrderNo);
            param.Add("operator_id", operNo);
            param.Add("cp_store_id", cp_store_id);
            // Sorting by key gives biz_content a fixed field order in the JSON text that becomes
            // part of the signed string.
            param = param.OrderBy(o => o.Key).ToDictionary(p => p.Key, p => p.Value);
            sPara.Add("biz_content", Json.ToJson(param));

            //开始做签名
            string sign = CreatSign(sPara);
            // The signature is added only after signing, so it is not part of the string it
            // covers; anything added to sPara after this point would fall outside the signature.
            sPara.Add("sign", sign);

            // Order number and type are recorded before sending so a timeout or pending reply can
            // still be followed up by Pay_Search.
            payparm.OrderNo = newOrderNo;
            payparm.PayType = NumPayType.Pay;

            string res;
            if (!CommonHelper.HttpByC("POST", url_base, "application/json", 20000, Json.ToJson(sPara), out res))
            {
                // A transport timeout leaves the payment outcome unknown, so 0 tells the caller to
                // query instead of treating it as failed.
                if (res.Contains("PC_ERR_TIMEOUT"))
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "支付请求异常:" + res;
                    return -1;
                }
            }
            JObject jsonObject = JsonConvert.DeserializeObject<JObject>(res);
            #region 交易成功
            if (jsonObject["code"].ToString() == "10000")
            {
                // data is re-parsed from its string form; the status checks below read fields of
                // this inner object.
                JObject data = JsonConvert.DeserializeObject<JObject>(jsonObject["data"].ToString());
                if (data["order_status"].ToString() == "ORDER_SUCCESS")
                {
                    UnionPayParm.msg = "交易成功";
                    // CardNo receives the echoed order number and PayMemo a channel label from
                    // GetPayMemo.
                    UnionPayParm.CardNo = data["out_order_no"].ToString();
                    UnionPayParm.PayMemo = GetPayMemo(data["pay_channel"].ToString());
                    Km_Log.WriteLog("Pay_Detail 交易成功！", "");
                    return 1;
                }
                else if (data["order_status"].ToString() == "WAIT_PAY")
                {
                    // WAIT_PAY is reported as pending so the caller follows up with Pay_Search.
                    return 0;
                }
                else
                {

                    UnionPayParm.msg = string.Format("消费失败 返回值:{0}", data["order_status"].ToString());
                    Km_Log.WriteLog(UnionPayParm.msg, "");
                    return -1;
                }
            }
            #endregion
            #region MyRegion
            else if (jsonObject["code"].ToString() == "20000")
            {
                // Gateway code 20000 is treated as pending rather than as a failure.
                return 0;
            }
            #endregion
            else
            {
                UnionPayParm.msg = string.Format("消费失败 返回值:{0}描述:{1}", jsonObject["code"].ToString(), jsonObject["msg"].ToString());
                Km_Log.WriteLog(UnionPayParm.msg, "");
                return -1;
            }
        }

        /// <summary>
        /// Queries a payment by payparm.OrderNo as set by Pay_Detail. It does not load settings
        /// itself, so cp_mid, b_app_id and rsa_key must already be loaded on this instance. A
        /// failed HTTP call returns 0, keeping the trade pending instead of failing it.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            Dictionary<string, object> sPara = GetDicCommon("ant.antfin.eco.cloudpay.trade.query");

            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("out_order_no", payparm.OrderNo);
            param.Add("cp_mid", cp_mid);
            param = param.OrderBy(o => o.Key).ToDictionary(p => p.Key, p => p.Value);
            sPara.Add("biz_content", Json.ToJson(param));

            //开始做签名
            string sign = CreatSign(sPara);
            sPara.Add("sign", sign);
            string res;
            if (!CommonHelper.HttpByC("POST", url_base, "application/json", 20000, Json.ToJson(sPara), out res))
            {
                return 0;
            }
            JObject jsonObject = JsonConvert.DeserializeObject<JObject>(res);
            #region 交易成功
            // Status handling mirrors Pay_Detail: ORDER_SUCCESS gives 1, WAIT_PAY gives 0, any
            // other status gives -1.
            if (jsonObject["code"].ToString() == "10000")
            {
                JObject data = JsonConvert.DeserializeObject<JObject>(jsonObject["data"].ToString());
                if (data["order_status"].ToString() == "ORDER_SUCCESS")
                {
                    UnionPayParm.msg = "交易成功";
                    UnionPayParm.CardNo = data["out_order_no"].ToString();
                    UnionPayParm.PayMemo = GetPayMemo(data["pay_channel"].ToString());
                    Km_Log.WriteLog("Pay_Search 交易成功！", "");
                    return 1;
                }
                else if (data["order_status"].ToString() == "WAIT_PAY")
                {
                    return 0;
                }
                else
                {

                    UnionPayParm.msg = string.Format("消费失败 返回值:{0}", data["order_status"].ToString());
                    Km_Log.WriteLog(UnionPayParm.msg, "");
                    return -1;
                }
            }
            #endregion
            else
            {
                UnionPayParm.msg = string.Format("消费失败 返回值:{0}描述:{1}", jsonObject["code"].ToString(), jsonObject["msg"].ToString());
                Km_Log.WriteLog(UnionPayParm.msg, "");
                return -1;
            }
        }

        /// <summary>
        /// Refunds a previous trade: the operator enters the original out_order_no, which is sent
        /// together with a fresh out_request_no identifying this refund. Unlike Pay_Detail it
        /// always prompts and never uses a pre-captured code.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }
            Km_UnionPaywayInfo sss = new Km_UnionPaywayInfo("N");
            sss.ShowDialog();

            string ppInfo = sss.Returns.Trim();
            if (ppInfo == "")
            {
                UnionPayParm.msg = "取消退货操作！";
                return -1;
            }
            string newOrderNo = NewPayOrderNo(0);

            string operNo = UnionPayParm.OperNo;
            if (string.IsNullOrEmpty(operNo))
            {
                operNo = "9001";
            }

            Dictionary<string, object> sPara = GetDicCommon("ant.antfin.eco.cloudpay.trade.refund");
            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("out_order_no", ppInfo);
            param.Add("cp_mid", cp_mid);
            // refund_amount is taken from SaleMoney; nothing here compares it with the original
            // trade amount.
            param.Add("refund_amount", UnionPayParm.SaleMoney.ToString());
            param.Add("out_request_no", newOrderNo);
            param.Add("operator_id", operNo);
            param = param.OrderBy(o => o.Key).ToDictionary(p => p.Key, p => p.Value);
            sPara.Add("biz_content", Json.ToJson(param));

            //开始做签名
            string sign = CreatSign(sPara);
            sPara.Add("sign", sign);

            // OrderNo becomes the refund request number and ext1 keeps the original order number;
            // Return_Search reads both, so they are saved before the request is sent.
            payparm.OrderNo = newOrderNo;
            payparm.PayType = NumPayType.Return;
            //备用，退款索引
            payparm.ext1 = ppInfo;
            string res;
            if (!CommonHelper.HttpByC("POST", url_base, "application/json", 20000, Json.ToJson(sPara), out res))
            {
                if (res.Contains("PC_ERR_TIMEOUT"))
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款请求异常:" + res;
                    return -1;
                }
            }
            JObject jsonObject = JsonConvert.DeserializeObject<JObject>(res);
            #region 退款成功
            if (jsonObject["code"].ToString() == "10000")
            {
                JObject data = JsonConvert.DeserializeObject<JObject>(jsonObject["data"].ToString());
                // REFUND_SUCCESS gives 1, REFUND_INIT means the refund is still processing and
                // gives 0, and any other status is a failure.
                if (data["refund_status"].ToString() == "REFUND_SUCCESS")
                {
                    UnionPayParm.msg = "退款成功";
                    // CardNo holds the refund request number here, while Return_Search stores
                    // trans_no instead.
                    UnionPayParm.CardNo = data["out_request_no"].ToString();
                    Km_Log.WriteLog("Return_Detail 退款成功！", "");
                    return 1;
                }
                else if (data["refund_status"].ToString() == "REFUND_INIT")
                {
                    return 0;
                }
                else
                {

                    UnionPayParm.msg = string.Format("退款失败 返回值:{0}", data["refund_status"].ToString());
                    Km_Log.WriteLog(UnionPayParm.msg, "");
                    return -1;
                }
            }
            #endregion
            else
            {
                UnionPayParm.msg = string.Format("退款失败 返回值:{0}描述:{1}", jsonObject["code"].ToString(), jsonObject["msg"].ToString());
                Km_Log.WriteLog(UnionPayParm.msg, "");
                return -1;
            }
        }

        /// <summary>
        /// Queries a refund using the pair saved by Return_Detail: ext1 as out_order_no and OrderNo
        /// as out_request_no. Like Pay_Search it relies on settings already loaded and returns 0
        /// when the HTTP call fails.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {

            Dictionary<string, object> sPara = GetDicCommon("ant.antfin.eco.cloudpay.trade.refund.query");

            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("cp_mid", cp_mid);
            param.Add("out_order_no", payparm.ext1);
            param.Add("out_request_no", payparm.OrderNo);
            param = param.OrderBy(o => o.Key).ToDictionary(p => p.Key, p => p.Value);
            sPara.Add("biz_content", Json.ToJson(param));

            //开始做签名
            string sign = CreatSign(sPara);
            sPara.Add("sign", sign);
            string res;
            if (!CommonHelper.HttpByC("POST", url_base, "application/json", 20000, Json.ToJson(sPara), out res))
            {
                return 0;
            }
            JObject jsonObject = JsonConvert.DeserializeObject<JObject>(res);
            #region 退款成功
            if (jsonObject["code"].ToString() == "10000")
            {
                JObject data = JsonConvert.DeserializeObject<JObject>(jsonObject["data"].ToString());
                if (data["refund_status"].ToString() == "REFUND_SUCCESS")
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = data["trans_no"].ToString();
                    Km_Log.WriteLog("Return_Search 退款成功！", "");
                    return 1;
                }
                else if (data["refund_status"].ToString() == "REFUND_INIT")
                {
                    return 0;
                }
                else
                {

                    UnionPayParm.msg = string.Format("退款失败 返回值:{0}", data["refund_status"].ToString());
                    Km_Log.WriteLog(UnionPayParm.msg, "");
                    return -1;
                }
            }
            #endregion
            else
            {
                UnionPayParm.msg = string.Format("退款失败 返回值:{0}描述:{1}", jsonObject["code"].ToString(), jsonObject["msg"].ToString());
                Km_Log.WriteLog(UnionPayParm.msg, "");
                return -1;
            }
        }

        /// <summary>
        /// Maps the gateway's pay_channel code to a display label for PayMemo; any code other than
        /// the two listed yields an empty string.
        /// </summary>
        private string GetPayMemo(string v)
        {
            string res = "";
            switch (v)
            {
                case "alipay":
                    res = "支付宝";
                    break;
                case "wechat":
                    res = "微信";
                    break;
                default:
                    break;
            }
            return res;
        }

        /// <summary>
        /// Builds the envelope shared by every request. req_id comes from a separate NewPayOrderNo
        /// call from the business order number, and sign_type RSA2 declares the scheme CreatSign
        /// uses. Callers add biz_content to this dictionary and then sign it.
        /// </summary>
        private Dictionary<string, object> GetDicCommon(string method)
        {
            Dictionary<string, object> sPara = new Dictionary<string, object>
            {
                { "b_app_id", b_app_id },
                { "version", "1.0" },
                { "method", method },
                { "req_id", NewPayOrderNo(0) },
                { "charset", "utf-8" },
                { "timestamp", CommonHelper.ConvertDateTimeInt(System.DateTime.Now, true) },
                { "sign_type", "RSA2" }
            };
            return sPara;
        }

        /// <summary>
        /// 生成随机数的方法
        /// </summary>
        private object GetNonceStr()
        {
            // Format "N" gives 32 hex digits without hyphens, so the truncation keeps the result
            // at most 32 characters.
            var str = Guid.NewGuid().ToString("N");
            if (str.Length > 32)
            {
                str = str.Substring(0, 32);
            }
            return str;
        }

        /// <summary>
        /// Builds the string to sign from keys sorted ordinally, skipping entries whose value is
        /// empty, joined as key=value with '&amp;', then signs it with rsa_key through RSAHelperB.
        /// For example, {version:1.0, charset:utf-8, method:m} becomes
        /// charset=utf-8&amp;method=m&amp;version=1.0. Values are not escaped, so biz_content is
        /// included as its raw JSON text. Ordinal sorting compares character codes, so uppercase
        /// keys would sort before lowercase ones.
        /// </summary>
        private string CreatSign(IDictionary dic)
        {
            StringBuilder builder = new StringBuilder();
            ArrayList akeys = new ArrayList(dic.Keys);
            akeys.Sort(StringComparer.Ordinal);

            foreach (string k in akeys)
            {
                string v = dic[k].ToString();
                if (!String.IsNullOrEmpty(v))
                {
                    builder.Append(k + "=" + v + "&");
                }
            }
            // TrimEnd drops only the trailing separator left by the last pair; if every value is
            // empty the result is an empty string.
            var stringToSign = builder.ToString().TrimEnd('&');
            Km_Log.WriteLog("签名内容:" + stringToSign, "");
            var sign = RSAHelperB.CreateSignRSA2(rsa_key, stringToSign);
            Km_Log.WriteLog("签名结果:" + sign, "");
            return sign;
        }

        /// <summary>
        /// Reloads all settings on every call, so INI edits take effect on the next payment or
        /// refund. The gateway address is optional and keeps its current value when YZF2_url is
        /// absent, but the four merchant values are required: if any is empty the settings dialog
        /// opens and false is returned whatever the user enters.
        /// </summary>
        private bool CheckUserSetting()
        {
            Km_IniFile myini = new Km_IniFile(IniFileStr);
            b_app_id = myini.ReadString("UNIONPAY", "YZF2_bappid", "");
            cp_mid = myini.ReadString("UNIONPAY", "YZF2_cpmid", "");
            cp_store_id = myini.ReadString("UNIONPAY", "YZF2_cpstoreid", "");
            rsa_key = myini.ReadString("UNIONPAY", "YZF2_Key", "");
            url_base = myini.ReadString("UNIONPAY", "YZF2_url", url_base);

            if (string.IsNullOrEmpty(b_app_id) || string.IsNullOrEmpty(cp_mid) || string.IsNullOrEmpty(cp_store_id) || string.IsNullOrEmpty(rsa_key))
            {
                Km_UnionPayMsgInfo aa = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                aa.ShowDialog();
                return false;
            }
            return true;
        }



    }
}
