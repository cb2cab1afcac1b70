/*
 * Runs pay, refund and status-query requests for a gateway that takes form-style parameters signed
 * with an MD5 key. Each operation builds a dictionary with appId, a random value and merchantCode.
 * PostRequest adds a lowercase sign from CreateSign and sends the parameters as the query string
 * of a POST with an empty body. JSON replies map to 1 for success and to 0 for USER_PAYING,
 * REFUNDING, a not-yet-successful order or a failed HTTP call; anything else gives -1 with subMsg
 * or msg in UnionPayParm.msg. The query methods do not call CheckUserSetting and rely on fields
 * loaded by an earlier Pay_Detail or Return_Detail.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using Vallanor.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using talmenex.Helper;
using System.Linq;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// 联拓支付接口
    /// </summary>
    public class Km_UnionPaylt : Km_UnionPayClass
    {
        public static string UnionType = "LT:联拓支付接口5*Km_UnionPaylt";

        /// <summary>
        /// These four fields are filled by CheckUserSetting; the query methods use whatever values
        /// they already hold.
        /// </summary>
        string appId = "";                //合作方标识 
        string merchantCode = "";      //门店编号
        string md5Key = "";          //密钥
        string baseUrl = "";          //地址

        /// <summary>
        /// Parallel arrays for the settings dialog: label, INI key in section UNIONPAY and input
        /// hint at each index.
        /// </summary>
        public Km_UnionPaylt()//联拓
        {

            str_name = new string[4] { "接口地址", "合作方标识", "门店编号", "签名密钥" };
            str_ini = new string[4] { "lt_url", "lt_appId", "lt_merchantCode", "lt_md5Key" };
            str_Desc = new string[4] { "请填写支付方提供的接口地址，如:https://api.liantuofu.com", "请填写支付方提供的合作方标识（即appId）", "请填写支付方提供的门店编号（即merchantCode）", "请填写支付方提供的签名密钥" };
            funType = "5";
        }

        #region 读取用户配置信息
        /// <summary>
        /// 读取用户配置信息
        /// </summary>
        /// <returns></returns>
        private bool CheckUserSetting()
        {
            //获取INI文件路径 
            string IniFileStr = Application.StartupPath + "\\" + "kmjxc.ini";
            Km_IniFile myIni = new Km_IniFile(IniFileStr);
            baseUrl = myIni.ReadString("UNIONPAY", "lt_url", "");
            appId = myIni.ReadString("UNIONPAY", "lt_appId", "");
            merchantCode = myIni.ReadString("UNIONPAY", "lt_merchantCode", "");
            md5Key = myIni.ReadString("UNIONPAY", "lt_md5Key", "");
            // An empty URL is replaced by the default and written back to the INI file, so the
            // baseUrl test below never fails.
            if (baseUrl == "")
            {
                baseUrl = "https://api.liantuofu.com";
                myIni.WriteString("UNIONPAY", "lt_url", baseUrl);
            }
            // If a credential is missing, the settings dialog opens, but the call still fails; the
            // user repeats the operation after saving.
            if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(merchantCode) || string.IsNullOrEmpty(md5Key) || string.IsNullOrEmpty(baseUrl))
            {
                Km_UnionPayMsgInfo msgDic = new Km_UnionPayMsgInfo(this.UnionPayParm, IniFileStr,
                    str_name, str_ini, "", str_Desc);
                msgDic.ShowDialog();
                UnionPayParm.msg = "请在接口配置完成后重试";
                return false;
            }
            return true;
        }
        #endregion

        #region 消费交易
        public override int Pay_Detail(PayParameter payparm)
        {
            //获取配置信息
            if (!CheckUserSetting())
            {
                return -1;
            }

            Km_UnionPaywayInfo FormInfo = new Km_UnionPaywayInfo("N");
            FormInfo.ShowDialog();
            string ScanCode = FormInfo.Returns.Trim();
            if (ScanCode == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }
            UnionPayParm.PayMemo = GetPayWay(ScanCode);
            // The generated trade number is stored in payparm.OrderNo before sending, so
            // Pay_Search can look the sale up even after a timeout.
            string outTradeNo = NewPayOrderNo(0);
            Dictionary<string, string> dic = new Dictionary<string, string>
            {
                { "appId", appId },
                { "random", CommonHelper.GenRandomNumber(10,true)},
                { "merchantCode", merchantCode },
                { "outTradeNo", outTradeNo },
                { "totalAmount",  this.UnionPayParm.SaleMoney.ToString()},
                { "authCode", ScanCode },
                { "clientIp",  Client_ip},
                { "orderSource", "68" }
            };

            payparm.OrderNo = outTradeNo;
            payparm.PayType = NumPayType.Pay;
            string ResponseStr = "";
            if (!this.PostRequest(baseUrl+ "/open/pay",  dic, out ResponseStr))
            {
                return 0;
            }
            JObject jo = (JObject)JsonConvert.DeserializeObject(ResponseStr);
            // A successful call can still carry an unfinished order. Any orderStatus other than
            // SUCCESS returns 0, so the caller follows up with Pay_Search.
            if (jo["code"].ToString() == "SUCCESS")
            {   //返回成功
                if (jo["orderStatus"].ToString() == "SUCCESS")
                {
                    UnionPayParm.msg = "支付成功";
                    UnionPayParm.CardNo = jo["outTransactionId"].ToString();
                    Km_Log.WriteLog("Pay_Detail 支付成功！", "", null);
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                //子响应码
                if (jo["subCode"]?.ToString() == "USER_PAYING")
                {
                    return 0;
                }
                // The sub-message is preferred because it is more specific; msg is the fallback
                // when subMsg is absent or empty.
                if (!string.IsNullOrEmpty(jo["subMsg"]?.ToString()))
                {
                    UnionPayParm.msg = "支付失败:" + jo["subMsg"].ToString();
                }
                else
                {
                    UnionPayParm.msg = "支付失败:" + jo["msg"].ToString();
                }
                Km_Log.WriteLog("Pay_Detail 支付失败！ " + UnionPayParm.msg, "", null);
                return -1;
            }

        }

        /// <summary>
        /// Looks up the trade saved by Pay_Detail by outTradeNo and applies the same success,
        /// pending and failure rules.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {

            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("appId", appId);
            dic.Add("random", CommonHelper.GenRandomNumber(10, true));
            dic.Add("merchantCode", merchantCode);
            dic.Add("outTradeNo", payparm.OrderNo);
            string ResponseStr = "";
            if (!this.PostRequest(baseUrl + "/open/pay/query", dic, out ResponseStr))
            {
                return 0;
            }
            JObject jo = (JObject)JsonConvert.DeserializeObject(ResponseStr);
            if (jo["code"].ToString() == "SUCCESS")
            {   //返回成功
                if (jo["orderStatus"].ToString() == "SUCCESS")
                {
                    UnionPayParm.msg = "支付成功";
                    UnionPayParm.CardNo = jo["outTransactionId"].ToString();
                    Km_Log.WriteLog("Pay_Search 支付成功！", "", null);
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                //子响应码
                if (jo["subCode"]?.ToString() == "USER_PAYING")
                {
                    return 0;
                }
                if (!string.IsNullOrEmpty(jo["subMsg"]?.ToString()))
                {
                    UnionPayParm.msg = "支付失败:" + jo["subMsg"].ToString();
                }
                else
                {
                    UnionPayParm.msg = "支付失败:" + jo["msg"].ToString();
                }
                Km_Log.WriteLog("Pay_Search 支付失败！ " + UnionPayParm.msg, "", null);
                return -1;
            }
        }
        #endregion

        #region 退货交易
        /// <summary>
        /// Refunds by the gateway transaction ID the user enters, which is the outTransactionId
        /// that a successful payment stored in UnionPayParm.CardNo.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            //获取配置信息
            if (!CheckUserSetting())
            {
                return -1;
            }
            
            Km_UnionPaywayInfo FormInfo = new Km_UnionPaywayInfo("N");
            FormInfo.ShowDialog();
            string outTransactionId = FormInfo.Returns.Trim();
            if (outTransactionId == "")
            {
                UnionPayParm.msg = "取消退款操作！";
                return -1;
            }

            string refundNo = NewPayOrderNo(0);
            // When no cash register number is set, terminalId falls back to "99".
            string cash_register_no = UnionPayParm.CashNo;
            if (string.IsNullOrEmpty(cash_register_no))
            {
                cash_register_no = "99";
            }
            Dictionary<string, string> dic = new Dictionary<string, string>
            {
                { "appId", appId },
                { "random", CommonHelper.GenRandomNumber(10,true)},
                { "merchantCode", merchantCode },
                { "outTransactionId", outTransactionId },
                { "refundNo",  refundNo},
                { "refundAmount", this.UnionPayParm.SaleMoney.ToString() },
                { "terminalId", cash_register_no },
                { "clientIp",  Client_ip}
            };

            // The refund number replaces OrderNo so Return_Search queries this refund.
            payparm.OrderNo = refundNo;
            payparm.PayType = NumPayType.Return;
            string ResponseStr = "";
            if (!this.PostRequest(baseUrl + "/open/refund", dic, out ResponseStr))
            {
                return 0;
            }
            JObject jo = (JObject)JsonConvert.DeserializeObject(ResponseStr);
            // For refunds, code SUCCESS alone counts as done; there is no separate status field
            // check as there is for payments.
            if (jo["code"].ToString() == "SUCCESS")
            {   //返回成功
                UnionPayParm.msg = "退款成功";
                UnionPayParm.CardNo = jo["refundNo"].ToString();
                Km_Log.WriteLog("Return_Detail 退款成功！", "", null);
                return 1;
            }
            else
            {
                //子响应码
                if (jo["subCode"]?.ToString() == "REFUNDING")
                {
                    return 0;
                }
                if (!string.IsNullOrEmpty(jo["subMsg"]?.ToString()))
                {
                    UnionPayParm.msg = "退款失败:" + jo["subMsg"].ToString();
                }
                else
                {
                    UnionPayParm.msg = "退款失败:" + jo["msg"].ToString();
                }
                Km_Log.WriteLog("Return_Detail 退款失败！ " + UnionPayParm.msg, "", null);
                return -1;
            }
        }

        /// <summary>
        /// Queries the refund by the refundNo that Return_Detail saved, with REFUNDING treated as
        /// pending.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {

            Dictionary<string, string> dic = new Dictionary<string, string>();
            dic.Add("appId", appId);
            dic.Add("random", talmenex.Helper.CommonHelper.GenRandomNumber(10, true));
            dic.Add("merchantCode", merchantCode);
            dic.Add("refundNo", payparm.OrderNo);
            string ResponseStr = "";
            if (!this.PostRequest(baseUrl + "/open/refund/query", dic, out ResponseStr))
            {
                return 0;
            }
            JObject jo = (JObject)JsonConvert.DeserializeObject(ResponseStr);
            if (jo["code"].ToString() == "SUCCESS")
            {   //返回成功
                UnionPayParm.msg = "退款成功";
                UnionPayParm.CardNo = jo["refundNo"].ToString();
                Km_Log.WriteLog("Return_Search 退款成功！", "", null);
                return 1;
            }
            else
            {
                //子响应码
                if (jo["subCode"]?.ToString() == "REFUNDING")
                {
                    return 0;
                }
                if (!string.IsNullOrEmpty(jo["subMsg"]?.ToString()))
                {
                    UnionPayParm.msg = "退款失败:" + jo["subMsg"].ToString();
                }
                else
                {
                    UnionPayParm.msg = "退款失败:" + jo["msg"].ToString();
                }
                Km_Log.WriteLog("Return_Search 退款失败！ " + UnionPayParm.msg, "", null);
                return -1;
            }
        }


        #endregion




        #region 其他补充


        /// <summary>
        /// Sorts the keys ordinally, joins them as key=value&amp;, appends key=md5Key and hashes
        /// the result. For example, {b:2, a:1} with key K hashes "a=1&amp;b=2&amp;key=K". Values
        /// are used raw, and sign must not be in the dictionary yet.
        /// </summary>
        private string CreateSign(Dictionary<string, string> dic)
        {
            String[] keys = dic.Keys.ToArray();
            //按字典排序
            Array.Sort(keys, string.CompareOrdinal);
            StringBuilder sb = new StringBuilder();
            foreach (string key in keys)
            {
                var val = dic[key];
                sb.Append(key + "=" + val + "&");
            }
            sb.Append("key=" + md5Key);
            return Md5Helper.GetMD5(sb.ToString(), null);
        }

        /// <summary>
        /// post请求
        /// </summary> 
        /// <param name="url"></param> 
        /// <param name="dic"></param> 
        /// <param name="Msg">处理信息</param> 
        /// <returns></returns> 
        private bool PostRequest(string url, Dictionary<string, string> dic, out string Msg)
        {
            Msg = "";
            // The sign is computed before it is added, so it is not part of its own input. Because
            // sign is added to the caller's dictionary, the same dictionary cannot be posted
            // twice: a second Add would throw.
            string sign = CreateSign(dic);
            dic.Add("sign", sign.ToLower());
            string postDataStr = "";
            // The query string follows the dictionary's insertion order, not the sorted order used
            // for signing, and values are appended unchanged.
            foreach (var item in dic)
            {
                postDataStr += item.Key + "=" + item.Value + "&";
            }

            postDataStr = postDataStr.TrimEnd('&');
            url = url + "?" + postDataStr;
            // All parameters travel in the URL; the content type and body are empty.
            return CommonHelper.HttpByC("POST", url, "", 30000,"", out Msg);
        }

        /// <summary>
        /// 判断是否是小数 
        /// </summary>
        /// <param name="number"></param>
        /// <returns></returns>
        public bool IsDecimal(double number)
        {
            return number - Math.Floor(number) == 0 ? false : true;
        }

        #endregion
    }

}
