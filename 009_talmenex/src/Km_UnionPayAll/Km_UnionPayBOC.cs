/*
 * Runs scan-code sales and refunds against a bank payment gateway from the point-of-sale screens.
 * Settings come from the UNIONPAY section of an INI file. Each call builds a parameter dictionary,
 * signs it with the merchant RSA private key using SHA-256, and posts it as a form body.
 * Pay_Detail and Return_Detail call UnionPay_ParmGet first, which loads url, accessNo, mchNo and
 * the private key text into instance fields that createSign and HttpPost later read; Pay_Search
 * and Return_Search do not call it, so they depend on those fields already being loaded by an
 * earlier call. Every operation returns 1 for success, -1 for failure with text in
 * UnionPayParm.msg, or 0 for a pending result that the caller queries again using payparm.OrderNo.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Net;
using System.Web;
using System.Collections;
using talmenex.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Globalization;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// 中国银行广东分行接口
    /// </summary>
    public class Km_UnionPayBOC : Km_UnionPayClass
    {
        /// <summary>
        /// 接口类型
        /// </summary>
        public static string UnionType = "BOC:中国银行广东分行接口*Km_UnionPayBOC";
        /// <summary>
        /// DLL 位置
        /// </summary>
        public static string dllFullPathName = "";
        /// <summary>
        /// 参数INI文件路径
        /// </summary>
        public static string IniFileStr = Environment.CurrentDirectory + "\\kmjxc.ini";
        /// <summary>
        /// Reads the settings file at IniFileStr, which is the working directory at type
        /// initialisation plus kmjxc.ini; every key this class uses lives in the UNIONPAY section.
        /// </summary>
        private Vallanor.Common.Km_IniFile Ini = new Vallanor.Common.Km_IniFile(IniFileStr);
        /// <summary>
        /// Filled by UnionPay_ParmGet or UnionPay_ParmSet; empty until one of them has run.
        /// </summary>
        private string url = string.Empty;
        private string accessNo = string.Empty;
        private string mchNo = string.Empty;
        private string mchPubKey = string.Empty;//商户公钥
        /// <summary>
        /// Holds the key text read from the file named by boc_mchPriKey, not the path itself;
        /// createSign receives this text.
        /// </summary>
        private string mchPriKey = string.Empty;//商户私钥
        private string PubKey = string.Empty;//支付平台公钥

        public Km_UnionPayBOC()
        {
            funType = "5";
            // str_name and str_ini are handed together to the settings dialog and line up by
            // position, so label i describes INI key i; a new setting needs an entry in both
            // arrays at the same index.
            str_name = new string[] { "接口地址", "机构号", "商户号", "商户公钥路径", "商户私钥路径", "支付平台公钥路径" };
            str_ini = new string[] { "boc_url", "boc_accessNo", "boc_mchNo", "boc_mchPubKey", "boc_mchPriKey", "boc_PubKey" };
            str_memo = "";
        }
        /// <summary>
        /// Sale flow: load settings, read the customer's payment code from a dialog, choose a
        /// product by code type, sign and post with transId 100, then map the reply to 1, 0 or -1.
        /// On 0 it stores the order number, pay type and code type in payparm so Pay_Search can
        /// poll.
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)
        {
            if (UnionPay_ParmGet() != 1)
            {
                return -1;
            }
            string authCode = string.Empty;
            Km_UnionPaywayInfo pFrom = new Km_UnionPaywayInfo("N");
            pFrom.ShowDialog();
            authCode = pFrom.Returns.Trim();//付款码

            // An empty string after Trim means the dialog returned nothing, so no request is sent.
            if (authCode == "")
            {
                UnionPayParm.msg = "取消扫码支付操作！";
                return -1;
            }
            //商户流水号生成不能重复
            string requestNo = NewPayOrderNo(1);
            // Amount is sent in integer cents: a SaleMoney of 12.34 becomes 1234. Convert.ToInt32
            // rounds to the nearest integer rather than truncating.
            string ValidAmt = Convert.ToInt32(UnionPayParm.SaleMoney * 100).ToString();

            string codeType = CommonHelper.GetAuthCodeType(authCode);
            string productId = string.Empty;
            // The choice rests on substrings of the code-type text: a text containing 微信 maps to
            // 1062, one containing 支付宝 to 1052, and anything else, including an unrecognised code,
            // to 1222.
            if (codeType.Contains("微信"))
                productId = "1062";
            else if (codeType.Contains("支付宝"))
                productId = "1052";
            else
                productId = "1222";

            var dic = new Dictionary<string, object>()
            {
                {"requestNo",requestNo },
                {"version","V1.0" },
                {"accessNo",accessNo },
                {"transId","100" },
                {"signType","RSA2" },
                {"productId",productId},
                {"mchNo",mchNo},
                {"transDate",DateTime.Now.ToString("yyyyMMdd",DateTimeFormatInfo.InvariantInfo) },
                {"outTransNo",requestNo },
                {"transAmount",ValidAmt },
                {"goodsSubject",requestNo },
                {"notifyUrl","www.notify.example" },
                {"authCode",authCode },
            };
            // Only the 1052 product gets storeId and terminalId, and both are filled with the
            // merchant number.
            if (productId == "1052")
            {
                dic.Add("storeId", mchNo);
                dic.Add("terminalId", mchNo);
            }
            string outData = "";
            // createSign writes the signed form body into outData; its return value is not used
            // here. A signing error throws with a 加签异常 prefix and is not caught in this method.
            createSign(dic, mchPriKey, ref outData);
            //发送请求
            string result = HttpPost(url, outData);
            // "AuthByOper" is the sentinel for failures other than a connection closed during
            // send, so the outcome is handed to CheckOrderOverTime with this request number;
            // "RequestError" is treated as a plain failure.
            if (result == "AuthByOper")
                return CheckOrderOverTime(requestNo, "消费/SALE", "交易发生错误，请手工确认交易结果！", "");
            else if (result == "RequestError")
                return -1;

            try
            {
                // A reply missing resultCode or resultMsg makes ToString run on null, and that
                // exception, like a JSON parse error, is caught by the handler at the end and
                // reported as a parse failure.
                JObject jd = JsonConvert.DeserializeObject<JObject>(result);
                if (jd["returnCode"] != null)
                {
                    // Status is two-level: returnCode must be 0000 before resultCode, the business
                    // outcome, is examined.
                    if (jd["returnCode"].ToString().ToUpper() != "0000")
                    {
                        UnionPayParm.msg = "交易失败，接口返回信息：[" + jd["returnCode"].ToString() + "]" + jd["returnMsg"].ToString();
                        Km_Log.WriteLog("boc.Pay_Detail " + UnionPayParm.msg);
                        return -1;
                    }
                    string resultCode = jd["resultCode"].ToString().ToUpper();
                    if (resultCode == "0000")
                    {
                        UnionPayParm.msg = "消费成功";
                        UnionPayParm.CardNo = requestNo;
                        UnionPayParm.PayMemo = codeType;
                        Km_Log.WriteLog("boc.Pay_Detail 消费成功！ 交易单号:" + UnionPayParm.CardNo);
                        return 1;
                    }
                    else if (resultCode == "0051" || resultCode == "0099" || resultCode == "9997" || resultCode == "P000")
                    {
                        payparm.OrderNo = requestNo;
                        payparm.PayType = NumPayType.Pay;
                        payparm.CodeType = codeType;
                        return 0;
                    }
                    else
                    {
                        UnionPayParm.msg = "交易失败! 接口返回信息：[" + resultCode + "]" + jd["resultMsg"].ToString() + "";
                        if (jd["resultSubMsg"] != null)
                        {
                            UnionPayParm.msg += " 描述明细：" + jd["resultSubMsg"].ToString();
                        }
                        Km_Log.WriteLog("boc.Pay_Detail " + UnionPayParm.msg);
                        return -1;
                    }
                }
                else
                {
                    UnionPayParm.msg = "交易失败! 交易结果返回异常";
                    Km_Log.WriteLog("boc.Pay_Detail " + UnionPayParm.msg);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                UnionPayParm.msg = "交易结果解析异常:" + ex.Message;
                Km_Log.WriteLog("boc.Pay_Detail " + UnionPayParm.msg);
                return -1;
            }
        }
        /// <summary>
        /// Polls a pending sale by the outTransNo saved in payparm.OrderNo, using transId 101 and a
        /// fresh requestNo on each call. oriTransDate is today's date, not a stored one.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            string requestNo = NewPayOrderNo(1);
            var dic = new Dictionary<string, object>()
            {
                {"requestNo",requestNo },
                {"version","V1.0" },
                {"accessNo",accessNo },
                {"transId","101" },
                {"signType","RSA2" },
                {"mchNo",mchNo},
                {"oriTransDate", DateTime.Now.ToString("yyyyMMdd", DateTimeFormatInfo.InvariantInfo)},
                {"oriOutTransNo",payparm.OrderNo },
            };
            string outData = "";
            createSign(dic, mchPriKey, ref outData);
            //发送请求
            string result = HttpPost(url, outData);
            // Both transport sentinels return 0 here, so a network problem during polling keeps
            // the order pending instead of failing it.
            if (result == "AuthByOper" || result == "RequestError")
                return 0;

            try
            {
                JObject jd = JsonConvert.DeserializeObject<JObject>(result);
                if (jd["returnCode"] != null)
                {
                    if (jd["returnCode"].ToString().ToUpper() != "0000")
                    {
                        UnionPayParm.msg = "交易失败，接口返回信息：[" + jd["returnCode"].ToString() + "]" + jd["returnMsg"].ToString();
                        Km_Log.WriteLog("boc.Pay_Search " + UnionPayParm.msg);
                        return -1;
                    }
                    string orderState = jd["orderState"].ToString().ToUpper();
                    // The order state, not resultCode, decides the result: PAIED or FINISHED is
                    // success, PAYING is pending, and every other state fails.
                    if (orderState == "PAIED" || orderState == "FINISHED")
                    {
                        UnionPayParm.msg = "消费成功";
                        // CardNo and PayMemo come from the order number and code type that
                        // Pay_Detail stored in payparm when it returned 0.
                        UnionPayParm.CardNo = payparm.OrderNo;
                        UnionPayParm.PayMemo = payparm.CodeType;
                        Km_Log.WriteLog("boc.Pay_Search 消费成功！ 交易单号:" + UnionPayParm.CardNo);
                        return 1;
                    }
                    else if (orderState == "PAYING")
                    {
                        return 0;
                    }
                    else
                    {
                        UnionPayParm.msg = "交易失败! 接口返回信息：[" + orderState + "]" + jd["resultMsg"].ToString() + "";
                        if (jd["resultSubMsg"] != null)
                        {
                            UnionPayParm.msg += " 描述明细：" + jd["resultSubMsg"].ToString();
                        }
                        Km_Log.WriteLog("boc.Pay_Search " + UnionPayParm.msg);
                        return -1;
                    }
                }
                else
                {
                    UnionPayParm.msg = "交易失败! 交易结果返回异常";
                    Km_Log.WriteLog("boc.Pay_Search " + UnionPayParm.msg);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                UnionPayParm.msg = "交易结果解析异常:" + ex.Message;
                Km_Log.WriteLog("boc.Pay_Search " + UnionPayParm.msg);
                return -1;
            }
        }
        /// <summary>
        /// Refund flow with transId 102. The operator enters the original order number and original
        /// date in one dialog, and the refund amount is the current SaleMoney in cents. On a
        /// pending reply payparm.OrderNo becomes the refund's own request number for Return_Search.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            if (UnionPay_ParmGet() != 1)
            {
                return -1;
            }

            string orgSerialNo = string.Empty;
            string orgAuthId = string.Empty;
            UnionPayParm.RetType = "退货";
            // The dialog is pre-filled with "/" plus today's date, so the date half defaults to
            // the current day in yyyyMMdd form.
            Km_UnionRetMemoBankForm_new pFrom = new Km_UnionRetMemoBankForm_new(UnionPayParm, "原交易订单号_20/原订单日期_8", "/" + DateTime.Now.ToString("yyyyMMdd", DateTimeFormatInfo.InvariantInfo));
            pFrom.ShowDialog();
            orgSerialNo = pFrom.OrgSerialNo;//原交易订单号
            orgAuthId = pFrom.OrgAuthId;//原订单日期
            // Only a Returns value of "1" continues; any other value counts as cancellation.
            if (pFrom.Returns != "1")
            {
                UnionPayParm.msg = "取消退货操作";
                return -1;
            }

            string requestNo = NewPayOrderNo(1);
            // Same cents conversion as the sale: 50.00 becomes 5000.
            string ValidAmt = Convert.ToInt32(UnionPayParm.SaleMoney * 100).ToString();
            var dic = new Dictionary<string, object>()
            {
                {"requestNo",requestNo },
                {"version","V1.0" },
                {"accessNo",accessNo },
                {"transId","102" },
                {"signType","RSA2" },
                {"mchNo",mchNo},
                {"transDate",DateTime.Now.ToString("yyyyMMdd",DateTimeFormatInfo.InvariantInfo) },
                {"outTransNo",requestNo },
                {"oriTransDate",orgAuthId },
                {"oriOutTransNo",orgSerialNo },
                {"transAmount",ValidAmt },
                {"refundReason","正常退货" },
                {"notifyUrl","www.notify.example" },
            };
            string outData = "";
            createSign(dic, mchPriKey, ref outData);
            //发送请求
            string result = HttpPost(url, outData);
            // Same sentinel handling as the sale, with the refund's request number passed to
            // CheckOrderOverTime.
            if (result == "AuthByOper")
                return CheckOrderOverTime(requestNo, "退货/RETURN", "交易发生错误，请手工确认交易结果！", "");
            else if (result == "RequestError")
                return -1;

            try
            {
                JObject jd = JsonConvert.DeserializeObject<JObject>(result);
                if (jd["returnCode"] != null)
                {
                    if (jd["returnCode"].ToString().ToUpper() != "0000")
                    {
                        UnionPayParm.msg = "交易失败，接口返回信息：[" + jd["returnCode"].ToString() + "]" + jd["returnMsg"].ToString();
                        Km_Log.WriteLog("boc.Return_Detail " + UnionPayParm.msg);
                        return -1;
                    }
                    string resultCode = jd["resultCode"].ToString().ToUpper();
                    if (resultCode == "0000")
                    {
                        UnionPayParm.msg = "退货成功";
                        Km_Log.WriteLog("boc.Return_Detail 退货成功！");
                        return 1;
                    }
                    else if (resultCode == "0051" || resultCode == "0099" || resultCode == "9997" || resultCode == "P000")
                    {
                        // OrderNo now holds this refund's outTransNo, not the original sale
                        // number, and Return_Search queries with it.
                        payparm.OrderNo = requestNo;
                        payparm.PayType = NumPayType.Return;
                        return 0;
                    }
                    else
                    {
                        UnionPayParm.msg = "交易失败! 接口返回信息：[" + resultCode + "]" + jd["resultMsg"].ToString() + "";
                        if (jd["resultSubMsg"] != null)
                        {
                            UnionPayParm.msg += " 描述明细：" + jd["resultSubMsg"].ToString();
                        }
                        Km_Log.WriteLog("boc.Return_Detail " + UnionPayParm.msg);
                        return -1;
                    }
                }
                else
                {
                    UnionPayParm.msg = "交易失败! 交易结果返回异常";
                    Km_Log.WriteLog("boc.Return_Detail " + UnionPayParm.msg);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                UnionPayParm.msg = "交易结果解析异常:" + ex.Message;
                Km_Log.WriteLog("boc.Return_Detail " + UnionPayParm.msg);
                return -1;
            }
        }
        /// <summary>
        /// Polls a pending refund with the same transId 101 query as Pay_Search, keyed by the
        /// refund's own outTransNo from payparm.OrderNo; it uses the same success and pending
        /// states as Pay_Search.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            string requestNo = NewPayOrderNo(1);
            var dic = new Dictionary<string, object>()
            {
                {"requestNo",requestNo },
                {"version","V1.0" },
                {"accessNo",accessNo },
                {"transId","101" },
                {"signType","RSA2" },
                {"mchNo",mchNo},
                {"oriTransDate", DateTime.Now.ToString("yyyyMMdd", DateTimeFormatInfo.InvariantInfo)},
                {"oriOutTransNo",payparm.OrderNo },
            };
            string outData = "";
            createSign(dic, mchPriKey, ref outData);
            //发送请求
            string result = HttpPost(url, outData);
            // As in Pay_Search, a transport failure keeps the refund pending with 0.
            if (result == "AuthByOper" || result == "RequestError")
                return 0;
            try
            {
                JObject jd = JsonConvert.DeserializeObject<JObject>(result);
                if (jd["returnCode"] != null)
                {
                    if (jd["returnCode"].ToString().ToUpper() != "0000")
                    {
                        UnionPayParm.msg = "交易失败，接口返回信息：[" + jd["returnCode"].ToString() + "]" + jd["returnMsg"].ToString();
                        Km_Log.WriteLog("boc.Return_Search " + UnionPayParm.msg);
                        return -1;
                    }
                    string orderState = jd["orderState"].ToString().ToUpper();
                    if (orderState == "PAIED" || orderState == "FINISHED")
                    {
                        UnionPayParm.msg = "退货成功";
                        Km_Log.WriteLog("boc.Return_Search 退货成功！");
                        return 1;
                    }
                    else if (orderState == "PAYING")
                    {
                        return 0;
                    }
                    else
                    {
                        UnionPayParm.msg = "交易失败! 接口返回信息：[" + orderState + "]" + jd["resultMsg"].ToString() + "";
                        if (jd["resultSubMsg"] != null)
                        {
                            UnionPayParm.msg += " 描述明细：" + jd["resultSubMsg"].ToString();
                        }
                        Km_Log.WriteLog("boc.Return_Search " + UnionPayParm.msg);
                        return -1;
                    }
                }
                else
                {
                    UnionPayParm.msg = "交易失败! 交易结果返回异常";
                    Km_Log.WriteLog("boc.Return_Search " + UnionPayParm.msg);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                UnionPayParm.msg = "交易结果解析异常:" + ex.Message;
                Km_Log.WriteLog("boc.Return_Search " + UnionPayParm.msg);
                return -1;
            }
        }

        /// <summary>
        /// 取参数 并校验参数
        /// </summary>
        /// <returns></returns>
        public int UnionPay_ParmGet()
        {
            //初始化对象
            string mchPriKeyPath = "";
            // All six values must be non-empty. If any is missing, the settings dialog opens once,
            // the values are re-read, and a second gap returns -1.
            url = Ini.ReadString("UNIONPAY", "boc_url", "");
            accessNo = Ini.ReadString("UNIONPAY", "boc_accessNo", "");
            mchNo = Ini.ReadString("UNIONPAY", "boc_mchNo", "");
            mchPubKey = Ini.ReadString("UNIONPAY", "boc_mchPubKey", "");
            mchPriKeyPath = Ini.ReadString("UNIONPAY", "boc_mchPriKey", "");
            PubKey = Ini.ReadString("UNIONPAY", "boc_PubKey", "");
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(accessNo) || string.IsNullOrEmpty(mchNo)
                || string.IsNullOrEmpty(mchPubKey) || string.IsNullOrEmpty(mchPriKeyPath) || string.IsNullOrEmpty(PubKey))
            {
                Km_UnionPayMsgInfo Msg = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", null);
                Msg.ShowDialog();
                url = Ini.ReadString("UNIONPAY", "boc_url", "");
                accessNo = Ini.ReadString("UNIONPAY", "boc_accessNo", "");
                mchNo = Ini.ReadString("UNIONPAY", "boc_mchNo", "");
                mchPubKey = Ini.ReadString("UNIONPAY", "boc_mchPubKey", "");
                mchPriKeyPath = Ini.ReadString("UNIONPAY", "boc_mchPriKey", "");
                PubKey = Ini.ReadString("UNIONPAY", "boc_PubKey", "");
                if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(accessNo) || string.IsNullOrEmpty(mchNo)
                    || string.IsNullOrEmpty(mchPubKey) || string.IsNullOrEmpty(mchPriKeyPath) || string.IsNullOrEmpty(PubKey))
                {
                    UnionPayParm.msg = "取参数异常：参数不能为空！";
                    return -1;
                }
            }
            if (url.Length > 0 && url.Substring(url.Length - 1, 1) == "/")
            {
                url = url.Substring(0, url.Length - 1);
            }
            // Only the private key path is checked on disk; the two public-key values are checked
            // only for being non-empty.
            if (!File.Exists(mchPriKeyPath))
            {
                UnionPayParm.msg = "请将私钥文件放到此目录下 :" + mchPriKeyPath + "!";
                return -1;
            }
            mchPriKey = File.ReadAllText(mchPriKeyPath);
            return 1;
        }
        /// <summary>
        /// 通过窗体设置参数
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns></returns>
        public override int UnionPay_ParmSet(Km_UnionPayParm auo_param)
        {
            // Always shows the settings dialog for auo_param and then re-reads and validates the
            // INI values, loading the private key text on success. Unlike UnionPay_ParmGet it does
            // not trim a trailing slash from url, and its error text goes to UnionPayParm.msg.
            string mchPriKeyPath = "";
            Km_UnionPayMsgInfo Msg = new Km_UnionPayMsgInfo(auo_param, IniFileStr, str_name, str_ini, "", null);
            Msg.ShowDialog();
            url = Ini.ReadString("UNIONPAY", "boc_url", "");
            accessNo = Ini.ReadString("UNIONPAY", "boc_accessNo", "");
            mchNo = Ini.ReadString("UNIONPAY", "boc_mchNo", "");
            mchPubKey = Ini.ReadString("UNIONPAY", "boc_mchPubKey", "");
            mchPriKeyPath = Ini.ReadString("UNIONPAY", "boc_mchPriKey", "");
            PubKey = Ini.ReadString("UNIONPAY", "boc_PubKey", "");
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(accessNo) || string.IsNullOrEmpty(mchNo)
                || string.IsNullOrEmpty(mchPubKey) || string.IsNullOrEmpty(mchPriKeyPath) || string.IsNullOrEmpty(PubKey))
            {
                UnionPayParm.msg = "参数不能为空！";
                return -1;
            }
            else
            {
                if (!File.Exists(mchPriKeyPath))
                {
                    UnionPayParm.msg = "请将私钥文件放到此目录下 :" + mchPriKeyPath + "!";
                    return -1;
                }
                mchPriKey = File.ReadAllText(mchPriKeyPath);
            }
            return 1;
        }

        /// <summary>
        /// 生成签名
        /// </summary>
        /// <param name="parameter">请求参数</param>
        /// <returns>Base64签名</returns>
        public string createSign(IDictionary parameter, string key, ref string formData)
        {
            //进行签名
            string mysign = string.Empty;
            // Any failure in building or signing, including a bad key, is rethrown as a new
            // Exception with the 加签异常 prefix.
            try
            {
                StringBuilder sb = new StringBuilder();
                // Sorting the keys makes the signed string independent of dictionary insertion
                // order, so accessNo comes before authCode and mchNo.
                ArrayList akeys = new ArrayList(parameter.Keys);
                akeys.Sort();//将参数按照Ascll码从小到大排序
                foreach (string k in akeys)
                {
                    // Every value these dictionaries hold is a string. A non-string value would
                    // fail this cast, while null or empty values and a key named "sign" are left
                    // out: {mchNo="M1", accessNo="A1", authCode=""} gives "accessNo=A1&mchNo=M1".
                    string v = (string)parameter[k];
                    if ((v != null) && (!"".Equals(v)) && (!"sign".Equals(k)))
                    {
                        sb.Append(k + "=" + v + "&");
                    }
                }
                // Values are joined without URL-encoding, and this same string is both signed and
                // sent as the body.
                string signStr = sb.ToString().TrimEnd('&');
                //获取商户私钥
                string privateKeyText = PayUtils.RSAPrivateKeyJava2DotNet(RsaKeyHelper.KeyClear(key));
                using (RSACryptoServiceProvider rsaCSP = new RSACryptoServiceProvider())
                {
                    rsaCSP.FromXmlString(privateKeyText);
                    byte[] inputBytes = Encoding.UTF8.GetBytes(signStr);
                    SHA256CryptoServiceProvider hashAlgorithm = new SHA256CryptoServiceProvider();
                    // SignData with a SHA-256 hash object produces a PKCS#1 v1.5 signature; a
                    // 2048-bit key gives 256 bytes, or 344 Base64 characters.
                    byte[] rsaByte = rsaCSP.SignData(inputBytes, hashAlgorithm);
                    // The Base64 signature is URL-encoded because + / = would otherwise be misread
                    // in a form body. formData then becomes the sorted string plus "&signature="
                    // and this encoded value.
                    mysign = HttpUtility.UrlEncode(Convert.ToBase64String(rsaByte));
                }
                //拼出正文
                formData = signStr + "&signature=" + mysign;

                return mysign;
            }
            catch (Exception ex)
            {
                throw new Exception("加签异常:" + ex.Message);
            }
        }

        #region Http请求相关

        /// <summary>
        /// The boc_postusec key is read on every request, so changing it takes effect without
        /// reloading settings. "1" selects CommonHelper.HttpByC, and any other value selects
        /// HttpWebRequest.
        /// </summary>
        private string HttpPost(string _url, string postData)
        {
            string resData;
            if (Ini.ReadString("UNIONPAY", "boc_postusec", "") == "1")
                resData = Post(_url, postData);
            else
                resData = createRequest(_url, postData);
            return resData;
        }
        private string Post(string _url, string postData)
        {
            string returnData = "";
            // Any false result from HttpByC becomes "AuthByOper", so this path never returns
            // "RequestError".
            var b = CommonHelper.HttpByC("POST", _url, "application/x-www-form-urlencoded;charset=utf-8", 30000, postData, out returnData);
            if (!b)
                return "AuthByOper";

            return returnData;
        }
        /// <summary>
        /// 提交请求
        /// </summary>
        /// <param name="_url"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        private string createRequest(string _url, string data)
        {
            // Both the request and, at the end, the response body are written to the log.
            Km_Log.WriteLog(string.Format("请求发起 Url:{0}   \n Indata-->{1}", _url, data));
            string resData = "";
            try
            {
                // ServicePointManager.SecurityProtocol is process-wide, so this setting also
                // applies to every later request made in the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(_url);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/x-www-form-urlencoded;charset=utf-8";
                // ContentLength is the UTF-8 byte count, not the character count, so it matches
                // the bytes written for Chinese values such as refundReason.
                httpWebRequest.ContentLength = Encoding.UTF8.GetByteCount(data);
                byte[] buffer = Encoding.UTF8.GetBytes(data);
                httpWebRequest.GetRequestStream().Write(buffer, 0, buffer.Length);

                // GetResponse throws WebException for non-success HTTP statuses as well as network
                // errors, so those cases go to the catch below.
                HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                StreamReader myStreamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8, true, 1024);
                resData = myStreamReader.ReadToEnd();
                myStreamReader.Close();
                httpWebResponse.Close();
                httpWebRequest.Abort();
            }
            catch (WebException e)
            {
                // Matches the framework's message text in both Chinese and English. Only a
                // connection closed during send yields "RequestError"; timeouts, HTTP errors and
                // every other WebException yield "AuthByOper". Exceptions that are not
                // WebException propagate to the caller.
                if (e.Message.ToString().Contains("基础连接已经关闭: 发送时发生错误")
                    || e.Message.ToString().Contains("The underlying connection was closed: An unexpected error occurred on a send"))
                {
                    UnionPayParm.msg = "【" + Km_UnionCommon.km_payfun.PayStrParm.GmcTypeName + "】交易请求的域名[" + _url + "]连接异常!";
                    Km_Log.WriteLog("WebException:" + UnionPayParm.msg + "\n" + e.ToString());

                    return "RequestError";
                }
                else
                {
                    UnionPayParm.msg = "请求异常";
                    Km_Log.WriteLog("WebException:" + UnionPayParm.msg + "\n" + e.ToString());

                    return "AuthByOper";
                }
            }
            // Logs the raw response before the calling method parses it.
            Km_Log.WriteLog("请求结果:" + resData);
            return resData;
        }

        #endregion


    }
}
