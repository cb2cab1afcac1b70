/*
 * Runs barcode sale, sale query and refund requests against an HTTP gateway whose URL, merchant
 * data and keys come from the UNIONPAY section of kmjxc.ini. CheckSetting loads those values into
 * instance fields before a sale or refund, and Pay_Search and PostData reuse them. A query on an
 * instance therefore depends on an earlier CheckSetting call on that same instance. PostData wraps
 * each body with an RSA signature and certId and posts it. The callers unwrap respBody and map its
 * Code to 1 for success, 0 for pending and -1 for failure.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPayfd1 : Km_UnionPayClass
    {
        /// <summary>
        /// Default base URL; CheckSetting replaces it with fd1_url, and request paths are appended
        /// to it.
        /// </summary>
        string urlBase = "https://pos.richdian.com";
        string mchtNo = "";
        string mchtName = "";
        string certId = "";
        private string pubKey = "";
        /// <summary>
        /// The key PostData signs every request body with.
        /// </summary>
        private string priKey = "";
        
        public Km_UnionPayfd1()
        {
            // Labels, ini keys and hint texts are matched by position when the settings dialog is
            // built.
            this.str_name = new string[]{"接口地址", "商户编号", "商户名称", "公钥编号", "平台公钥", "商户私钥"};
            this.str_ini = new string[]{"fd1_url", "fd1_mchtNo", "fd1_mchtName", "fd1_certId", "fd1_pubKey", "fd1_priKey", "rc_certPwd", "rc_priKey"};
            this.str_Desc = new string[]{"请填写支付方提供的接口地址,如：https://pos.richdian.com", "请填写支付方提供的商户编号（mchtNo）", "请填写支付方提供的商户名称（mchtName）", "请填写支付方提供的公钥编号（certId）", "请填写支付方提供的平台公钥", "请填写支付方提供的商户私钥"};
            this.funType = "5";
        }

        bool CheckSetting()
        {
            // Reads the ini file from the application's startup folder.
            string filename = System.Windows.Forms.Application.StartupPath + "\\kmjxc.ini";
            Vallanor.Common.Km_IniFile Ini = new Vallanor.Common.Km_IniFile(filename);
            urlBase = Ini.ReadString("UNIONPAY", "fd1_url", "");
            mchtNo = Ini.ReadString("UNIONPAY", "fd1_mchtNo", "");
            mchtName = Ini.ReadString("UNIONPAY", "fd1_mchtName", "");
            certId = Ini.ReadString("UNIONPAY", "fd1_certId", "");
            pubKey = Ini.ReadString("UNIONPAY", "fd1_pubKey", "");
            priKey = Ini.ReadString("UNIONPAY", "fd1_priKey", "");
            // These five values are required. If any is empty, the settings dialog opens and the
            // method returns false even after the user saves, so the operation has to be started
            // again.
            if (String.IsNullOrEmpty(urlBase) ||
                String.IsNullOrEmpty(mchtNo) ||
                String.IsNullOrEmpty(mchtName) ||
                String.IsNullOrEmpty(certId) ||
                String.IsNullOrEmpty(pubKey))
            {
                string[] names = this.str_name;
                string[] inis = this.str_ini;
                Km_UnionPayMsgInfo Msg = new Km_UnionPayMsgInfo(UnionPayParm, filename, names, inis, "", this.str_Desc);
                Msg.ShowDialog();
                UnionPayParm.msg = "请在设置好银联参数后再试";
                return false;
            }
            return true;
        }

        /// <summary>
        /// 消费
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Detail(PayParameter payparm)
        {
            if(!CheckSetting()) return -1;
            // A code already present in UnionPayParm skips the scan dialog.
            string AuthCode = UnionPayParm.AuthCode;
            if (string.IsNullOrEmpty(AuthCode))
            {
                Km_UnionPaywayInfo km_UnionPaywayInfo = new Km_UnionPaywayInfo("N");
                km_UnionPaywayInfo.ShowDialog();
                AuthCode = km_UnionPaywayInfo.Returns.Trim();
            }
            if (string.IsNullOrEmpty(AuthCode))
            {
                this.UnionPayParm.msg = "取消支付操作";
                return -1;
            }
            string outTranNo = NewPayOrderNo(0);
            Dictionary<string, string> body = new Dictionary<string, string>();
            body.Add("mchtNo", mchtNo);
            body.Add("mchtName", mchtName);
            body.Add("qrNo", AuthCode);
            body.Add("termIp", Client_ip);
            // Amount in the smallest unit, e.g. SaleMoney 12.5 becomes "1250".
            body.Add("transAmt", (this.UnionPayParm.SaleMoney*100).ToString());
            body.Add("commField6", "订单号:"+outTranNo);
            body.Add("outTranNo", outTranNo);
            body.Add("outTranDt", DateTime.Now.ToString("yyyyMMdd"));
            body.Add("certId", certId);
            string url = urlBase + "/barcode/passiveScan";
            // Set before posting so that a 0 return still leaves the order number and type for
            // Pay_Search.
            payparm.OrderNo = outTranNo;
            payparm.PayType = NumPayType.Pay;
            string result;
            if (!PostData(url, body, out result)) 
            {
                // Only a timeout (text containing "操作超时") counts as pending. Any other transport error fails
                // the payment.
                if (result.Contains("操作超时"))
                {
                    return 0;
                }
                this.UnionPayParm.msg = "支付发生异常:" + result;
                return -1;
            }
            JObject resJson = JsonConvert.DeserializeObject<JObject>(result);
            // respBody is parsed a second time; this works whether it arrives as a JSON string or
            // as a nested object, since ToString yields JSON text in both cases. A reply without
            // respBody or Code throws out of this method.
            resJson = JsonConvert.DeserializeObject<JObject>(resJson["respBody"].ToString());
            string Resp = resJson["Code"].ToString();
            // "000000" means success and "111111" means pending; any other code fails with the
            // gateway's msg.
            if (Resp == "000000")
            {
                this.UnionPayParm.msg = "支付成功";
                this.UnionPayParm.CardNo = resJson["orderNo"].ToString();
                Km_Log.WriteLog("Pay_Detail 支付成功！ 交易单号:" + this.UnionPayParm.CardNo, "", null);
                return 1;
            }
            else if (Resp == "111111")
            {
                return 0;
            }
            this.UnionPayParm.msg = "支付失败:" + resJson["msg"].ToString();
            Km_Log.WriteLog("Pay_Detail 支付失败！ " + this.UnionPayParm.msg, "", null);
            return -1;
        }

        /// <summary>
        /// 消费交易查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Search(PayParameter payparm)
        {
            // No CheckSetting call here: mchtNo, certId, urlBase and priKey are the values loaded
            // earlier on this instance.
            Dictionary<string, string> body = new Dictionary<string, string>();
            body.Add("outTranNo", payparm.OrderNo);
            body.Add("mchtNo", mchtNo);
            body.Add("transType", "1");
            body.Add("certId", certId);
            string url = urlBase + "/barcode/transQuery";
            string result;
            if (!PostData(url, body, out result))
            {
                // Any transport failure, not only a timeout, keeps the sale pending so the query
                // can be tried again.
                return 0;
            }
            JObject resJson = JsonConvert.DeserializeObject<JObject>(result);
            resJson = JsonConvert.DeserializeObject<JObject>(resJson["respBody"].ToString());
            string Resp = resJson["Code"].ToString();
            if (Resp == "000000")
            {
                this.UnionPayParm.msg = "支付成功";
                this.UnionPayParm.CardNo = resJson["orderNo"].ToString();
                Km_Log.WriteLog("Pay_Search 支付成功！ 交易单号:" + this.UnionPayParm.CardNo, "", null);
                return 1;
            }
            else if (Resp == "111111")
            {
                return 0;
            }
            this.UnionPayParm.msg = "支付失败:" + resJson["msg"].ToString();
            Km_Log.WriteLog("Pay_Search 支付失败！ " + this.UnionPayParm.msg, "", null);
            return -1;
        }

        /// <summary>
        /// 退款
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Detail(PayParameter payparm)
        {
            if (!CheckSetting()) return -1;
            string AuthCode = UnionPayParm.AuthCode;
            if (string.IsNullOrEmpty(AuthCode))
            {
                Km_UnionPaywayInfo km_UnionPaywayInfo = new Km_UnionPaywayInfo("N");
                km_UnionPaywayInfo.ShowDialog();
                AuthCode = km_UnionPaywayInfo.Returns.Trim();
            }
            if (string.IsNullOrEmpty(AuthCode))
            {
                this.UnionPayParm.msg = "取消退款操作";
                return -1;
            }
            string outTranNo = NewPayOrderNo(0);
            Dictionary<string, string> body = new Dictionary<string, string>();
            body.Add("transAmt", (this.UnionPayParm.SaleMoney*100).ToString());
            // orgOutTranNo is the original sale's outTranNo, taken from UnionPayParm or the
            // dialog; outTranNo is the new refund number.
            body.Add("orgOutTranNo", AuthCode);
            body.Add("mchtNo", mchtNo);
            body.Add("termIp", Client_ip);
            body.Add("outTranNo", outTranNo);
            body.Add("outTranDt", DateTime.Now.ToString("yyyyMMdd"));
            body.Add("certId", certId);
            string url = urlBase + "/barcode/returnGoods";
            payparm.OrderNo = outTranNo;
            payparm.PayType = NumPayType.Return;
            string result;
            if (!PostData(url, body, out result))
            {
                if (result.Contains("操作超时"))
                {
                    return 0;
                }
                this.UnionPayParm.msg = "退款发生异常:" + result;
                return -1;
            }
            JObject resJson = JsonConvert.DeserializeObject<JObject>(result);
            resJson = JsonConvert.DeserializeObject<JObject>(resJson["respBody"].ToString());
            string Resp = resJson["Code"].ToString();
            if (Resp == "000000")
            {
                this.UnionPayParm.msg = "退款成功";
                // The gateway's refundOrderNo is stored as the refund's transaction number.
                this.UnionPayParm.CardNo = resJson["refundOrderNo"].ToString();
                Km_Log.WriteLog("Return_Detail 退款成功！ 交易单号:" + this.UnionPayParm.CardNo, "", null);
                return 1;
            }
            else if (Resp == "111111")
            {
                return 0;
            }
            this.UnionPayParm.msg = "退款失败:" + resJson["msg"].ToString();
            Km_Log.WriteLog("Return_Detail 退款失败！ " + this.UnionPayParm.msg, "", null);
            return -1;
        }

        private bool PostData(string url, Dictionary<string, string> dicBody, out string result)
        {
            string jsonBody = Json.ToJson(dicBody);
            // The signature covers the exact JSON text of dicBody, and that same dictionary is
            // embedded under requestBody. Both serialize in insertion order, so adding or moving a
            // field changes what is signed.
            string signRsa = talmenex.Helper.RSAHelperB.CreateSignRSA2(priKey, jsonBody);
            Dictionary<string, string> dicSign = new Dictionary<string, string>();
            dicSign.Add("sign", signRsa);
            dicSign.Add("certId", certId);
            // Envelope shape: {"requestBody": body, "Signature": {"sign", "certId"}}.
            var bodyStr = Json.ToJson(new Dictionary<string, object>
            {
                { "requestBody", dicBody },
                { "Signature", dicSign }
            });
            // Returns whether the POST succeeded. result carries either the reply or the error
            // text, and the callers search that text for the timeout message.
            return talmenex.Helper.CommonHelper.HttpByC("POST", url, "", 20000, bodyStr, out result);
        }
    }
}
