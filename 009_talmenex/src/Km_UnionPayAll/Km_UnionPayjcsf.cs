/*
 * Provides a scan-code payment channel on top of Km_UnionPayClass, covering sale, sale query,
 * refund and refund query against an HTTP JSON API. The base URL, merchant number, app id,
 * terminal id and MD5 key all come from the UNIONPAY section of kmjxc.ini. Each method reads those
 * settings and builds a JObject. It signs the fields added so far with Md5Helper, appends the sign
 * and posts the JSON with ClassDoPost. Results are 1 for success, 0 for still pending and -1 for
 * failure, with the text left in UnionPayParm.msg. A pending sale or refund stores its order
 * number in payparm, and a pending sale also stores its wayCode there; Pay_Search and
 * Return_Search read these values back.
 */
using System;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using talmenex.Helper;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPayjcsf : Km_UnionPayClass
    {
        /// <summary>
        /// Same path that Ini reads. It is handed to the settings dialog so that it works on the
        /// file these methods read.
        /// </summary>
        public string IniFileStr = Application.StartupPath + "\\kmjxc.ini";
        Vallanor.Common.Km_IniFile Ini = new Vallanor.Common.Km_IniFile(Application.StartupPath + "\\kmjxc.ini");

        /// <summary>
        /// The three arrays are parallel: index i of str_name, str_ini and str_Desc describe one
        /// setting, and the str_ini entries are the keys passed to ReadString below.
        /// </summary>
        public Km_UnionPayjcsf()
            : base()
        {
            str_name = new string[] { "请求地址", "商户号", "应用id", "终端id", "md5密钥" };
            str_ini = new string[] { "url", "mchNo", "appId", "termId", "md5key" };
            funType = "5";
            //提示文字 
            str_Desc = new string[] { "请填写银行方的域名地址,如：https://dev.jucaishangfu.com", "请填写银行方提供的商户号,如:MCH_XXXXXXXXXX", "请填写银行方提供的应用id,如:MCH_XXXXXXXXXX", "请填写银行方提供的终端id,默认:88888888", "请填写银行方提供的md5密钥,如:YOUR_MD5_KEY" };
        }

        //扫码消费
        public override int Pay_Detail(PayParameter payparm)
        {
            string auth_code = "";
            string wayCode = "";
            // The order number is generated before any dialog, so it exists even if the sale is
            // later cancelled.
            var url = Ini.ReadString("UNIONPAY", "url", "");
            var mchNo = Ini.ReadString("UNIONPAY", "mchNo", "");
            var appId = Ini.ReadString("UNIONPAY", "appId", "");
            var mchOrderNo = NewPayOrderNo(0);
            var md5Key = Ini.ReadString("UNIONPAY", "md5key", "");
            var termId = Ini.ReadString("UNIONPAY", "termId", "88888888");

            // termId defaults to 88888888 when the key is absent, so it is empty here only when
            // stored as an empty value.
            if (url == "" || mchNo == "" || appId == "" || md5Key == "" || termId == "")
            {
                // A non-empty ReTurn from the dialog ends the sale with that text as the message.
                // Otherwise every setting is read again, because the dialog was given the same
                // file path and key names.
                Km_UnionPayMsgInfo frm = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                frm.ShowDialog();
                if (frm.ReTurn != "")
                {
                    UnionPayParm.msg = frm.ReTurn;
                    return -1;
                }
                url = Ini.ReadString("UNIONPAY", "url", "");
                mchNo = Ini.ReadString("UNIONPAY", "mchNo", "");
                appId = Ini.ReadString("UNIONPAY", "appId", "");
                md5Key = Ini.ReadString("UNIONPAY", "md5key", "");
                termId = Ini.ReadString("UNIONPAY", "termId", "88888888");
            }

            Km_UnionPaywayInfo fm = new Km_UnionPaywayInfo("W");
            fm.ShowDialog();
            auth_code = fm.Returns;
            if (auth_code == "") { UnionPayParm.msg = "取消扫码支付消费操作！"; return -1; }
            // The card type is chosen from the first two digits of the scanned code. For example,
            // a code starting with 13 falls in 10–19 and becomes WECHAT, and one starting with 28
            // falls in 25–30 and becomes ALIPAY. Anything else is sent as UNIONPAY. PayMemo
            // records the matching display name.
            if (auth_code.Substring(0, 2) == "25" || auth_code.Substring(0, 2) == "26" || auth_code.Substring(0, 2) == "27" || auth_code.Substring(0, 2) == "28" || auth_code.Substring(0, 2) == "29" || auth_code.Substring(0, 2) == "30") { wayCode = "ALIPAY"; UnionPayParm.PayMemo = "支付宝"; }
            else if (auth_code.Substring(0, 2) == "10" || auth_code.Substring(0, 2) == "11" || auth_code.Substring(0, 2) == "12" || auth_code.Substring(0, 2) == "13" || auth_code.Substring(0, 2) == "14" || auth_code.Substring(0, 2) == "15" || auth_code.Substring(0, 2) == "16" || auth_code.Substring(0, 2) == "17" || auth_code.Substring(0, 2) == "18" || auth_code.Substring(0, 2) == "19") { wayCode = "WECHAT"; UnionPayParm.PayMemo = "微信"; }
            else { wayCode = "UNIONPAY"; UnionPayParm.PayMemo = "银联二维码"; }

            url = url.TrimEnd('/') + "/pay/api/1.0/b2cUnifiedOrder";
            Km_Log.WriteLog("消费 地址 ==> " + url);
            var jobj = new JObject();               //定义JSON对象
            jobj.Add("termId", termId);       //添加元素
            jobj.Add("mchNo", mchNo);
            jobj.Add("appId", appId);
            jobj.Add("mchOrderNo", mchOrderNo);
            jobj.Add("clientIp", Client_ip); //获取本机IP
            jobj.Add("subject", "扫码支付");
            jobj.Add("authCode", auth_code);
            // The sale amount is multiplied by 100, so 12.5 becomes the numeric value 1250 before
            // ToString turns it into text.
            jobj.Add("amount", (UnionPayParm.SaleMoney * 100).ToString());
            jobj.Add("businessSource", "A005");

            // The sign is computed before the sign field is added, so it covers only the business
            // fields. Adding sign earlier would include it in its own input.
            var Sign = Md5Helper.CreateSignMd5(jobj, md5Key).ToLower();  //生成签名字符串
            Km_Log.WriteLog("消费 签名数据：" + Sign);

            jobj.Add("sign", Sign);                               //签名字符串
            string result = Json.ToJson(jobj);                    //生成JSON字符串
            Km_Log.WriteLog("消费 传入参数：" + result);

            try
            {
                string retMsg = ClassDoPost(url, result, "application/json", "application/json", 20);
                Km_Log.WriteLog("消费 银行返回：" + retMsg);

                JObject obj, dataobj;
                obj = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(retMsg);
                var code = obj["code"].ToString();
                var msg = obj["msg"].ToString();
                Km_Log.WriteLog("消费 返回码:" + code + " 结果描述：" + msg + ";");
                // A failure is declared only when the code is not 200 and the raw text has no
                // "data" key. A non-200 reply that does carry data falls through to the branch
                // below.
                if (code != "200" && !retMsg.Contains("\"data\""))
                {
                    UnionPayParm.msg = "消费失败：" + code + ";错误描述：" + msg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                else
                {
                    // A non-200 code in this branch is parsed with ToInt. Only the six listed
                    // codes mark the sale as pending (0), with PayType, OrderNo and ext1 filled in
                    // for Pay_Search. Any other code, or one that is not numeric and so parses to
                    // 0, returns -1.
                    if (code == "200")
                    {
                        UnionPayParm.msg = "消费成功";
                        UnionPayParm.CardNo = mchOrderNo;
                        Km_Log.WriteLog(" 消费成功！");
                        return 1;
                    }
                    else { if (ToInt(code) == 30010 || ToInt(code) == 10002 || ToInt(code) == 9999 || ToInt(code) == 10001 || ToInt(code) == 2001 || ToInt(code) == 2002) { payparm.PayType = NumPayType.Pay; payparm.OrderNo = mchOrderNo; payparm.ext1 = wayCode; return 0; } else { UnionPayParm.msg = "消费失败！" + code + " 错误描述：" + msg; return -1; } }
                }
            }
            catch (Exception ex)
            {
                // Any exception in posting or parsing is treated as an unknown outcome rather than
                // a failure. PayType is set to Pay, and CheckOrderOverTime decides the return
                // value using a message that tells the operator to confirm manually.
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                var Msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + mchOrderNo;
                payparm.PayType = NumPayType.Pay;
                return CheckOrderOverTime(mchOrderNo, payparm, Msg);
            }
        }

        //扫码查询
        public override int Pay_Search(PayParameter payparm)
        {
            // No settings dialog runs here, so missing settings go into the request as empty
            // values.
            var url = Ini.ReadString("UNIONPAY", "url", "");
            var mchNo = Ini.ReadString("UNIONPAY", "mchNo", "");
            var appId = Ini.ReadString("UNIONPAY", "appId", "");
            var md5Key = Ini.ReadString("UNIONPAY", "md5key", "");
            var termId = Ini.ReadString("UNIONPAY", "termId", "88888888");

            url = url.TrimEnd('/') + "/pay/api/1.0/queryOrder";
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询 地址 ==> " + url);
            var jobj = new JObject();               //定义JSON对象
            jobj.Add("termId", termId);       //添加元素
            jobj.Add("mchNo", mchNo);
            jobj.Add("appId", appId);
            jobj.Add("mchOrderNo", payparm.OrderNo);
            jobj.Add("wayCode", payparm.ext1);

            var Sign = Md5Helper.CreateSignMd5(jobj, md5Key).ToLower();  //生成签名字符串
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询 签名数据：" + Sign);

            jobj.Add("sign", Sign);                               //签名字符串
            string result = Json.ToJson(jobj);                    //生成JSON字符串
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询 传入参数：" + result);

            try
            {
                string retMsg = ClassDoPost(url, result, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询 银行返回：" + retMsg);

                JObject obj, dataobj;
                obj = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(retMsg);
                var code = obj["code"].ToString();
                var msg = obj["msg"].ToString();
                // This uses the same failure test as the sale. In the other branch, data is parsed
                // again as its own JObject to read transStat.
                if (code != "200" && !retMsg.Contains("\"data\""))
                {
                    UnionPayParm.msg = "消费失败：" + code + ";错误描述：" + msg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                else
                {
                    dataobj = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(obj["data"].ToString());
                    var transStat = dataobj["transStat"].ToString();
                    Km_Log.WriteLog("第" + payparm.TryCount + "次查询 返回状态:" + transStat + "结果描述：" + msg + ";");
                    // SUCCESS returns 1, and USERPAYING returns 0 so that the query can be
                    // repeated. Every other status returns -1. PAYERROR, NOTPAY, CLOSED and REFUND
                    // are given readable text, and an unknown status also reads as failure.
                    if (transStat == "SUCCESS")
                    {
                        UnionPayParm.msg = "消费成功";
                        UnionPayParm.CardNo = payparm.OrderNo;
                        Km_Log.WriteLog(" 消费成功！");
                        return 1;
                    }
                    else
                    {
                        if (transStat == "USERPAYING") { return 0; }
                        else
                        {
                            msg = transStat == "PAYERROR" ? "失败" : transStat == "NOTPAY" ? "未支付" : transStat == "CLOSED" ? "已关闭" : transStat == "REFUND" ? "已退款" : "失败";
                            UnionPayParm.msg = "消费失败！订单支付状态:" + transStat + "错误描述：" + msg; return -1;

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // As in the sale, a query exception passes PayType Pay and the stored OrderNo to
                // CheckOrderOverTime instead of returning -1.
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                var Msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + payparm.OrderNo;
                payparm.PayType = NumPayType.Pay;
                return CheckOrderOverTime(payparm.OrderNo, payparm, Msg);
            }
        }

        //扫码退款
        public override int Return_Detail(PayParameter payparm)
        {
            var url = Ini.ReadString("UNIONPAY", "url", "");
            var mchNo = Ini.ReadString("UNIONPAY", "mchNo", "");
            var appId = Ini.ReadString("UNIONPAY", "appId", "");
            // A new number is generated for the refund itself. The original payment number comes
            // from the dialog and is sent separately as refundOrderNo.
            var refundOrderNo = NewPayOrderNo(0);
            var md5Key = Ini.ReadString("UNIONPAY", "md5key", "");
            var termId = Ini.ReadString("UNIONPAY", "termId", "88888888");

            if (url == "" || mchNo == "" || appId == "" || md5Key == "" || termId == "")
            {
                Km_UnionPayMsgInfo framew = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                framew.ShowDialog();
                if (framew.ReTurn != "")
                {
                    UnionPayParm.msg = framew.ReTurn;
                    return -1;
                }
                url = Ini.ReadString("UNIONPAY", "url", "");
                mchNo = Ini.ReadString("UNIONPAY", "mchNo", "");
                appId = Ini.ReadString("UNIONPAY", "appId", "");
                md5Key = Ini.ReadString("UNIONPAY", "md5key", "");
                termId = Ini.ReadString("UNIONPAY", "termId", "88888888");
            }

            // RetType is 退货 while the refund dialog is open and is cleared only after the dialog
            // returns a value. An empty Returns cancels the refund.
            UnionPayParm.RetType = "退货";
            Km_UnionRetMemoBankFormQCT fm = new Km_UnionRetMemoBankFormQCT(UnionPayParm, "支付订单号_30/");
            fm.ShowDialog();
            if (fm.Returns == "") { UnionPayParm.msg = "取消扫码支付退款操作！"; return -1; }
            UnionPayParm.RetType = "";
            var wayCode = fm.Param4;
            var orderNo = fm.Param1;
            // The dialog's Param4 selects the wayCode: wx gives WECHAT, zfb gives ALIPAY, and any
            // other value, including empty, gives UNIONPAY.
            var wayCodes = wayCode == "wx" ? "WECHAT" : wayCode == "zfb" ? "ALIPAY" : "UNIONPAY";

            url = url.TrimEnd('/') + "/pay/api/1.0/refund";
            Km_Log.WriteLog("退款 地址 ==> " + url);
            var jobj = new JObject();               //定义JSON对象
            jobj.Add("termId", termId);       //添加元素
            jobj.Add("mchNo", mchNo);
            jobj.Add("appId", appId);
            jobj.Add("mchOrderNo", refundOrderNo);
            jobj.Add("clientIp", CommonHelper.GetIPAddress());  //获取本机IP
            jobj.Add("subject", "退款");
            jobj.Add("wayCode", wayCodes);
            jobj.Add("refundOrderNo", orderNo);
            // amount and refundAmt both take the current SaleMoney scaled by 100, so the request
            // asks to refund exactly that sum.
            jobj.Add("amount", (UnionPayParm.SaleMoney * 100).ToString());
            jobj.Add("refundAmt", (UnionPayParm.SaleMoney * 100).ToString());

            var Sign = Md5Helper.CreateSignMd5(jobj, md5Key).ToLower();  //生成签名字符串
            Km_Log.WriteLog("退款 签名数据：" + Sign);

            jobj.Add("sign", Sign);                               //签名字符串
            string result = Json.ToJson(jobj);                    //生成JSON字符串
            Km_Log.WriteLog("退款 传入参数：" + result);

            try
            {
                string retMsg = ClassDoPost(url, result, "application/json", "application/json", 20);
                Km_Log.WriteLog("退款 银行返回：" + retMsg);

                JObject obj, dataobj;
                obj = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(retMsg);
                var code = obj["code"].ToString();
                var msg = obj["msg"].ToString();
                Km_Log.WriteLog("退款 返回码:" + code + " 结果描述：" + msg + ";");
                // Failure is tested the same way as in the sale. A 200 reply records the new
                // refund number in CardNo.
                if (code != "200" && !retMsg.Contains("\"data\""))
                {
                    UnionPayParm.msg = "退款失败：" + code + ";错误描述：" + msg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                else
                {
                    // On a non-200 code that is among the six listed codes, the refund is left
                    // pending. OrderNo is set to the generated refund number, which Return_Search
                    // then queries.
                    if (code == "200")
                    {
                        UnionPayParm.msg = "退款成功";
                        UnionPayParm.CardNo = refundOrderNo;
                        Km_Log.WriteLog("退款成功！");
                        return 1;
                    }
                    else { if (ToInt(code) == 30010 || ToInt(code) == 10002 || ToInt(code) == 9999 || ToInt(code) == 10001 || ToInt(code) == 2001 || ToInt(code) == 2002) { payparm.PayType = NumPayType.Return; payparm.OrderNo = refundOrderNo; return 0; } else { UnionPayParm.msg = "退款失败！" + code + " 错误描述：" + msg; return -1; } }
                }
            }
            catch (Exception ex)
            {
                // Exceptions mark PayType as Return, so CheckOrderOverTime handles the generated
                // refund number as a refund.
                Km_Log.WriteLog("退款 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                var Msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + refundOrderNo;
                payparm.PayType = NumPayType.Return;
                return CheckOrderOverTime(refundOrderNo, payparm, Msg);
            }
        }

        //扫码退款查询
        public override int Return_Search(PayParameter payparm)
        {
            var url = Ini.ReadString("UNIONPAY", "url", "");
            var mchNo = Ini.ReadString("UNIONPAY", "mchNo", "");
            var appId = Ini.ReadString("UNIONPAY", "appId", "");
            var md5Key = Ini.ReadString("UNIONPAY", "md5key", "");
            var termId = Ini.ReadString("UNIONPAY", "termId", "88888888");

            url = url.TrimEnd('/') + "/pay/api/1.0/refundQuery";
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询 地址 ==> " + url);
            var jobj = new JObject();               //定义JSON对象
            jobj.Add("termId", termId);       //添加元素
            jobj.Add("mchNo", mchNo);
            jobj.Add("appId", appId);
            jobj.Add("mchOrderNo", payparm.OrderNo);

            var Sign = Md5Helper.CreateSignMd5(jobj, md5Key).ToLower();  //生成签名字符串
            Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 签名数据：" + Sign);

            jobj.Add("sign", Sign);                               //签名字符串
            string result = Json.ToJson(jobj);                    //生成JSON字符串
            Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 传入参数：" + result);

            try
            {
                string retMsg = ClassDoPost(url, result, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 银行返回：" + retMsg);

                JObject obj, dataobj;
                obj = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(retMsg);
                var code = obj["code"].ToString();
                var msg = obj["msg"].ToString();
                if (code != "200" && !retMsg.Contains("\"data\""))
                {
                    UnionPayParm.msg = "退款失败：" + code + ";错误描述：" + msg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                else
                {
                    dataobj = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(obj["data"].ToString());
                    var transStat = dataobj["transStat"].ToString();
                    Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 返回码:" + transStat + "结果描述：" + msg + ";");
                    // Only SUCCESS returns 1 and only PAYERROR returns -1. Every other status,
                    // including unknown ones, returns 0 so the refund stays pending. This differs
                    // from Pay_Search, where only USERPAYING is pending.
                    if (transStat == "SUCCESS")
                    {
                        UnionPayParm.msg = "退款成功";
                        UnionPayParm.CardNo = payparm.OrderNo;
                        Km_Log.WriteLog(" 退款成功！");
                        return 1;
                    }
                    else
                    {
                        if (transStat == "PAYERROR") { UnionPayParm.msg = "退款失败！交易状态:" + transStat + "错误描述：退款失败"; return -1; }
                        else { return 0; }
                    }
                }
            }
            catch (Exception ex)
            {
                // As in the other methods, an exception hands the outcome to CheckOrderOverTime
                // with PayType Return.
                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
                var Msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + payparm.OrderNo;
                payparm.PayType = NumPayType.Return;
                return CheckOrderOverTime(payparm.OrderNo, payparm, Msg);
            }
        }

        /// <summary>
        /// Turns any non-numeric text, such as an empty code, into 0, which matches none of the
        /// pending codes the callers test, so those callers report failure.
        /// </summary>
        private int ToInt(string obj)
        {
            int Num = 0;
            if (!int.TryParse(obj, out Num))
            {
                Num = 0;
            }
            return Num;
        }
        //定义通道类型
        public static string UnionType = "JCSF:巨彩商服API接口5*Km_UnionPayjcsf";
    }
}
