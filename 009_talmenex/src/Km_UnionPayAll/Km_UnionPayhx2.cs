/*
 * Connects the till to a scan-to-pay gateway over signed HTTP GET requests. It supports four
 * operations: pay, query a payment, refund, and query a refund. Each operation builds a parameter
 * dictionary and signs it with CreatSignAndGetParam. It then sends the request and maps the JSON
 * "result" field to a return code: 1 for success, 0 for pending or unknown (the caller should
 * query later) and -1 for failure, with the text left in UnionPayParm.msg. Only Pay_Detail and
 * Return_Detail call CheckUserSetting, which loads the gateway settings into fields that the two
 * search methods then reuse. The Detail methods also write payparm.OrderNo (and ext1 for a pending
 * refund), which the searches later read.
 */
using Vallanor.Common;
using talmenex.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPayhx2 : Km_UnionPayClass
    {
        /// <summary>
        /// Settings file in the program's startup folder; CheckUserSetting reads the gateway
        /// settings from its UNIONPAY section.
        /// </summary>
        string IniFileStr = System.Windows.Forms.Application.StartupPath + "\\" + "kmjxc.ini";
        public static String UnionType = "HX2:鸿祥银联支付接口5*Km_UnionPayhx2";
        /// <summary>
        /// These five fields stay empty until CheckUserSetting fills them.
        /// </summary>
        string mch_id = "";
        string pos_id = "";
        string client_ip = "";
        string md5Key = "";
        string url_main = "";

        public Km_UnionPayhx2()
        {
            // str_name holds display labels and str_ini holds ini keys, as parallel arrays where
            // index i of one matches index i of the other. Both are passed to the settings form,
            // and the keys are the same ones CheckUserSetting reads.
            str_name = new string[5] { "接口地址", "商户号", "终端号", "本机IP", "秘钥" };
            str_ini = new string[5] { "hx2_url", "hx2_mchid", "hx2_posid", "hx2_clientip", "hx2_md5Key" };

            funType = "5";
        }

        /// <summary>
        /// Checks the settings, asks the operator for the customer's payment code, then sends a pay
        /// request under a freshly generated order number.
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)
        {
            if (!CheckUserSetting()) { UnionPayParm.msg = "请在接口配置完成后重试"; return -1; }
            Km_UnionPaywayInfo CtWindow = new Km_UnionPaywayInfo("N");
            CtWindow.ShowDialog();
            string authCode = CtWindow.Returns.Trim();//取得输入条码
            // Trim means an input of only spaces also counts as a cancel.
            if (authCode == "") { UnionPayParm.msg = "取消扫码消费操作！"; return -1; }
            string orderNo = NewPayOrderNo(0);//产生新的交易订单号            
            Dictionary<string, object> DicData = new Dictionary<string, object>();
            DicData.Add("mch_id", mch_id);
            DicData.Add("pos_id", pos_id);
            DicData.Add("nonce", GetNonceStr());
            DicData.Add("order_id", orderNo);
            DicData.Add("qr_code", authCode);
            // The amount is sent as SaleMoney's default string form, and the signature covers
            // exactly that text.
            DicData.Add("amount", UnionPayParm.SaleMoney.ToString());
            DicData.Add("client_ip", client_ip);
            DicData.Add("remark", "OrderNo" + orderNo);
            string param = CreatSignAndGetParam(DicData);
            string url = string.Format("{0}/api/trade/pay?{1}", url_main, param);
            // OrderNo is recorded before the request goes out, so a later Pay_Search can look up
            // the order even if this request times out.
            payparm.OrderNo = orderNo;
            payparm.PayType = NumPayType.Pay;
            string result;
            bool flag = talmenex.Helper.CommonHelper.HttpByC("GET", url, "application/json", 20000, "", out result);
            if (!flag)
            {
                // On a timeout the payment may still have gone through, so this returns 0 and
                // leaves the outcome to a query. Any other transport failure returns -1.
                if (result.Contains("PC_ERR_TIMEOUT")) { return 0; }
                else
                {
                    UnionPayParm.msg = "支付请求异常:" + result; return -1;
                }
            }
            JObject jsonData = JsonConvert.DeserializeObject<JObject>(result);
            // "Y" means paid and "Q" means still processing (returns 0). Any other value is a
            // failure reported through errorcode and errormsg.
            if (jsonData["result"].ToString() == "Y")
            {
                UnionPayParm.msg = "交易成功";
                // The gateway's out_trade_no is kept as CardNo.
                UnionPayParm.CardNo = jsonData["out_trade_no"].ToString();
                UnionPayParm.PayMemo = GetPayMemo(jsonData["qr_code_type"].ToString());
                Vallanor.Common.Km_Log.WriteLog("Pay_Detail 交易成功！");
                return 1;
            }
            else if (jsonData["result"].ToString() == "Q")
            {
                return 0;
            }
            else
            {
                UnionPayParm.msg = string.Format("消费失败 返回值:{0}描述:{1}", jsonData["errorcode"].ToString(), jsonData["errormsg"].ToString());
                Vallanor.Common.Km_Log.WriteLog(UnionPayParm.msg); return -1;
            }
        }

        /// <summary>
        /// Queries a payment by payparm.OrderNo. Settings are not reloaded here, so the fields must
        /// already have been filled by an earlier Detail call on this instance. A transport failure
        /// returns 0, meaning the result is still unknown.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            Dictionary<string, object> DicData = new Dictionary<string, object>();
            DicData.Add("mch_id", mch_id);
            DicData.Add("pos_id", pos_id);
            DicData.Add("nonce", GetNonceStr());
            DicData.Add("order_id", payparm.OrderNo);
            string param = CreatSignAndGetParam(DicData);
            string url = string.Format("{0}/api/trade/query?{1}", url_main, param);
            string result;
            bool flag = talmenex.Helper.CommonHelper.HttpByC("GET", url, "application/json", 20000, "", out result);
            if (!flag) { return 0; }
            JObject jsonData = JsonConvert.DeserializeObject<JObject>(result);
            if (jsonData["result"].ToString() == "Y")
            {
                UnionPayParm.msg = "交易成功";
                UnionPayParm.CardNo = jsonData["out_trade_no"].ToString();
                UnionPayParm.PayMemo = GetPayMemo(jsonData["qr_code_type"].ToString());
                Vallanor.Common.Km_Log.WriteLog("Pay_Search 交易成功！");
                return 1;
            }
            else if (jsonData["result"].ToString() == "Q")
            {
                return 0;
            }
            else
            {
                UnionPayParm.msg = string.Format("消费失败 返回值:{0}描述:{1}", jsonData["errorcode"].ToString(), jsonData["errormsg"].ToString());
                Vallanor.Common.Km_Log.WriteLog(UnionPayParm.msg); return -1;
            }
        }

        /// <summary>
        /// Here the dialog input is the original payment's order number, and a new order number is
        /// generated to serve as the refund id.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            if (!CheckUserSetting()) { UnionPayParm.msg = "请在接口配置完成后重试"; return -1; }
            Km_UnionPaywayInfo CtWindow = new Km_UnionPaywayInfo("N");
            CtWindow.ShowDialog();
            string OldOrderNo = CtWindow.Returns.Trim();//取得输入条码
            if (OldOrderNo == "") { UnionPayParm.msg = "取消退货操作！"; return -1; }
            string orderNo = NewPayOrderNo(0);//产生新的交易订单号            
            Dictionary<string, object> DicData = new Dictionary<string, object>();
            DicData.Add("mch_id", mch_id);
            DicData.Add("pos_id", pos_id);
            DicData.Add("nonce", GetNonceStr());
            DicData.Add("order_id", OldOrderNo);
            DicData.Add("refund_id", orderNo);
            // The refund endpoint takes the amount under the key "money" rather than "amount".
            DicData.Add("money", UnionPayParm.SaleMoney.ToString());
            string param = CreatSignAndGetParam(DicData);
            string url = string.Format("{0}/api/trade/refund?{1}", url_main, param);
            payparm.OrderNo = orderNo;
            payparm.PayType = NumPayType.Return;
            string result;
            bool flag = talmenex.Helper.CommonHelper.HttpByC("GET", url, "application/json", 20000, "", out result);

            if (!flag)
            {
                if (result.Contains("PC_ERR_TIMEOUT"))
                {//在此处调用查询
                    // A timeout is handed to CheckOrderOverTime along with the new refund order
                    // number and a message asking for manual confirmation.
                    return CheckOrderOverTime(payparm.OrderNo, payparm, "退款异常，请人工确认交易结果！");
                }
                else { UnionPayParm.msg = "退款请求异常:" + result; return -1; }
            }
            JObject jsonData = JsonConvert.DeserializeObject<JObject>(result);
            if (jsonData["result"].ToString() == "Y")
            {
                UnionPayParm.msg = "退款成功";
                UnionPayParm.CardNo = jsonData["refund_id"].ToString();
                Vallanor.Common.Km_Log.WriteLog("Return_Detail 退款成功！");
                return 1;
            }
            else if (jsonData["result"].ToString() == "Q")
            {
                // ext1 keeps the gateway's order_id so that Return_Search can send it back. This
                // branch is the only place ext1 is set.
                payparm.ext1 = jsonData["order_id"].ToString();
                return 0;
            }
            else
            {
                UnionPayParm.msg = string.Format("退款失败 返回值:{0}描述:{1}", jsonData["errorcode"].ToString(), jsonData["errormsg"].ToString());
                Vallanor.Common.Km_Log.WriteLog(UnionPayParm.msg); return -1;
            }
        }

        /// <summary>
        /// Sends ext1 as order_id and OrderNo as refund_id, which is the pair Return_Detail stores
        /// when a refund comes back as pending.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            Dictionary<string, object> DicData = new Dictionary<string, object>();
            DicData.Add("mch_id", mch_id);
            DicData.Add("pos_id", pos_id);
            DicData.Add("nonce", GetNonceStr());
            DicData.Add("order_id", payparm.ext1);
            DicData.Add("refund_id", payparm.OrderNo);
            string param = CreatSignAndGetParam(DicData);
            string url = string.Format("{0}/api/trade/refundquery?{1}", url_main, param);
            string result;
            bool flag = talmenex.Helper.CommonHelper.HttpByC("GET", url, "application/json", 20000, "", out result);
            if (!flag) { return 0; }
            JObject jsonData = JsonConvert.DeserializeObject<JObject>(result);
            if (jsonData["result"].ToString() == "Y")
            {
                UnionPayParm.msg = "退款成功";
                UnionPayParm.CardNo = jsonData["refund_id"].ToString();
                Vallanor.Common.Km_Log.WriteLog("Return_Search 退款成功！");
                return 1;
            }
            else if (jsonData["result"].ToString() == "Q")
            {
                return 0;
            }
            else
            {
                UnionPayParm.msg = string.Format("退款失败 返回值:{0}描述:{1}", jsonData["errorcode"].ToString(), jsonData["errormsg"].ToString());
                Vallanor.Common.Km_Log.WriteLog(UnionPayParm.msg); return -1;
            }
        }

        /// <summary>
        /// Turns the gateway's qr_code_type into a payment-method label for PayMemo. Any code
        /// outside 1–5 gives an empty string.
        /// </summary>
        private string GetPayMemo(string v)
        {
            string Memo = "";
            switch (v)
            {
                case "1":
                    Memo = "龙支付";
                    break;
                case "2":
                    Memo = "微信";
                    break;
                case "3":
                    Memo = "支付宝";
                    break;
                case "4":
                    Memo = "银联";
                    break;
                case "5":
                    Memo = "数币";
                    break;
            }
            return Memo;
        }

        /// <summary>
        /// 对字典进行签名并返回签名串
        /// </summary>
        private string CreatSignAndGetParam(IDictionary dic)
        {
            // Builds key=value& pairs in ordinal key order and leaves out empty values. It appends
            // "key=" plus the secret, takes the MD5 in lowercase, and appends it as sign, without
            // URL-encoding. For example, {nonce:"ab", mch_id:"7", remark:""} gives
            // "mch_id=7&nonce=ab&", the hash input is "mch_id=7&nonce=ab&key=K", and the output is
            // "mch_id=7&nonce=ab&sign=<md5>".
            var sb = new StringBuilder();
            var akeys = new ArrayList(dic.Keys);
            // Ordinal comparison sorts by character code, so "mch_id" comes before "nonce", and
            // "pos_id" before "qr_code". The gateway must compute its signature over keys in the
            // same order.
            akeys.Sort(StringComparer.Ordinal);
            foreach (var key in akeys)
            {
                var value = dic[key].ToString();
                if (!string.IsNullOrEmpty(value))
                {
                    sb.Append(key + "=" + value + "&");
                }
            }
            string md5Signature = Md5Helper.GetMD5(sb + "key=" + md5Key).ToLower();
            return sb + "sign=" + md5Signature;
        }

        private string GetNonceStr()
        {
            // A GUID in "N" format is 32 hex digits with no hyphens, so a new nonce is produced on
            // every request.
            string nonceStr = System.Guid.NewGuid().ToString("N");
            if (nonceStr.Length > 32) { nonceStr = nonceStr.Substring(0, 32); }
            return nonceStr;
        }

        private bool CheckUserSetting()
        {
            // Settings are read fresh on every call, so values saved through the settings form
            // apply to the next attempt.
            Km_IniFile MyFile = new Km_IniFile(IniFileStr);
            url_main = MyFile.ReadString("UNIONPAY", "hx2_url", "");
            mch_id = MyFile.ReadString("UNIONPAY", "hx2_mchid", "");
            pos_id = MyFile.ReadString("UNIONPAY", "hx2_posid", "");
            client_ip = MyFile.ReadString("UNIONPAY", "hx2_clientip", "");
            md5Key = MyFile.ReadString("UNIONPAY", "hx2_md5Key", "");
            // If any one of the five settings is empty, the settings form opens and the method
            // returns false. The calling operation then aborts with "retry after configuring"
            // rather than going on with the form's new values.
            if (string.IsNullOrEmpty(mch_id) || string.IsNullOrEmpty(pos_id) || string.IsNullOrEmpty(client_ip) || string.IsNullOrEmpty(url_main) || string.IsNullOrEmpty(md5Key))
            {
                Km_UnionPayMsgInfo ChildForm = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini);
                ChildForm.ShowDialog(); return false;
            }
            else { return true; }
        }
    }
}
