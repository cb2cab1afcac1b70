/*
 * Runs payments, refunds and their status queries against a bank payment API. Settings come from
 * the UNIONPAY section of an ini file beside the executable. Pay_Detail and Return_Detail load
 * them first, ask for a scanned code or voucher in a dialog, then send a request; the two search
 * methods reuse the fields those calls loaded. Every request goes through SendHttpRequest, which
 * AES-encrypts the business fields, RSA-signs them and posts a JSON envelope, and every reply is
 * decrypted by GetOrgConent. Each operation returns 1 on success, 0 when the outcome is pending or
 * unknown and a query should follow, and -1 on failure with UnionPayParm.msg set.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Vallanor.Common;
using Newtonsoft.Json.Linq;

using Newtonsoft.Json;
using talmenex._AES;

using talmenex.Helper;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPaynsh5 : Km_UnionPayClass
    {
        /// <summary>
        /// Default base address. CheckUserSetting replaces it with nsh5_url from the ini when that
        /// key exists. That key is not in str_ini, so the settings dialog does not edit it.
        /// </summary>
        private string urlMain = "https://apibank.csrcbank.com";
        /// <summary>
        /// Both CheckUserSetting and the settings dialog read and write this path.
        /// </summary>
        private string IniFileStr = Application.StartupPath + "\\kmjxc.ini";
        private string termId = "";
        private string mchtId = "";
        private string appId = "";
        /// <summary>
        /// The same key encrypts requests in SendHttpRequest and decrypts replies in GetOrgConent.
        /// </summary>
        private string aesKey = "";
        /// <summary>
        /// Path and password of the private key file that SendHttpRequest signs with.
        /// </summary>
        private string priKeyF = "";
        private string priPwd = "";

        /// <summary>
        /// The three arrays are index-aligned: entry i of str_name, str_ini and str_Desc are the
        /// label, ini key and hint for one setting. The ini keys match those that CheckUserSetting
        /// reads.
        /// </summary>
        public Km_UnionPaynsh5()
        {
            str_name = new string[6] { "商户编号", "终端编号", "平台应用编号", "加密密钥", "私钥证书路径", "私钥证书密码" };
            str_ini = new string[6] { "nsh5_mchtId", "nsh5_termId", "nsh5_appId", "nsh5_aeskey", "nsh5_priKeyF", "nsh5_priPwd" };
            str_Desc = new string[6] { "请填写支付方提供的商户编号（mchtId）", "请填写支付方提供的终端编号（termId）", "请填写平台方应用编号（appId）", "请填写支付方提供的商户加密密钥", "请填写支付方提供的私钥证书存在路径，如：C:\\rootPrivate-f139603486.pfx", "请填写私钥证书密码" };
            funType = "5";
        }

        /// <summary>
        /// Reloads all settings from the ini on every call, so edits apply without a restart. If
        /// any of the six is empty, it opens the settings dialog and still returns false. The
        /// current attempt is then abandoned, and the user retries after saving.
        /// </summary>
        private bool CheckUserSetting()
        {
            Km_IniFile ini = new Km_IniFile(IniFileStr);
            mchtId = ini.ReadString("UNIONPAY", "nsh5_mchtId", "");
            termId = ini.ReadString("UNIONPAY", "nsh5_termId", "");
            appId = ini.ReadString("UNIONPAY", "nsh5_appId", "");
            aesKey = ini.ReadString("UNIONPAY", "nsh5_aeskey", "");
            priKeyF = ini.ReadString("UNIONPAY", "nsh5_priKeyF", "");
            priPwd = ini.ReadString("UNIONPAY", "nsh5_priPwd", "");
            urlMain = ini.ReadString("UNIONPAY", "nsh5_url", urlMain);
            if (string.IsNullOrEmpty(mchtId) || string.IsNullOrEmpty(termId) || string.IsNullOrEmpty(appId) || string.IsNullOrEmpty(aesKey)
                || string.IsNullOrEmpty(priKeyF) || string.IsNullOrEmpty(priPwd))
            {
                Km_UnionPayMsgInfo msgInfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                msgInfo.ShowDialog();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sends a single consume request. An empty dialog result counts as a cancel. Timeouts and
        /// the listed in-progress codes return 0, so the caller resolves them through Pay_Search.
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)
        {
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }
            Km_UnionPaywayInfo payway = new Km_UnionPaywayInfo("N");
            payway.ShowDialog();
            string returns = payway.Returns.Trim();
            if (returns == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }
            // GetPayWay turns the scanned code into a pay-way name. For the two QR-wallet names,
            // the QR-consume codes below replace the card defaults.
            UnionPayParm.PayMemo = GetPayWay(returns);
            string txnType = "3001";
            string txnSubType = "300103"; //刷卡默认
            string txnAccType = "000";//默认
            if (UnionPayParm.PayMemo == "微信" || UnionPayParm.PayMemo == "支付宝")
            {
                txnType = "1002";
                txnSubType = "100203";//二维码消费
                txnAccType = "000";
            }

            // The new order id and time are stored in payparm before sending. Pay_Search can then
            // look up this order even if the reply never arrives.
            string txnOrderId = NewPayOrderNo(0);
            string txnOrderTime = DateTime.Now.ToString("yyyyMMddHHmmss");
             Dictionary<string, string> paramAll = new Dictionary<string, string>();
            paramAll.Add("txnType", txnType);
            paramAll.Add("txnSubType", txnSubType);
            paramAll.Add("aesWay", "02");
            paramAll.Add("mchtId", mchtId);
            paramAll.Add("txnOrderId", txnOrderId);//商户订单号
            paramAll.Add("txnOrderTime", txnOrderTime);//订单发送时间
            paramAll.Add("backEndUrl", "");
            paramAll.Add("termId", "00000001");
            // Amount in hundredths, rounded by Convert.ToInt32. A SaleMoney of 12.34 is sent as
            // "1234".
            paramAll.Add("txnOrderAmt", Convert.ToInt32(UnionPayParm.SaleMoney*100).ToString());
            paramAll.Add("txnCcyType", "156");
            paramAll.Add("txnAccType", txnAccType);
            paramAll.Add("txnAuthCode", returns);
            payparm.OrderNo = txnOrderId;
            payparm.PayType = NumPayType.Pay;
            payparm.ext1 = txnOrderTime;
            string retJson = "";
            bool flag = SendHttpRequest(urlMain + "/api/v2/pas/unifiedOrder", paramAll, out retJson);
            if (!flag)
            {
                // A timeout leaves the payment state unknown, so 0 asks for a query instead of
                // reporting failure. Any other send or signing error text goes into the message.
                if (retJson.Contains("PC_ERR_TIMEOUT"))
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "支付请求异常:" + retJson;
                    return -1;
                }
            }
            JObject retData = JsonConvert.DeserializeObject<JObject>(retJson);
            // The outer reply holds an encrypted "data" field, which is decrypted and parsed a
            // second time to reach respCode.
            retData = JsonConvert.DeserializeObject<JObject>(GetOrgConent(retData["data"].ToString()));
            string respCode = retData["respCode"].ToString();
            if (respCode == "0000")
            {
                UnionPayParm.msg = "交易成功";
                // This voucher id is the value that Return_Detail later takes as origVoucherId.
                UnionPayParm.CardNo = retData["voucherId"].ToString();
                Km_Log.WriteLog("Pay_Detail 交易成功！", "");
                return 1;
            }
            else if (respCode == "0002" || respCode == "0011" || respCode == "0012" || respCode == "0020" || respCode == "0021" || respCode == "0022" || respCode == "0045")
            {
                // These codes are not final. Returning 0 keeps the order open for Pay_Search.
                return 0;
            }
            else
            {
                UnionPayParm.msg = "交易失败" + retData["respMsg"]?.ToString();
                Km_Log.WriteLog("Pay_Detail 交易失败！" + UnionPayParm.msg, "");
                return -1;
            }
        }

        /// <summary>
        /// Looks up the order that Pay_Detail stored in payparm. It uses mchtId, appId and the keys
        /// as loaded by the last CheckUserSetting call.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            Dictionary<string, string> paramAll = new Dictionary<string, string>();
            paramAll.Add("txnType", "1009");
            paramAll.Add("txnSubType", "100901");
            paramAll.Add("mchtId", mchtId);
            paramAll.Add("aesWay", "02");
            // The query gets its own fresh order id and time. The original order is named only by
            // the origTxnOrderId and origTxnOrderTime fields below.
            paramAll.Add("txnOrderId", NewPayOrderNo(0));
            paramAll.Add("txnOrderTime", DateTime.Now.ToString("yyyyMMddHHmmss"));
            paramAll.Add("origTxnOrderId", payparm.OrderNo);
            paramAll.Add("origTxnOrderTime", payparm.ext1);

            string retJson = "";
            bool flag = SendHttpRequest(urlMain + "/api/v2/pas/tradeQry", paramAll, out retJson);
            if (!flag)
            {
                // A failed send returns 0 rather than -1, so an unresolved payment stays pending
                // for another query and is not marked failed.
                return 0;
            }
            JObject retData = JsonConvert.DeserializeObject<JObject>(retJson);
            retData = JsonConvert.DeserializeObject<JObject>(GetOrgConent(retData["data"].ToString()));
            string respCode = retData["respCode"].ToString();
            if (respCode == "0000")
            {
                // respCode only says the query itself worked. txnState reports the original
                // payment: "00" is success, the listed states are pending, and any other state
                // fails with origRespMsg.
                string txnState = retData["txnState"].ToString();
                if (txnState == "00")
                {
                    UnionPayParm.msg = "交易成功";
                    UnionPayParm.CardNo = retData["origVoucherId"].ToString();
                    Km_Log.WriteLog("Pay_Search 交易成功！", "");
                    return 1;
                }
                else if (txnState == "10" || txnState == "11" || txnState == "02" || txnState == "12" || txnState == "21" || txnState == "22" || txnState == "45")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "交易失败" + retData["origRespMsg"]?.ToString();
                    Km_Log.WriteLog("Pay_Search 交易失败！" + UnionPayParm.msg, "");
                    return -1; 
                }
            }
            else if (respCode == "0002" || respCode == "0011" || respCode == "0012" || respCode == "0020" || respCode == "0021" || respCode == "0022" || respCode == "0045")
            {
                return 0;
            }
            else
            {
                UnionPayParm.msg = "交易失败" + retData["respMsg"]?.ToString();
                Km_Log.WriteLog("Pay_Search 交易失败！" + UnionPayParm.msg, "");
                return -1;
            }
        }

        /// <summary>
        /// Refunds by voucher id. It has the same settings check, dialog, timeout handling and
        /// response-code rules as Pay_Detail.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }
            Km_UnionPaywayInfo payway = new Km_UnionPaywayInfo("N");
            payway.ShowDialog();
            string returns = payway.Returns.Trim();
            if (returns == "")
            {
                UnionPayParm.msg = "取消退货操作！";
                return -1;
            }
            string txnOrderId = NewPayOrderNo(0);
            string txnOrderTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            Dictionary<string, string> paramAll = new Dictionary<string, string>();
            paramAll.Add("txnType", "1008");
            paramAll.Add("txnSubType", "100801");
            paramAll.Add("aesWay", "02");
            paramAll.Add("mchtId", mchtId);
            paramAll.Add("txnOrderId", txnOrderId);//商户订单号
            paramAll.Add("txnOrderTime", txnOrderTime);//订单发送时间
            paramAll.Add("backEndUrl", "");
            paramAll.Add("termId", "00000001");
            paramAll.Add("txnOrderAmt", Convert.ToInt32(UnionPayParm.SaleMoney * 100).ToString());
            paramAll.Add("txnCcyType", "156");
            paramAll.Add("txnAccType", "000");
            // The dialog input is sent as the voucher of the payment being refunded. The refund
            // amount still comes from SaleMoney.
            paramAll.Add("origVoucherId", returns);
            // Marking this as a Return and storing the new id and time lets Return_Search query
            // this refund.
            payparm.OrderNo = txnOrderId;
            payparm.PayType = NumPayType.Return;
            payparm.ext1 = txnOrderTime;
            string retJson = "";
            bool flag = SendHttpRequest(urlMain + "/api/v2/pas/refundApply", paramAll, out retJson);
            if (!flag)
            {
                if (retJson.Contains("PC_ERR_TIMEOUT"))
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款请求异常:" + retJson;
                    return -1;
                }
            }
            JObject retData = JsonConvert.DeserializeObject<JObject>(retJson);
            retData = JsonConvert.DeserializeObject<JObject>(GetOrgConent(retData["data"].ToString()));
            string respCode = retData["respCode"].ToString();
            if (respCode == "0000")
            {
                UnionPayParm.msg = "退款成功";
                UnionPayParm.CardNo = retData["respTxnSsn"].ToString();
                Km_Log.WriteLog("Return_Detail 退款成功！", "");
                return 1;
            }
            else if (respCode == "0002" || respCode == "0011" || respCode == "0012" || respCode == "0020" || respCode == "0021" || respCode == "0022" || respCode == "0045")
            {
                return 0;
            }
            else
            {
                UnionPayParm.msg = "退款失败" + retData["respMsg"]?.ToString();
                Km_Log.WriteLog("Return_Detail 退款失败！" + UnionPayParm.msg, "");
                return -1;
            }
        }

        /// <summary>
        /// Sends the same query as Pay_Search for the refund stored by Return_Detail, and reports
        /// the result with refund messages.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            Dictionary<string, string> paramAll = new Dictionary<string, string>();
            paramAll.Add("txnType", "1009");
            paramAll.Add("txnSubType", "100901");
            paramAll.Add("mchtId", mchtId);
            paramAll.Add("aesWay", "02");
            paramAll.Add("txnOrderId", NewPayOrderNo(0));
            paramAll.Add("txnOrderTime", DateTime.Now.ToString("yyyyMMddHHmmss"));
            paramAll.Add("origTxnOrderId", payparm.OrderNo);
            paramAll.Add("origTxnOrderTime", payparm.ext1);

            string retJson = "";
            bool flag = SendHttpRequest(urlMain + "/api/v2/pas/tradeQry", paramAll, out retJson);
            if (!flag)
            {
                return 0;
            }
            JObject retData = JsonConvert.DeserializeObject<JObject>(retJson);
            retData = JsonConvert.DeserializeObject<JObject>(GetOrgConent(retData["data"].ToString()));
            string respCode = retData["respCode"].ToString();
            if (respCode == "0000")
            {
                string txnState = retData["txnState"].ToString();
                if (txnState == "00")
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = retData["origVoucherId"].ToString();
                    Km_Log.WriteLog("Return_Search 退款成功！", "");
                    return 1;
                }
                else if (txnState == "10" || txnState == "11" || txnState == "02" || txnState == "12" || txnState == "21" || txnState == "22" || txnState == "45")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款失败" + retData["origRespMsg"]?.ToString();
                    Km_Log.WriteLog("Return_Search 退款失败！" + UnionPayParm.msg, "");
                    return -1;
                }
            }
            else if (respCode == "0002" || respCode == "0011" || respCode == "0012" || respCode == "0020" || respCode == "0021" || respCode == "0022" || respCode == "0045")
            {
                return 0;
            }
            else
            {
                UnionPayParm.msg = "退款失败" + retData["respMsg"]?.ToString();
                Km_Log.WriteLog("Return_Search 退款失败！" + UnionPayParm.msg, "");
                return -1;
            }
        }

        /// <summary>
        /// Adds the common fields, encrypts and signs the body, and posts the envelope. It returns
        /// false with the error text in result when signing or the HTTP call fails.
        /// </summary>
        bool SendHttpRequest(string url, Dictionary<string, string> dic_data, out string result)
        {
            // A 14-digit timestamp followed by 6 random digits, giving a 20-character id that is
            // shared by the inner body and the envelope.
            string requestId = DateTime.Now.ToString("yyyyMMddHHmmss") + CommonHelper.GenRandomNumber(6, true);

            // Dictionary.Add throws if a key already exists. Callers must not include these keys,
            // and the same dictionary cannot be sent twice.
            dic_data.Add("version", "2.0");
            dic_data.Add("appId", appId);
            dic_data.Add("requestId", requestId);

            // The whole business dictionary, including the three common fields, is serialized to
            // JSON and then AES-ECB encrypted to base64 with aesKey.
            string data = Km_UnionAES.AES_EncryptECB_base64(Json.ToJson(dic_data), aesKey);

            string signData;
            // The signature covers the encrypted base64 text, not the plain JSON. On failure
            // signData holds the error text that is passed back to the caller.
            if (!RSAHelperD.SignMD5withRSA(priKeyF, priPwd, data, out signData))
            {
                result = signData;
                return false;
            }
            Dictionary<string, string> dic_RequestParam = new Dictionary<string, string>();
            // The envelope repeats version, appId and requestId in plain form alongside the
            // encrypted data and its signature.
            dic_RequestParam.Add("version", "2.0");
            dic_RequestParam.Add("appId", appId);
            dic_RequestParam.Add("requestId", requestId);
            dic_RequestParam.Add("data", data);
            dic_RequestParam.Add("sign", signData);
            // The result is the raw reply JSON on success, or error text on failure; callers
            // search that text for PC_ERR_TIMEOUT.
            return CommonHelper.HttpByC("POST", url, "application/json", 20000, Json.ToJson(dic_RequestParam), out result);
        }

        /// <summary>
        /// Reverses the request encryption with the same aesKey and logs the decrypted reply before
        /// returning it for parsing.
        /// </summary>
        private string GetOrgConent(string str)
        {
            string data = Km_UnionAES.AES_DecryptECB_base64(str, aesKey);
            Km_Log.WriteLog("解密返回内容:" + data, "");
            return data;
        }


        /// <summary>
        /// The text after the asterisk matches this class's name.
        /// </summary>
        public static string UnionType = "NSH5:常熟农商行收单接口5*Km_UnionPaynsh5";
    }
}
