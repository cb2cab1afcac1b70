/*
 * Runs scan-to-pay sale, sale query, refund and refund query for one bank's aggregated payment
 * channel, as an override set of Km_UnionPayClass. Every operation reads the UNIONPAY section of
 * kmjxc.ini, puts the request fields in a dictionary, signs them with SM2 in CreateSM2Sign, adds
 * the signature as cert_sign, posts the JSON and maps error_code and pay_status to a result: 1
 * success, -1 failure, 0 pending. A pending sale or refund stores its own customer_serial_no in
 * payparm.OrderNo. The matching search method then sends that value as orig_customer_serial_no, so
 * a search needs the same payparm that the detail call filled. On an exception, the detail methods
 * hand off to CheckOrderOverTime and the search methods return 2.
 */
using Km = Vallanor;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using System.Windows.Forms;


namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// The constructor fills the inherited settings arrays that the settings form uses; the four
    /// operation overrides share the Ini reader and the private signer.
    /// </summary>
    public class Km_UnionPayczyh : Km_UnionPayClass
    {
        /// <summary>
        /// IniFileStr is handed to the settings form, and Ini reads the same file, so values the
        /// form saves there are found when the settings are read again after the dialog.
        /// </summary>
        public string IniFileStr = @Application.StartupPath + "\\kmjxc.ini";
        Km.Common.Km_IniFile Ini = new Km.Common.Km_IniFile(@Application.StartupPath + "\\kmjxc.ini");

        /// <summary>
        /// Static channel descriptor; the part after '*' is this class's own name, so keep the two
        /// in step if the class is renamed.
        /// </summary>
        public static string UnionType = "CZYH:沧州银行聚合支付5" + "*Km_UnionPayczyh";

        public Km_UnionPayczyh()
        {
            // str_name, str_ini and str_Desc are parallel: the same index in each describes one
            // setting, e.g. index 1 pairs the label 商户号 with ini key branch_code and its hint
            // text. Keep their order and length matched, since all three go to Km_UnionPayMsgInfo
            // together.
            str_name = new string[] { "请求域名", "商户号", "终端号", "sm2私钥" };
            str_ini = new string[] { "url", "branch_code", "terminal_code", "prikey" };
            funType = "5";

            str_Desc = new string[]{
                 "请填写银行方的域名地址,如：https://pay.example/pay/dev",
                 "请填写银行方提供的商户号,如:0000000000000000",
                 "请填写银行方提供的终端号,如:0000000000000000",
                 "请填写银行方提供的sm2私钥,如:YOUR_SM2_PRIVATE_KEY",
             };
            AcceptFlag = true;
        }

        /// <summary>
        /// 消费
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Detail(PayParameter payparm)
        {
            // latitude and longitude fall back to fixed defaults and are left out of the
            // missing-settings check below, so the form is never opened for them.
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string branch_code = Ini.ReadString("UNIONPAY", "branch_code", "");
            string terminal_code = Ini.ReadString("UNIONPAY", "terminal_code", "");
            string prikey = Ini.ReadString("UNIONPAY", "prikey", "");
            string latitude = Ini.ReadString("UNIONPAY", "latitude", "106.123456");
            string longitude = Ini.ReadString("UNIONPAY", "longitude", "43.123456");

            // Each request, including each query, gets a fresh serial from NewPayOrderNo(0) and a
            // 14-digit local timestamp from the yyyyMMddHHmmss pattern.
            string customer_serial_no = "" + NewPayOrderNo(0);
            string customer_date_time = "" + DateTime.Now.ToString("yyyyMMddHHmmss");

            string returnStr = "";
            System.Collections.Generic.Dictionary<string, object> strsign = null;
            string cert_sign = "";
            string strRequest = "";
            // Missing settings open the settings form. Execution carries on only if the form
            // returns an empty ReTurn, and the values are then reread from the ini file.
            if (url == "" || branch_code == "" || terminal_code == "" || prikey == "")
            {
                // The form gets the labels, ini keys, hints and file path so it can write the four
                // required values back to kmjxc.ini.
                Km_UnionPayMsgInfo frm_msginfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                frm_msginfo.ShowDialog();
                if (frm_msginfo.ReTurn != "")
                {
                    UnionPayParm.msg = frm_msginfo.ReTurn;
                    return -1;
                }
                // Only the four required keys are read again; latitude and longitude keep the
                // values read above.
                url = Ini.ReadString("UNIONPAY", "url", "");
                branch_code = Ini.ReadString("UNIONPAY", "branch_code", "");
                terminal_code = Ini.ReadString("UNIONPAY", "terminal_code", "");
                prikey = Ini.ReadString("UNIONPAY", "prikey", "");
            }

            string AuthCode="";
            // In "W" mode the form returns the scanned payment code in Returns; an empty string
            // means the cashier cancelled, and nothing is sent.
            Km_UnionPaywayInfo frm_payinfo = new Km_UnionPaywayInfo("W");
            frm_payinfo.ShowDialog();
            AuthCode = frm_payinfo.Returns;
            if (AuthCode == "")
            {
                UnionPayParm.msg = "取消扫码支付消费操作！";
                return -1;
            }

            // TrimEnd means a configured url with or without a trailing slash yields one path,
            // e.g. ".../pay/" and ".../pay" both become ".../pay/trade.pay".
            url = url.TrimEnd('/') + "/trade.pay";
            Km_Log.WriteLog("消费 地址 ==> " + url);
            // Every entry added before CreateSM2Sign goes into the signed string, so a new request
            // field must be added before signing. cert_sign is added after signing and so stays
            // outside the signed data.
            strsign = new System.Collections.Generic.Dictionary<string, object>();
            strsign.Add("customer_serial_no", customer_serial_no);
            strsign.Add("customer_date_time", customer_date_time);
            strsign.Add("branch_code", branch_code);
            strsign.Add("terminal_code", terminal_code);
            strsign.Add("goods_desc", "扫码支付");
            // The amount comes from the inherited UnionPayParm, not from the payparm argument, and
            // is sent as the string form of SaleMoney.
            strsign.Add("trade_amount", "" + UnionPayParm.SaleMoney);
            strsign.Add("auth_code", AuthCode); 
            strsign.Add("pay_source", "1");
            strsign.Add("latitude", "" + latitude);
            strsign.Add("longitude", "" + longitude);
            // If signing throws, CreateSM2Sign returns an empty string and this request is still
            // built and posted with an empty cert_sign.
            cert_sign = CreateSM2Sign(prikey, strsign);
            Km_Log.WriteLog("消费 签名数据：" + cert_sign);
            strsign.Add("cert_sign", cert_sign);
            strRequest = Json.ToJson(strsign);
            Km_Log.WriteLog("消费 传入参数：" + strRequest);
            try
            {
                returnStr = ClassDoPost(url, strRequest, "application/json", "application/json", 20);
                Km_Log.WriteLog("消费 银行返回：" + returnStr);
                // A network error, a body that isn't JSON, or a missing error_code or error_info
                // key all end in the catch below. For a missing key, the JObject indexer gives
                // null, and ToString on it throws.
                JObject returnDatajs = JsonConvert.DeserializeObject<JObject>(returnStr);
                string error_code = returnDatajs["error_code"].ToString();
                string error_info = returnDatajs["error_info"].ToString();
                Km_Log.WriteLog("消费 返回码:" + error_code + " 结果描述：" + error_info + ";");

                // Only the code "0TE110001000" lets processing go on; any other code ends the sale
                // at once with -1, and both code and info go into msg.
                if (error_code != "0TE110001000")
                {
                    UnionPayParm.msg = "消费失败：" + error_code + ";错误描述：" + error_info;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                // CardNo takes the bank's trad_serial_no before pay_status is checked, so it is
                // set even when the status then reports failure. Refunds ask for this bank serial.
                UnionPayParm.CardNo = returnDatajs["trad_serial_no"].ToString();
                string pay_status = returnDatajs["pay_status"].ToString();
                // pay_status "1" maps to 1 and "2" maps to -1; any other value, including a
                // missing key that throws, goes to the pending or exception path.
                if (pay_status == "1")
                {
                    UnionPayParm.msg = "消费成功";
                    Km_Log.WriteLog(" 消费成功！");
                    return 1;
                }
                else if (pay_status == "2")
                {
                    UnionPayParm.msg = "消费失败：" + pay_status + ";错误描述：" + error_info;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                else
                {
                    //wait
                    payparm.PayType = NumPayType.Pay;
                    // Pending: the serial of this sale request is kept so Pay_Search can query it
                    // as orig_customer_serial_no, and PayType marks it as a sale.
                    payparm.OrderNo = customer_serial_no;
                    return 0;
                }

            }
            catch (Exception ee)
            {
                // The outcome is unknown here, so the serial and the exception text go into the
                // manual-confirmation message. Whatever CheckOrderOverTime returns is passed back
                // unchanged.
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + ee.Message.ToString() + ";走人工确认");
                string strmsg = "银联交易结果获取异常，请人工确认交易结果!" + "\n" + ee.Message + "\n银联交易凭证号：" + customer_serial_no;
                payparm.PayType = NumPayType.Pay;
                return CheckOrderOverTime(customer_serial_no, payparm, strmsg);
            }
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Search(PayParameter payparm)
        {
            // A query reads the same settings but never opens the settings form, so empty values
            // are signed and sent as they are.
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string branch_code = Ini.ReadString("UNIONPAY", "branch_code", "");
            string terminal_code = Ini.ReadString("UNIONPAY", "terminal_code", "");
            string prikey = Ini.ReadString("UNIONPAY", "prikey", "");
            string latitude = Ini.ReadString("UNIONPAY", "latitude", "106.123456");
            string longitude = Ini.ReadString("UNIONPAY", "longitude", "43.123456");

            // The query has its own new serial; the transaction being asked about is named only by
            // payparm.OrderNo in orig_customer_serial_no below.
            string customer_serial_no = "" + NewPayOrderNo(0);
            string customer_date_time = "" + DateTime.Now.ToString("yyyyMMddHHmmss");

            url = url.TrimEnd('/') + "/trade.single_serial_query";
            // TryCount appears only in log text here; this method does not change it.
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询 地址 ==> " + url);

            System.Collections.Generic.Dictionary<string, object> strsign = new System.Collections.Generic.Dictionary<string, object>();
            strsign.Add("customer_serial_no", customer_serial_no);
            strsign.Add("customer_date_time", customer_date_time);
            strsign.Add("branch_code", branch_code);
            strsign.Add("terminal_code", terminal_code);
            strsign.Add("orig_customer_serial_no", payparm.OrderNo);
            strsign.Add("pay_source", "1");
            strsign.Add("latitude", latitude);
            strsign.Add("longitude", longitude);

            // The same order applies as in the sale: sign every field first, then add cert_sign.
            string cert_sign = CreateSM2Sign(prikey, strsign);
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询 签名数据：" + cert_sign);
            strsign.Add("cert_sign", cert_sign);

            string strRequest = Json.ToJson(strsign);
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询 传入参数：" + strRequest);

            try
            {
                string returnStr = ClassDoPost(url, strRequest, "application/json", "application/json", 20);

                Km_Log.WriteLog("第" + payparm.TryCount + "次查询 银行返回：" + returnStr);
                JObject returnDatajs = JsonConvert.DeserializeObject<JObject>(returnStr);
                string error_code = returnDatajs["error_code"].ToString();
                string error_info = returnDatajs["error_info"].ToString();
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询 返回码:" + error_code + " 结果描述：" + error_info + ";");

                // A non-success error_code ends this query with -1, and the status of the original
                // sale is then left unresolved by this call.
                if (error_code != "0TE110001000")
                {
                    UnionPayParm.msg = "消费失败：" + error_code + ";错误描述：" + error_info;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }

                // Unlike Pay_Detail, the query leaves CardNo untouched and reads only pay_status
                // for the result.
                string pay_status = returnDatajs["pay_status"].ToString();
                if (pay_status == "1")
                {
                    UnionPayParm.msg = "消费成功";
                    Km_Log.WriteLog(" 消费成功！");
                    return 1;
                }
                else if (pay_status == "2")
                {
                    UnionPayParm.msg = "消费失败：" + pay_status + ";错误描述：" + error_info;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                else
                {
                    //wait
                    return 0;
                }
            }
            catch (Exception ee)
            {
                // A failed or unreadable query returns 2 instead of going through
                // CheckOrderOverTime, and PayType is set to Pay for the caller.
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询 返回数据异常:" + ee.Message.ToString() + ";走人工确认");
                payparm.PayType = NumPayType.Pay;
                return 2;
            }
        }

        /// <summary>
        /// 退款
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Detail(PayParameter payparm)
        {
            // trad_serial_no is the original sale's bank serial, entered through the form below;
            // the refund is linked to the sale by this value alone.
            string trad_serial_no = "";
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string branch_code = Ini.ReadString("UNIONPAY", "branch_code", "");
            string terminal_code = Ini.ReadString("UNIONPAY", "terminal_code", "");
            string prikey = Ini.ReadString("UNIONPAY", "prikey", "");
            string latitude = Ini.ReadString("UNIONPAY", "latitude", "106.123456");
            string longitude = Ini.ReadString("UNIONPAY", "longitude", "43.123456");

            string customer_serial_no = "" + NewPayOrderNo(0);
            string customer_date_time = "" + DateTime.Now.ToString("yyyyMMddHHmmss");

            string returnStr = "";
            System.Collections.Generic.Dictionary<string, object> strsign = null;
            string cert_sign = "";
            string strRequest = "";
            // The check and form flow match the sale: a non-empty ReTurn aborts with -1, and
            // otherwise the four required keys are read again.
            if (url == "" || branch_code == "" || terminal_code == "" || prikey == "")
            {
                Km_UnionPayMsgInfo frm_msginfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                frm_msginfo.ShowDialog();
                if (frm_msginfo.ReTurn != "")
                {
                    UnionPayParm.msg = frm_msginfo.ReTurn;
                    return -1;
                }
                url = Ini.ReadString("UNIONPAY", "url", "");
                branch_code = Ini.ReadString("UNIONPAY", "branch_code", "");
                terminal_code = Ini.ReadString("UNIONPAY", "terminal_code", "");
                prikey = Ini.ReadString("UNIONPAY", "prikey", "");
            }

            // In "W1" mode the form asks for the original bank serial; an empty answer cancels the
            // refund before any request is built.
            Km_UnionPaywayInfo frm_payinfo = new Km_UnionPaywayInfo("W1");
            frm_payinfo.ShowDialog();
            trad_serial_no = frm_payinfo.Returns;
            if (trad_serial_no == "")
            {
                UnionPayParm.msg = "取消扫码支付退款操作！";
                return -1;
            }

            url = url.TrimEnd('/') + "/trade.refund";
            Km_Log.WriteLog("退款 地址 ==> " + url);
            strsign = new System.Collections.Generic.Dictionary<string, object>();
            strsign.Add("customer_serial_no", customer_serial_no);
            strsign.Add("customer_date_time", customer_date_time);
            strsign.Add("branch_code", branch_code);
            strsign.Add("terminal_code", terminal_code);
            // A refund names the original by the bank's trade serial, while the query methods name
            // it by the customer serial of the request.
            strsign.Add("orig_trad_serial_no", trad_serial_no); 
            // The refund amount is UnionPayParm.SaleMoney, so the caller must set the amount to
            // refund there before calling.
            strsign.Add("refund_amount", "" + UnionPayParm.SaleMoney);
            strsign.Add("pay_source", "1");
            strsign.Add("latitude", "" + latitude);
            strsign.Add("longitude", "" + longitude);
            cert_sign = CreateSM2Sign(prikey, strsign);
            Km_Log.WriteLog("退款 签名数据：" + cert_sign);
            strsign.Add("cert_sign", cert_sign);
            strRequest = Json.ToJson(strsign);
            Km_Log.WriteLog("退款 传入参数：" + strRequest);
            try
            {
                returnStr = ClassDoPost(url, strRequest, "application/json", "application/json", 20);
                Km_Log.WriteLog("退款 银行返回：" + returnStr);
                JObject returnDatajs = JsonConvert.DeserializeObject<JObject>(returnStr);
                string error_code = returnDatajs["error_code"].ToString();
                string error_info = returnDatajs["error_info"].ToString();
                Km_Log.WriteLog("退款 返回码:" + error_code + " 结果描述：" + error_info + ";");

                if (error_code != "0TE110001000")
                {
                    UnionPayParm.msg = "退款失败：" + error_code + ";错误描述：" + error_info;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                // CardNo is overwritten with the trad_serial_no of the refund response, replacing
                // any sale serial it held.
                UnionPayParm.CardNo = returnDatajs["trad_serial_no"].ToString();
                string pay_status = returnDatajs["pay_status"].ToString();
                if (pay_status == "1")
                {
                    UnionPayParm.msg = "退款成功";
                    Km_Log.WriteLog(" 退款成功！");
                    return 1;
                }
                else if (pay_status == "2")
                {
                    UnionPayParm.msg = "退款失败：" + pay_status + ";错误描述：" + error_info;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                else
                {
                    // Pending refund: its own serial and PayType Return are stored so
                    // Return_Search can query it later.
                    payparm.PayType = NumPayType.Return;
                    payparm.OrderNo = customer_serial_no;
                    return 0;
                }

            }
            catch (Exception ee)
            {
                // As in the sale, an unknown outcome goes to CheckOrderOverTime with the refund's
                // serial in the message shown for manual confirmation.
                Km_Log.WriteLog("退款 返回数据异常:" + ee.Message.ToString() + ";走人工确认");
                string strmsg = "银联交易结果获取异常，请人工确认交易结果!" + "\n" + ee.Message + "\n银联交易凭证号：" + customer_serial_no;
                payparm.PayType = NumPayType.Return;
                return CheckOrderOverTime(customer_serial_no, payparm, strmsg);
            }
        }

        /// <summary>
        /// 退款查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Search(PayParameter payparm)
        {
            // This uses the same trade.single_serial_query endpoint and fields as Pay_Search; only
            // the log labels, the messages and the PayType set in the catch differ.
            string url = Ini.ReadString("UNIONPAY", "url", "");
            string branch_code = Ini.ReadString("UNIONPAY", "branch_code", "");
            string terminal_code = Ini.ReadString("UNIONPAY", "terminal_code", "");
            string prikey = Ini.ReadString("UNIONPAY", "prikey", "");
            string latitude = Ini.ReadString("UNIONPAY", "latitude", "106.123456");
            string longitude = Ini.ReadString("UNIONPAY", "longitude", "43.123456");

            string customer_serial_no = "" + NewPayOrderNo(0);
            string customer_date_time = "" + DateTime.Now.ToString("yyyyMMddHHmmss");

            url = url.TrimEnd('/') + "/trade.single_serial_query";
            Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 地址 ==> " + url);

            System.Collections.Generic.Dictionary<string, object> strsign = new System.Collections.Generic.Dictionary<string, object>();
            strsign.Add("customer_serial_no", customer_serial_no);
            strsign.Add("customer_date_time", customer_date_time);
            strsign.Add("branch_code", branch_code);
            strsign.Add("terminal_code", terminal_code);
            // payparm.OrderNo must hold the serial stored by a pending Return_Detail; any other
            // value asks about a different transaction.
            strsign.Add("orig_customer_serial_no", payparm.OrderNo);
            strsign.Add("pay_source", "1");
            strsign.Add("latitude", latitude);
            strsign.Add("longitude", longitude);

            string cert_sign = CreateSM2Sign(prikey, strsign);
            Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 签名数据：" + cert_sign);
            strsign.Add("cert_sign", cert_sign);

            string strRequest = Json.ToJson(strsign);
            Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 传入参数：" + strRequest);

            try
            {
                string returnStr = ClassDoPost(url, strRequest, "application/json", "application/json", 20);

                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 银行返回：" + returnStr);
                JObject returnDatajs = JsonConvert.DeserializeObject<JObject>(returnStr);
                string error_code = returnDatajs["error_code"].ToString();
                string error_info = returnDatajs["error_info"].ToString();
                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 返回码:" + error_code + " 结果描述：" + error_info + ";");

                // A non-success error_code returns -1 with the code and info in msg; pay_status is
                // then not read.
                if (error_code != "0TE110001000")
                {
                    UnionPayParm.msg = "退款失败：" + error_code + ";错误描述：" + error_info;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }

                // The same mapping as the sale query: "1" gives 1, "2" gives -1, and any other
                // value gives 0, meaning ask again.
                string pay_status = returnDatajs["pay_status"].ToString();
                if (pay_status == "1")
                {
                    UnionPayParm.msg = "退款成功";
                    Km_Log.WriteLog("退款成功！");
                    return 1;
                }
                else if (pay_status == "2")
                {
                    UnionPayParm.msg = "退款失败：" + pay_status + ";错误描述：" + error_info;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                else
                {
                    //wait
                    return 0;
                }
            }
            catch (Exception ee)
            {
                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 返回数据异常:" + ee.Message.ToString() + ";走人工确认");
               
                // An exception gives 2 with PayType Return, which lets the caller tell an
                // unresolved refund query apart from a sale query.
                payparm.PayType = NumPayType.Return;
                return 2;
            }
        }

        /// <summary>
        /// 签名
        /// </summary>
        /// <param name="prikey"></param>
        /// <param name="strsign"></param>
        /// <returns></returns>
        private string CreateSM2Sign(string prikey, System.Collections.Generic.Dictionary<string, object> strsign)
        {
            try
            {
                // The text to sign is built by UtilHelper.datasort from the whole dictionary and
                // logged before signing, so it can be compared with what the bank checks.
                string data = talmenex.Helper.UtilHelper.datasort(strsign);
                Km_Log.WriteLog("待签名串：" + data);
                byte[] inbuff = Encoding.UTF8.GetBytes(data);
                // The configured prikey is parsed as hex text into key bytes, so the ini value
                // must be a hex string, or parsing throws and is caught below.
                byte[] privatekeybuff = talmenex.Helper.UtilHelper.StrToHexByte(prikey);
                // The UTF-8 bytes of the text, the fixed second argument and the key bytes go to
                // SM2SignExt, whose string result becomes cert_sign.
                string value = talmenex.Helper.SM2Helper.SM2SignExt(inbuff, "1234567812345678", privatekeybuff);
                return value;
            }
            catch (Exception ee)
            {
                // Any parse or signing exception is only logged; the empty string returned is sent
                // as cert_sign, since no caller checks it.
                Km_Log.WriteLog("签名异常:" + ee.Message);
                return "";
            }

        }
    }
}
