/*
 * Runs scan-to-pay sales, same-day cancellations, refunds and their status queries by POSTing JSON
 * to a payment platform. Every request follows one pattern: CheckUserSetting loads the settings
 * from the UNIONPAY section of kmjxc.ini, the business fields are serialized to JSON and encrypted
 * with a fresh 16-character AES key into "data", and that key is RSA-encrypted with the platform
 * public key into "signature", next to the plain fields from GetBaseDic. A reply is judged first
 * on its outer code; then its "signature" is decrypted with the merchant private key to recover
 * that reply's AES key, which opens its "data". Each business method returns 1 for success, 0 for
 * an undecided state the caller should settle with Pay_Search or Return_Search, and -1 for failure
 * with the reason in UnionPayParm.msg. The query methods read the settings fields without
 * reloading them, so a Pay_Detail or Return_Detail call on the same instance must come first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Windows.Forms;

using talmenex.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using talmenex._AES;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// Holds the seven connection settings in instance fields that CheckUserSetting overwrites on
    /// each detail call; UnionPayParm, str_name, str_ini and funType are inherited from
    /// Km_UnionPayClass.
    /// </summary>
    public class Km_UnionPaywp : Km_UnionPayClass
    {
        public static string UnionType = "WP:旺铺开放平台接口5*Km_UnionPaywp";
        /// <summary>
        /// kmjxc.ini in the application's startup folder; CheckUserSetting reads it, and the
        /// configuration dialog gets the same path.
        /// </summary>
        private string IniFileStr = Application.StartupPath + "\\kmjxc.ini";

        /// <summary>
        /// All seven fields start empty and are set only by CheckUserSetting; pub_key encrypts the
        /// outgoing AES keys and pri_key decrypts the keys that come back in replies.
        /// </summary>
        private string wp_url = "";//请求地址
        private string organiz_no = "";//机构号
        private string mer_no = "";//商户号
        private string mer_code = "";//内部商户号
        private string term_code = "";//终端号
        private string pub_key = "";//公钥
        private string pri_key = "";//私钥

        public Km_UnionPaywp()
        {
            // Entries in str_name and str_ini are matched by position, so the label at index i
            // must describe the ini key at index i; both arrays go to the configuration dialog
            // when a setting is blank.
            this.str_name = new string[] { "请求地址", "机构号", "商户号", "内部商户号", "终端号", "旺铺公钥", "商户私钥" };
            this.str_ini = new string[] { "wp_url", "wp_organizno", "wp_merno", "wp_mercode", "wp_termcode", "wp_pubkey", "wp_prikey" };
            funType = "5"; //5扫一扫
        }

        #region 业务

        #region 支付
        /// <summary>
        /// Takes the customer's payment code, posts the encrypted order to
        /// /industrial/payment/order and writes the new order number and the Pay type into payparm
        /// before the request goes out. A later Pay_Search can then find the order even when this
        /// call ends as 0.
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)
        {
            // Reloads the settings on every sale; if any is blank the configuration dialog opens
            // and the sale still ends with -1, even if the user has just filled the dialog in.
            if (CheckUserSetting() == false)
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }

            //获取授权码
            string barcode = "";

            // A code already set in the shared AuthCode skips the scan dialog entirely.
            if (!string.IsNullOrEmpty(Km_UnionCommon.km_payfun.UnionParm.AuthCode))
            {
                barcode = Km_UnionCommon.km_payfun.UnionParm.AuthCode;
            }
            else
            {
                Km_UnionPaywayInfo UnionPaywayInfo = new Km_UnionPaywayInfo("N");
                UnionPaywayInfo.ShowDialog();
                // The dialog result is trimmed, so an empty or whitespace-only entry counts as the
                // cashier cancelling.
                barcode = UnionPaywayInfo.Returns.Trim();

                if (barcode == "")
                {
                    UnionPayParm.msg = "取消扫码消费操作！";
                    return -1;
                }
            }

            string OrderNo = NewPayOrderNo(); //订单号
            string OperNo = UnionPayParm.OperNo;
            // When UnionPayParm.OperNo is null or empty, 9001 is sent as operater_no.
            if (string.IsNullOrEmpty(OperNo))
            {
                OperNo = "9001";
            }
            //======
            Dictionary<string, object> baseDicr = new Dictionary<string, object>()
            {
                {"organiz_no",organiz_no },
                {"mer_no",mer_no },
                {"mer_code",mer_code },
                {"term_code",term_code },
                {"bar_code",barcode },
                {"mer_order_id",OrderNo }
            };
            // The amount always has two decimals, e.g. 12.5 becomes "12.50" and 3 becomes "3.00";
            // the title is the order number with "No" in front.
            baseDicr.Add("order_amt", UnionPayParm.SaleMoney.ToString("0.00"));
            baseDicr.Add("order_title", "No" + OrderNo);
            baseDicr.Add("operater_no", OperNo);
            // One key per request: it encrypts the JSON body and is itself RSA-encrypted into
            // signature, so both steps must use this same value.
            string aeskey = GetAesKey();
            string plainData = Json.ToJson(baseDicr);
            Km_Log.WriteLog(string.Format("明文:{0}", plainData),string.Empty, null);
            //======
            Dictionary<string, object> baseDic = GetBaseDic();
            baseDic.Add("data", AESEncrypt(plainData, aeskey));
            baseDic.Add("signature", RsaEncrypt(aeskey, pub_key));

            // Set before the POST so the order number survives a timeout or pending reply that
            // returns 0.
            payparm.OrderNo = OrderNo;
            payparm.PayType = NumPayType.Pay;

            string Return = "";
            string url = wp_url + "/industrial/payment/order";
            bool bl = this.SendDataByPost(url, Json.ToJson(baseDic), out Return);

            if (bl == false)
            {
                // A timeout leaves it unknown whether the platform took the order, so 0 lets the
                // caller query it; any other transport error is a definite failure.
                if (Return == "请求超时") return 0;
                UnionPayParm.msg = "支付请求异常:" + Return;
                return -1;
            }

            JObject result = JsonConvert.DeserializeObject<JObject>(Return);
            // A missing code becomes an empty string. 4005 and 4011 mean the payment is still in
            // progress (0), 0000 moves on to decryption, and any other code fails with the
            // returned code and msg.
            string rescode = result["code"]?.ToString()??"";
            if (rescode == "4005" || rescode == "4011") //支付中查询
            {
                return 0;
            }

            if (rescode != "0000")
            {
                UnionPayParm.msg = string.Format("支付失败，返回码{0} {1}",result["code"].ToString(), result["msg"].ToString()); 
                return -1;
            }

            // The reply carries its own AES key, so aeskey is replaced here; an empty key, or an
            // empty decrypted body below, is reported as a wrong private key setting.
            aeskey = RsaDecrypt(result["signature"].ToString(), pri_key);

            if (string.IsNullOrEmpty(aeskey))
            {
                UnionPayParm.msg = "解密异常，请检查填写的商户私钥是否正确！";
                return -1;
            }
            
            string replyData =AESDecrypt(result["data"].ToString(), aeskey);

            if (string.IsNullOrEmpty(replyData))
            {
                UnionPayParm.msg = "解密数据异常，请检查填写的商户私钥是否正确！";
                return -1;
            }

            result = JsonConvert.DeserializeObject<JObject>(replyData);

            // order_status 1 is success: trade_no goes into CardNo and payway_code becomes a
            // channel name through GetPayMemo. Status 2 is still paying and returns 0; any other
            // status fails.
            if (result["order_status"]?.ToString() == "1")
            {
                UnionPayParm.msg = "交易成功";
                UnionPayParm.CardNo = result["trade_no"].ToString();
                UnionPayParm.PayMemo = GetPayMemo(result["payway_code"]?.ToString());
                Km_Log.WriteLog("Pay_Detail 交易成功！");
                return 1;
            }
            else if (result["order_status"]?.ToString() == "2") //支付中查询
            {
                return 0;
            }
            else
            {
                UnionPayParm.msg ="交易失败，支付状态"+ result["order_status"].ToString();
                Km_Log.WriteLog("Pay_Detail 交易失败！"+UnionPayParm.msg);
                return -1;
            }
        }

        /// <summary>
        /// Looks up the sale by the mer_order_id that Pay_Detail stored in payparm.OrderNo and
        /// judges the reply by the same code and order_status rules. Unlike Pay_Detail, any failed
        /// POST returns 0, so the sale stays undecided rather than failing.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            Dictionary<string, object> queryDicr = new Dictionary<string, object>();
            queryDicr.Add("organiz_no", organiz_no);
            queryDicr.Add("mer_no", mer_no);
            queryDicr.Add("mer_order_id", payparm.OrderNo);
            string aeskey = GetAesKey();
            string json = Json.ToJson(queryDicr);
            Km_Log.WriteLog(string.Format("明文:{0}", json), string.Empty, null);
            //======
            Dictionary<string, object> baseDic = GetBaseDic();
            baseDic.Add("data", AESEncrypt(json, aeskey));
            baseDic.Add("signature", RsaEncrypt(aeskey, pub_key));

            string Return = "";
            string url = wp_url + "/industrial/query/order";
            bool bl = this.SendDataByPost(url, Json.ToJson(baseDic), out Return);
            // Any transport failure, not just a timeout, keeps the state at 0 so the caller can
            // query again.
            if (bl == false) return 0;

            JObject result = JsonConvert.DeserializeObject<JObject>(Return);
            string rescode = result["code"]?.ToString()??"";
            if (rescode == "4005" || rescode == "4011") //支付中查询
            {
                return 0;
            }

            if (rescode != "0000")
            {
                UnionPayParm.msg = string.Format("支付失败，返回码{0} {1}", result["code"].ToString(), result["msg"].ToString());
                return -1;
            }

            aeskey = RsaDecrypt(result["signature"].ToString(), pri_key);

            if (string.IsNullOrEmpty(aeskey))
            {
                UnionPayParm.msg = "解密异常，请检查填写的商户私钥是否正确！";
                return -1;
            }
            json = AESDecrypt(result["data"].ToString(), aeskey);

            if (string.IsNullOrEmpty(json))
            {
                UnionPayParm.msg = "解密数据异常，请检查填写的商户私钥是否正确！";
                return -1;
            }

            result = JsonConvert.DeserializeObject<JObject>(json);

            if (result["order_status"]?.ToString() == "1")
            {
                UnionPayParm.msg = "交易成功";
                UnionPayParm.CardNo = result["trade_no"].ToString();
                UnionPayParm.PayMemo = GetPayMemo(result["payway_code"]?.ToString());
                Km_Log.WriteLog("Pay_Search 交易成功！");
                return 1;
            }
            else if (result["order_status"]?.ToString() == "2") //支付中查询
            {
                return 0;
            }
            else
            {
                UnionPayParm.msg ="交易失败，支付状态"+ result["order_status"].ToString();
                Km_Log.WriteLog("Pay_Search 交易失败！"+UnionPayParm.msg);
                return -1;
            }
        }

        #endregion

        #region 退货
        /// <summary>
        /// Returns whatever Pay_Cancel or Pay_Return returns, on the same 1/0/-1 scale.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {   
            if (CheckUserSetting() == false)
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }

            // In unattended mode the question is never shown and the refund path runs. Otherwise
            // Yes picks the cancel path and No the refund path, matching the same-day and next-day
            // wording of the prompt.
            if (!Km_UnionCommon.Unattended && MessageBox.Show("是否进行交易撤销？\n是:撤销（当日）\n否:退货（隔日）", "提醒", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                return Pay_Cancel(payparm);
            }
            else
            {
                return Pay_Return(payparm);
            }
        }

        /// <summary>
        /// Cancels the sale whose trade number the cashier types or scans into the dialog. The
        /// request gets a fresh order number as r_mer_order_id, which is also written to
        /// payparm.OrderNo so Return_Search follows the cancellation rather than the original sale.
        /// </summary>
        private int Pay_Cancel(PayParameter payparm)
        {
            Km_UnionPaywayInfo UnionPaywayInfo = new Km_UnionPaywayInfo("N");
            UnionPaywayInfo.ShowDialog();
            string barcode = UnionPaywayInfo.Returns.Trim();

            if (barcode == "")
            {
                UnionPayParm.msg = "取消撤销操作！";
                return -1;
            }

            string OrderNo = NewPayOrderNo(); //订单号
            //======
            Dictionary<string, object> reDicr = new Dictionary<string, object>()
            {
                {"organiz_no",organiz_no },
                {"mer_no",mer_no },
                {"trade_no",barcode }
            };
            // The full current SaleMoney is sent as refund_amt, in the same two-decimal format as
            // the sale amount.
            reDicr.Add("refund_amt", UnionPayParm.SaleMoney.ToString("0.00"));
            reDicr.Add("r_mer_order_id", OrderNo);
            string aeskey = GetAesKey();
            string plainData = Json.ToJson(reDicr);
            Km_Log.WriteLog(string.Format("明文:{0}", plainData), string.Empty, null);
            //======
            Dictionary<string, object> baseDic = GetBaseDic();
            baseDic.Add("data", AESEncrypt(plainData, aeskey));
            baseDic.Add("signature", RsaEncrypt(aeskey, pub_key));

            payparm.OrderNo = OrderNo;
            payparm.PayType = NumPayType.Return;

            string Return = "";
            string url = wp_url + "/industrial/cancel/order";
            bool bl = this.SendDataByPost(url, Json.ToJson(baseDic), out Return);

            if (bl == false)
            {
                if (Return == "请求超时") return 0;
                UnionPayParm.msg = "撤销异常:" + Return;
                return -1;
            }

            JObject result = JsonConvert.DeserializeObject<JObject>(Return);
            // Outer code 0102 means still processing (0); 0000 and 0101 both go on to decryption;
            // any other code fails with the returned code and msg.
            if (result["code"]?.ToString() == "0102")  //处理中
            {
                return 0;
            }
            if (result["code"]?.ToString() != "0000" && result["code"]?.ToString() != "0101")
            {
                UnionPayParm.msg = string.Format("撤销失败，返回码{0} {1}", result["code"].ToString(), result["msg"].ToString());
                return -1;
            }

            aeskey = RsaDecrypt(result["signature"].ToString(), pri_key);

            if (string.IsNullOrEmpty(aeskey))
            {
                UnionPayParm.msg = "解密异常，请检查填写的商户私钥是否正确！";
                return -1;
            }
            string replyData = AESDecrypt(result["data"].ToString(), aeskey);

            if (string.IsNullOrEmpty(replyData))
            {
                UnionPayParm.msg = "解密数据异常，请检查填写的商户私钥是否正确！";
                return -1;
            }
            result = JsonConvert.DeserializeObject<JObject>(replyData);

            // refund_status 1 is success and 2 is failure. Unlike the payment flow, any other
            // status returns 0, so the caller queries again.
            if (result["refund_status"]?.ToString() == "1")
            {
                UnionPayParm.msg = "撤销成功";
                UnionPayParm.CardNo = result["trade_no"].ToString();
                Km_Log.WriteLog("Pay_Cancel 撤销成功！");
                return 1;
            }
            else if (result["refund_status"]?.ToString() == "2")
            {
                UnionPayParm.msg = "撤销失败";
                Km_Log.WriteLog("Pay_Cancel 撤销失败！"+UnionPayParm.msg);
                return -1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Sends the same fields as Pay_Cancel, but to /industrial/refund/order. It applies the
        /// same code and refund_status rules and keeps the new order number in payparm.OrderNo.
        /// </summary>
        private int Pay_Return(PayParameter payparm)
        {
            Km_UnionPaywayInfo UnionPaywayInfo = new Km_UnionPaywayInfo("N");
            UnionPaywayInfo.ShowDialog();
            string barcode = UnionPaywayInfo.Returns.Trim();

            if (barcode == "")
            {
                UnionPayParm.msg = "取消退货操作！";
                return -1;
            }

            string OrderNo = NewPayOrderNo(); //订单号
            //======
            Dictionary<string, object> reDicr = new Dictionary<string, object>()
            {
                {"organiz_no",organiz_no },
                {"mer_no",mer_no },
                {"trade_no",barcode },
                {"r_mer_order_id",OrderNo }
            };
            reDicr.Add("refund_amt", UnionPayParm.SaleMoney.ToString("0.00"));
            string aeskey = GetAesKey();
            string plainData = Json.ToJson(reDicr);
            Km_Log.WriteLog(string.Format("明文:{0}", plainData), string.Empty, null);
            //======
            Dictionary<string, object> baseDic = GetBaseDic();
            baseDic.Add("data", AESEncrypt(plainData, aeskey));
            baseDic.Add("signature", RsaEncrypt(aeskey, pub_key));

            payparm.OrderNo = OrderNo;
            payparm.PayType = NumPayType.Return;

            string Return = "";
            string url = wp_url + "/industrial/refund/order";
            bool bl = this.SendDataByPost(url, Json.ToJson(baseDic), out Return);

            if (bl == false)
            {
                // As with a sale, a timeout returns 0, because the platform may already have
                // accepted the refund.
                if (Return == "请求超时") return 0;
                UnionPayParm.msg = "退款异常:" + Return;
                return -1;
            }

            JObject result = JsonConvert.DeserializeObject<JObject>(Return);
            if (result["code"]?.ToString() == "0102")  //处理中
            {
                return 0;
            }
            if (result["code"]?.ToString() != "0000" && result["code"]?.ToString() != "0101")
            {
                UnionPayParm.msg = string.Format("退款失败，返回码{0} {1}", result["code"].ToString(), result["msg"].ToString());
                return -1;
            }

            aeskey = RsaDecrypt(result["signature"].ToString(), pri_key);

            if (string.IsNullOrEmpty(aeskey))
            {
                UnionPayParm.msg = "解密异常，请检查填写的商户私钥是否正确！";
                return -1;
            }

            string replyData = AESDecrypt(result["data"].ToString(), aeskey);

            if (string.IsNullOrEmpty(replyData))
            {
                UnionPayParm.msg = "解密数据异常，请检查填写的商户私钥是否正确！";
                return -1;
            }


            result = JsonConvert.DeserializeObject<JObject>(replyData);

            if (result["refund_status"]?.ToString() == "1")
            {
                UnionPayParm.msg = "退款成功";
                UnionPayParm.CardNo = result["trade_no"].ToString();
                Km_Log.WriteLog("Pay_Return 退款成功！");
                return 1;
            }
            else if (result["refund_status"]?.ToString() == "2")
            {
                UnionPayParm.msg = "退款失败";
                Km_Log.WriteLog("Pay_Return 退款失败！" + UnionPayParm.msg);
                return -1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Queries by payparm.OrderNo, which after Pay_Cancel or Pay_Return holds the refund's
        /// r_mer_order_id, posting to /industrial/refundQuery/order. Like Pay_Search it reuses the
        /// loaded settings and turns any failed POST into 0; its outcome rules match Pay_Return.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            Dictionary<string, object> queryDicr = new Dictionary<string, object>();
            queryDicr.Add("organiz_no", organiz_no);
            queryDicr.Add("mer_no", mer_no);
            queryDicr.Add("mer_order_id", payparm.OrderNo);
            string aeskey = GetAesKey();
            string plainData = Json.ToJson(queryDicr);
            Km_Log.WriteLog(string.Format("明文:{0}", plainData), string.Empty, null);
            //======
            Dictionary<string, object> baseDic = GetBaseDic();
            baseDic.Add("data", AESEncrypt(plainData, aeskey));
            baseDic.Add("signature", RsaEncrypt(aeskey, pub_key));

            string Return = "";
            string url = wp_url + "/industrial/refundQuery/order";
            bool bl = this.SendDataByPost(url, Json.ToJson(baseDic), out Return);
            if (bl == false) return 0;

            JObject result = JsonConvert.DeserializeObject<JObject>(Return);
            if (result["code"]?.ToString() == "0102")  //处理中
            {
                return 0;
            }
            if (result["code"]?.ToString() != "0000" && result["code"]?.ToString() != "0101")
            {
                UnionPayParm.msg = string.Format("退款失败，返回码{0} {1}", result["code"].ToString(), result["msg"].ToString());
                return -1;
            }

            aeskey = RsaDecrypt(result["signature"].ToString(), pri_key);

            if (string.IsNullOrEmpty(aeskey))
            {
                UnionPayParm.msg = "解密异常，请检查填写的商户私钥是否正确！";
                return -1;
            }

            string replyData = AESDecrypt(result["data"].ToString(), aeskey);

            if (string.IsNullOrEmpty(replyData))
            {
                UnionPayParm.msg = "解密数据异常，请检查填写的商户私钥是否正确！";
                return -1;
            }

            result = JsonConvert.DeserializeObject<JObject>(replyData);

            if (result["refund_status"]?.ToString() == "1")
            {
                UnionPayParm.msg = "退款成功";
                UnionPayParm.CardNo = result["trade_no"].ToString();
                Km_Log.WriteLog("Return_Search 退款成功！");
                return 1;
            }
            else if (result["refund_status"]?.ToString() == "2")
            {
                UnionPayParm.msg = "退款失败";
                Km_Log.WriteLog("Return_Search 退款失败！");
                return -1;
            }
            else
            {
                return 0;
            }
        }
        #endregion

        #endregion

        #region 辅助功能

        /// <summary>
        /// Turns payway_code into a channel name for PayMemo: QR_ALIPAY_BARPAY gives 支付宝,
        /// QR_WECHAT_BARPAY gives 微信 and QR_UNIONPAY_BARPAY gives 银联; null, empty or any other code
        /// gives an empty string.
        /// </summary>
        private string GetPayMemo(string v)
        {
            if (string.IsNullOrEmpty(v)) return "";

            string PayWay = "";
            switch (v)
            {
                case "QR_ALIPAY_BARPAY":
                    PayWay = "支付宝";
                    break;
                case "QR_WECHAT_BARPAY":
                    PayWay = "微信";
                    break;
                case "QR_UNIONPAY_BARPAY":
                    PayWay = "银联";
                    break;
               
                default:
                    break;
            }

            return PayWay;
        }

        /// <summary>
        /// 固定参数
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, object> GetBaseDic()
        {
            // These fields go out unencrypted with every request: serialNo from a separate
            // NewPayOrderNo call, the fixed version 1.0, a 17-digit local timestamp running from
            // the year down to milliseconds, and organiz_no again under the outer name organizNo.
            Dictionary<string, object> baseDic = new Dictionary<string, object>();
            baseDic.Add("serialNo", NewPayOrderNo());
            baseDic.Add("version", "1.0");
            baseDic.Add("timestamp", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            baseDic.Add("organizNo", organiz_no);
            return baseDic;
        }
         

        /// <summary>
        /// Reads all seven settings on every call, so edits to the ini file apply to the next sale
        /// or refund without a restart. It returns true only when none of them is empty; otherwise
        /// it shows the configuration dialog with the constructor's labels and keys and returns
        /// false, whatever the user enters there.
        /// </summary>
        private bool CheckUserSetting()
        {
            Vallanor.Common.Km_IniFile f = new Vallanor.Common.Km_IniFile(IniFileStr);
            wp_url = f.ReadString("UNIONPAY", "wp_url", "");//请求地址
            organiz_no = f.ReadString("UNIONPAY", "wp_organizno", "");//机构号
            mer_no = f.ReadString("UNIONPAY", "wp_merno", "");//商户号
            mer_code = f.ReadString("UNIONPAY", "wp_mercode", "");//内部商户号
            term_code = f.ReadString("UNIONPAY", "wp_termcode", "");//终端号
            pub_key = f.ReadString("UNIONPAY", "wp_pubkey", "");//公钥
            pri_key = f.ReadString("UNIONPAY", "wp_prikey", "");//私钥



            if (string.IsNullOrEmpty(wp_url)
                || string.IsNullOrEmpty(organiz_no)
                || string.IsNullOrEmpty(mer_no)
                || string.IsNullOrEmpty(mer_code)
                || string.IsNullOrEmpty(term_code)
                || string.IsNullOrEmpty(pub_key)
                || string.IsNullOrEmpty(pri_key)
                )
            {
                Km_UnionPayMsgInfo UnionPayMsgInfo = new Km_UnionPayMsgInfo(this.UnionPayParm, IniFileStr, str_name, str_ini);
                UnionPayMsgInfo.ShowDialog();
                return false;
            }

            return true;
        }


        /// <summary>
        /// aes密钥16位
        /// </summary>
        /// <returns></returns>
        private string GetAesKey()
        {
            // A GUID string has 36 characters. Dropping its four dashes leaves 32 hex digits and
            // the first 16 are kept, e.g. 1b4e28ba-2fa1-11d2-883f-0016d3cca427 gives
            // 1b4e28ba2fa111d2.
            return Guid.NewGuid().ToString().Replace("-", "").Substring(0, 16);
        }

        /// <summary>
        /// The AES wrappers pass the key string as given to Km_UnionAES, and the RSA wrappers
        /// create a new RSAHelperC on each call. The callers read an empty return from either
        /// decrypt wrapper as a key problem.
        /// </summary>
        private string AESEncrypt(string json,string key)
        {
            return Km_UnionAES.AES_EncryptECB_base64(json, key);
        }
        private string AESDecrypt(string content,string key)
        {
            return Km_UnionAES.AES_DecryptECB_base64(content, key);
        }

        private string RsaEncrypt(string aeskey,string pubkey)
        {
            return new RSAHelperC().EncryptByPub(aeskey, pubkey);
        }

        /// <summary>
        /// Used only on reply signatures; its result is the AES key for that reply's data.
        /// </summary>
        private string RsaDecrypt(string sign,string prikey)
        {
            string data = new RSAHelperC().DecryptByPri(sign, prikey);
            return data;
        }
        /// <summary>
        /// POST方式请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="content"></param>
        /// <param name="Msg"></param>
        private bool SendDataByPost(string url, string content, out string Msg)
        {
            // On success Msg holds the raw response body. On a WebException it holds the exception
            // message, or 请求超时 for a timeout, and the callers compare against that exact text when
            // deciding to return 0.
            Msg = "";
            try
            {
                Vallanor.Common.Km_Log.WriteLog(string.Format("请求地址{0} 内容{1}", url, content));
                // The JSON text is URL-encoded in UTF-8, and those encoded bytes form the body
                // sent under the JSON content type.
                content = HttpUtility.UrlEncode(content, Encoding.UTF8);
                //请求数据
                HttpWebRequest CFRequest = (HttpWebRequest)WebRequest.Create(url);
                // 20000 ms is 20 seconds; going past it raises a WebException with status Timeout.
                CFRequest.Timeout = 20000;
                CFRequest.ContentType = "application/json";
                CFRequest.Accept = "application/json";
                CFRequest.Method = "POST";
                //发送请求数据
                Stream RequestStream = CFRequest.GetRequestStream();
                byte[] bs = System.Text.Encoding.UTF8.GetBytes(content);
                RequestStream.Write(bs, 0, bs.Length);
                RequestStream.Close();
                //接收返回结果数据
                Stream s = CFRequest.GetResponse().GetResponseStream();
                StreamReader rdr = new StreamReader(s, Encoding.UTF8);
                string Result = rdr.ReadToEnd();
                s.Close();
                rdr.Close();
                Msg = Result;
                Vallanor.Common.Km_Log.WriteLog("返回结果:" + Msg);
                return true;
            }
            catch (WebException ex)
            {
                Vallanor.Common.Km_Log.WriteLog("调用异常:" + ex.Message);
                Msg = ex.Message;
                if (ex.Status == WebExceptionStatus.Timeout)//请求超时
                {
                    Msg = "请求超时";
                }
                return false;
            }
        }
        #endregion
    }
}
