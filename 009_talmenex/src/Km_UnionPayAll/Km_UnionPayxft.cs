/*
 * Connects the point of sale to a scan-code payment gateway through four overrides: a sale, a sale
 * status query, a refund and a refund status query. Each one reads its settings from the UNIONPAY
 * section of kmjxc.ini next to the executable. Each builds a parameter dictionary, signs it with
 * MD5 using the stored key, adds the signature, posts the JSON with a 20-second limit, logs every
 * step and turns the reply into a NumPayAction value. When a sale or refund is not settled at
 * once, the method stores the voucher number and transaction type in the PayParameter and returns
 * WAIT, so the matching search method can query with that number. An exception while posting or
 * parsing closes the loading indicator and passes the voucher number to CheckOrderOverTime, whose
 * result is returned.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Vallanor.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using talmenex.Helper;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// 
    ///  星付通
    /// 
    /// </summary>
    /// 
    public class Km_UnionPayxft : Km_UnionPayClass
    {
        /// <summary>
        /// Static string naming this gateway type; the text after the asterisk is the class name.
        /// </summary>
        public static string UnionType = "XFT:星富通集中收银API5*Km_UnionPayxft";

        /// <summary>
        /// Same path that Ini opens; it is handed to the settings dialog along with the name, key
        /// and hint arrays.
        /// </summary>
        public string IniFileStr = (Application.StartupPath + "\\kmjxc.ini");                                                    //取系统路径
        private Km_IniFile Ini;                                                //取银联配置信息
        public Km_UnionPayxft()//初始化银联相关配置
        {
            // The three arrays below run in parallel: index i gives one setting's on-screen label,
            // its key under UNIONPAY, and its input hint. Adding a setting therefore means adding
            // one entry to each array at the same position, and the key must match the name the
            // pay methods read.
            this.Ini = new Km_IniFile(Application.StartupPath + "\\kmjxc.ini"); 
                str_name = new string[] { "请求域名", "app_id", "商户号", "门店编码", "MD5密钥" };
                str_ini = new string[] { "url", "app_id", "merchant_code", "store_code", "md5key" };
                str_Desc = new string[] { "请填写银行方的域名地址,如：https://xlink.91xft.cn",
                                                 "请填写银行方提供的APPID,如:YOUR_APP_ID",    
                                                 "请填写银行方提供的商户编码,如:YOUR_MERCHANT_CODE",
                                                 "请填写银行方提供的门店编号,如:YOUR_STORE_CODE",
                                                 "请填写银行方提供的MD5密钥,如:YOUR_MD5_KEY" };
            funType = "5";                                            
        }
        //消费接口
        public override int Pay_Detail(PayParameter payparm)
        {
            #region 银行配置参数
            string UrlStr = Ini.ReadString("UNIONPAY", "url", "https://xlink.91xft.cn");
            string app_id = Ini.ReadString("UNIONPAY", "app_id", "");
            string merchant_code = Ini.ReadString("UNIONPAY", "merchant_code", "");
            string store_code = Ini.ReadString("UNIONPAY", "store_code", "");
            // A fresh voucher number is made on every call, before settings are checked; it is
            // sent as out_trade_no and, if the sale stays pending, becomes the number Pay_Search
            // queries.
            string PayOrderNo = NewPayOrderNo(0); //交易凭证号
            string md5key = Ini.ReadString("UNIONPAY", "md5key", "");
            

            #endregion
            
            #region 判断银行配置参数
            // A blank url, app_id, merchant code or key opens the settings dialog before anything
            // is sent to the gateway.
            if (UrlStr == "" || app_id == "" || merchant_code == "" || md5key == "")
            {
                Km_UnionPayMsgInfo kuj = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, str_memo, str_Desc);
                kuj.ShowDialog();
                // The settings dialog cancels the payment only when it returns a non-empty
                // message. An empty ReTurn lets the sale go on with the values read again below.
                if (kuj.ReTurn != "")
                {
                    UnionPayParm.msg = kuj.ReTurn;
                    return (int)NumPayAction.CANCEL;
                }
                // The settings are read again after the dialog closes, so values saved there are
                // used for this same sale.
                UrlStr = Ini.ReadString("UNIONPAY", "url", "https://xlink.91xft.cn");
                app_id = Ini.ReadString("UNIONPAY", "app_id", "");
                merchant_code = Ini.ReadString("UNIONPAY", "merchant_code", "");
                store_code = Ini.ReadString("UNIONPAY", "store_code", "");
                md5key = Ini.ReadString("UNIONPAY", "md5key", "");
            }
            #endregion

            //获取条码
            Km_UnionPaywayInfo kwf = new Km_UnionPaywayInfo("W");
            // Modal dialog that collects the customer's payment code; an empty Returns means the
            // cashier cancelled, and the sale stops without contacting the gateway.
            kwf.ShowDialog();
            string payCode = kwf.Returns;
            if (payCode == "")
            {
                UnionPayParm.msg = "取消微信支付宝消费操作!";
                return (int)NumPayAction.CANCEL;
            }
            // PayMemo records the payment way that GetPayWay derives from the scanned code.
            UnionPayParm.PayMemo = GetPayWay(payCode);//根据返回支付方式获取该银行支持的支付方式

            //请求访问地址
            UrlStr = UrlStr.TrimEnd('/') + "/transaction/unify/charge/pay";
            Km_Log.WriteLog("消费 请求地址：" + UrlStr, "", null);


            // The payment code travels inside extra as auth_code; extra is turned into its own
            // JSON text first, so the gateway receives it as a string value, not a nested object.
            Dictionary<string, object> extra = new Dictionary<string, object>
            {
                {"auth_code",payCode}
            };
            // amount is SaleMoney multiplied by 100, which scales the sale to the smallest unit: a
            // sale of 12.34 becomes 1234 before ToString turns it into text.
            var param = new Dictionary<string, object>
            {
                { "app_id", app_id }, { "merchant_code", merchant_code }, { "store_code", store_code },
                {"out_trade_no", PayOrderNo }, {"client_ip", CommonHelper.GetIPAddress()  },
                {"amount", (UnionPayParm.SaleMoney * 100).ToString()  }, { "subject", "消费"  },
                { "body", "扫码支付" }, { "description", "扫码支付" }, { "extra", Json.ToJson(extra)},
                { "sign_type", "MD5" }
             };


            // The signature is computed before sign is added, so it covers every other field,
            // sign_type included; adding sign first would feed the signature into its own input.
            string sign = Md5Helper.CreateSignMd5(param, md5key, "key");
            Km_Log.WriteLog("消费 签名：" + sign, "", null);
            param.Add("sign", sign);
                
            string postDataStr = Json.ToJson(param);        
            
            Km_Log.WriteLog("消费 传入参数：" + postDataStr, "", null);

            // Everything from the post to reading state sits inside the try, so a timeout, a
            // non-JSON reply or a missing field all reach the catch below.
            try
            {
                //调用检测网关结果
                string CHKResult = ClassDoPost(UrlStr, postDataStr, "application/json", "application/json", 20);
                Km_Log.WriteLog("消费 返回参数：" + CHKResult, "", null);

                JObject respJO = JsonConvert.DeserializeObject<JObject>(CHKResult);//解析返回结果

                // A missing code or message field makes the JObject indexer return null, and
                // ToString on it throws, which also lands in the catch.
                string code = (respJO["code"]).ToString();
                string message = (respJO["message"]).ToString();

                // The gateway marks success with an empty code; any non-empty code is treated as a
                // failure, and the message is shown with it.
                if (code != "")
                {
                    UnionPayParm.msg = "消费失败!错误码:" + code + "; 错误描述:" + message;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return (int)NumPayAction.FAIL;
                }
                else
                {
                    // data is turned back into text and parsed again to read its state field.
                    JObject respJOData = JsonConvert.DeserializeObject<JObject>((respJO["data"]).ToString());
                    string state = (respJOData["state"]).ToString();

                    // Only state 01 or 98 ends the sale as failed, with 98 described as closed;
                    // every other state, 00 included, returns WAIT, so success is confirmed only
                    // by Pay_Search.
                    if (state == "01" || state == "98")
                    {
                        UnionPayParm.msg = "消费失败!订单状态:" + state + "; 状态描述:" + (state == "98" ? "已关闭!" : "支付失败!");
                        Km_Log.WriteLog(UnionPayParm.msg, "", null);
                        return (int)NumPayAction.FAIL;
                    }
                    //待查询的交易凭证号
                    payparm.PayType = NumPayType.Pay;
                    // Pay_Search reads OrderNo from this same PayParameter, so it must hold the
                    // out_trade_no just sent.
                    payparm.OrderNo = PayOrderNo;
                    return (int)NumPayAction.WAIT;
                }
            }
            catch (Exception ex)
            {
                // The loading indicator is closed before control passes to CheckOrderOverTime, and
                // its return value becomes the sale's result as it stands.
                Km_PayLoading.EndLoading();
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);

                string exMsg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + PayOrderNo;
                int CheckRes = this.CheckOrderOverTime(PayOrderNo, "消费/SALE", exMsg, "");

                return CheckRes;
            }
        }

        //消费查询接口
        public override int Pay_Search(PayParameter payparm)
        {

            #region 银行配置参数
            // Unlike the sale, this query does no blank-settings check and shows no dialog, and it
            // sends no store_code.
            string UrlStr = Ini.ReadString("UNIONPAY", "url", "https://xlink.91xft.cn");
            string app_id = Ini.ReadString("UNIONPAY", "app_id", "");
            string merchant_code = Ini.ReadString("UNIONPAY", "merchant_code", "");
            string md5key = Ini.ReadString("UNIONPAY", "md5key", "");
            #endregion
                     
            //请求访问地址
            UrlStr = UrlStr.TrimEnd('/') + "/transaction/unify/charge/query";
            // TryCount comes from the caller and is used here only in the log text.
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询 请求地址：" + UrlStr, "", null);
            
            // out_trade_no is payparm.OrderNo, the voucher Pay_Detail stored when it returned
            // WAIT.
            var param = new Dictionary<string, object>
            {
                { "app_id", app_id }, { "merchant_code",merchant_code},
                {"out_trade_no", payparm.OrderNo }, {"client_ip", CommonHelper.GetIPAddress()  },
                { "sign_type", "MD5" }
             };

            string sign = Md5Helper.CreateSignMd5(param, md5key, "key");
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询  签名：" + sign, "", null);
            param.Add("sign", sign);

            string postDataStr = Json.ToJson(param);
            
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询  传入参数：" + postDataStr, "", null);

            try
            {
                //调用检测网关结果
                string CHKResult = ClassDoPost(UrlStr, postDataStr, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询  返回参数：" + CHKResult, "", null);

                JObject respJO = JsonConvert.DeserializeObject<JObject>(CHKResult);//解析返回结果

                string code = (respJO["code"]).ToString();
                string message = (respJO["message"]).ToString();


                // Same rule as the sale: an empty code means the query itself succeeded.
                if (code != "")
                {
                    UnionPayParm.msg = "消费失败!错误码:" + code + "; 错误描述:" + message;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return (int)NumPayAction.FAIL;
                }
                else
                {
                    JObject respJOData = JsonConvert.DeserializeObject<JObject>((respJO["data"]).ToString()); 
                    string state = (respJOData["state"]).ToString();
                    // third_trade_no is read before state is checked, so a reply without it throws
                    // even for a pending state and goes to manual confirmation.
                    string transactionId = (respJOData["third_trade_no"]).ToString();

                    // 00 is the only success; CardNo then receives the gateway's transaction
                    // number. 01 and 98 fail, and any other state returns WAIT, leaving the order
                    // pending.
                    if (state == "00")
                    {
                        UnionPayParm.msg = "消费成功！";
                        Km_Log.WriteLog(UnionPayParm.msg, "", null);
                        UnionPayParm.CardNo = transactionId;
                        return (int)NumPayAction.SUCCESS;
                    }
                    else if (state == "01" || state == "98")
                    {
                        UnionPayParm.msg =  "消费失败!订单状态:" + state + "; 状态描述:" + (state == "98" ? "已关闭!" : "支付失败!");
                        Km_Log.WriteLog(UnionPayParm.msg, "", null);
                        return (int)NumPayAction.FAIL;
                    }
                    else
                    {
                        return (int)NumPayAction.WAIT;
                    }
                }
            }
            catch (Exception ex)
            {
                Km_PayLoading.EndLoading();
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);

                string exMsg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + payparm.OrderNo;
                // The sale label is passed with the stored voucher, the same label Pay_Detail
                // uses.
                int CheckRes = this.CheckOrderOverTime(payparm.OrderNo, "消费/SALE", exMsg, "");

                return CheckRes;
            }
        }

        //退款
        public override int Return_Detail(PayParameter payparm)
        {
            #region 银行配置参数
            string UrlStr = Ini.ReadString("UNIONPAY", "url", "https://xlink.91xft.cn");
            string app_id = Ini.ReadString("UNIONPAY", "app_id", "");
            string merchant_code = Ini.ReadString("UNIONPAY", "merchant_code", "");
            // The refund gets its own new voucher number, sent as out_refund_no and stored in
            // OrderNo if the refund stays pending.
            string PayOrderNo = NewPayOrderNo(0); //交易凭证号
            string md5key = Ini.ReadString("UNIONPAY", "md5key", "");
            #endregion

            #region 判断银行配置参数
            if (UrlStr == "" || app_id == "" || merchant_code == "" || md5key == "")
            {
                Km_UnionPayMsgInfo kuj = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, str_memo, str_Desc);
                kuj.ShowDialog();
                if (kuj.ReTurn != "")
                {
                    UnionPayParm.msg = kuj.ReTurn;
                    return (int)NumPayAction.CANCEL;
                }
                UrlStr = Ini.ReadString("UNIONPAY", "url", "https://xlink.91xft.cn");
                app_id = Ini.ReadString("UNIONPAY", "app_id", "");
                md5key = Ini.ReadString("UNIONPAY", "md5key", "");
            }
            #endregion

            // The dialog is opened in W1 mode; the text it returns is sent as third_trade_no, the
            // gateway's number for the original payment.
            Km_UnionPaywayInfo kwf = new Km_UnionPaywayInfo("W1");
            kwf.ShowDialog();
            string payCode = kwf.Returns;


            // An empty entry cancels the refund before any request is built.
            if (payCode == "")
            {
                UnionPayParm.msg = "取消微信支付宝退款操作!";
                return (int)NumPayAction.CANCEL;
            }

            //请求访问地址
            UrlStr = UrlStr.TrimEnd('/') + "/transaction/unify/charge/refund";
            Km_Log.WriteLog("退款 请求地址：" + UrlStr, "", null);
            
            // total_amount and refund_amount are both SaleMoney times 100, so the request always
            // asks for the whole amount: 50.00 is sent as 5000 in both fields.
            var param = new Dictionary<string, object>
            {
                { "app_id", app_id },  {"third_trade_no", payCode  },
                {"out_refund_no", PayOrderNo }, {"total_amount", (UnionPayParm.SaleMoney * 100).ToString() },
                {"refund_amount", (UnionPayParm.SaleMoney * 100).ToString()  }, { "subject", "退款"  },
                { "body", "扫码退款" }, { "description", "扫码退款" },
                { "sign_type", "MD5" }
             };
            
            
            // As in the sale, the signature covers every field above and is added only after it is
            // computed.
            string sign = Md5Helper.CreateSignMd5(param, md5key, "key");
            Km_Log.WriteLog("退款 签名：" + sign, "", null);
            param.Add("sign", sign);

            string postDataStr = Json.ToJson(param);

            Km_Log.WriteLog("退款 传入参数：" + postDataStr, "", null);

            try
            {
                //调用检测网关结果
                string CHKResult = ClassDoPost(UrlStr, postDataStr, "application/json", "application/json", 20);
                Km_Log.WriteLog("退款 返回参数：" + CHKResult, "", null);

                JObject respJO = JsonConvert.DeserializeObject<JObject>(CHKResult);//解析返回结果

                string code = (respJO["code"]).ToString();
                string message = (respJO["message"]).ToString();

                // A non-empty code fails the refund with the gateway's code and message.
                if (code != "")
                {
                    UnionPayParm.msg = "退款失败!错误码:" + code + "; 错误描述:" + message;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return (int)NumPayAction.FAIL;
                }
                else
                {
                    JObject respJOData = JsonConvert.DeserializeObject<JObject>((respJO["data"]).ToString());
                    string state = (respJOData["state"]).ToString();
                    string transactionId = (respJOData["third_trade_no"]).ToString();

                    // Unlike the sale, a refund that reports 00 in its first reply succeeds here,
                    // with no query needed.
                    if (state == "00")
                    {
                        UnionPayParm.msg = " 退款成功！";
                        Km_Log.WriteLog(UnionPayParm.msg, "", null);
                        UnionPayParm.CardNo = transactionId;
                        return (int)NumPayAction.SUCCESS;
                    }
                    else if (state == "01" || state == "98")
                    {
                        // States 01 and 98 end the refund as failed; 98 is described as closed.
                        UnionPayParm.msg = "退款失败!订单状态:" + state + "; 状态描述:" + (state == "98" ? "已关闭!" : "支付失败!");
                        Km_Log.WriteLog(UnionPayParm.msg, "", null);
                        return (int)NumPayAction.FAIL;
                    }

                    // Any other state leaves the refund pending; Return_Search sends this OrderNo
                    // as out_trade_no to the query endpoint.
                    payparm.PayType = NumPayType.Return;
                    payparm.OrderNo = PayOrderNo;
                    return (int)NumPayAction.WAIT;
                }
            }
            catch (Exception ex)
            {
                // Same hand-off as the sale, with the refund voucher and the refund label.
                Km_PayLoading.EndLoading();
                Km_Log.WriteLog("退款 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);

                string exMsg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + PayOrderNo;
                int CheckRes = this.CheckOrderOverTime(PayOrderNo, "退款/RETURN", exMsg, "");

                return CheckRes;
            }
        }

        //查询接口
        public override int Return_Search(PayParameter payparm)
        {
            #region 银行配置参数
            // Settings are read without a blank check, as in Pay_Search; store_code is not sent
            // here either.
            string UrlStr = Ini.ReadString("UNIONPAY", "url", "https://xlink.91xft.cn");
            string app_id = Ini.ReadString("UNIONPAY", "app_id", "");
            string merchant_code = Ini.ReadString("UNIONPAY", "merchant_code", "");
            string md5key = Ini.ReadString("UNIONPAY", "md5key", "");
            #endregion

            //请求访问地址
            UrlStr = UrlStr.TrimEnd('/') + "/transaction/unify/charge/query";
            // Refund status uses the same query path as sale status, told apart only by the
            // voucher number in OrderNo.
            Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 请求地址：" + UrlStr, "", null);
                       
            
            // out_trade_no carries the out_refund_no that Return_Detail stored in OrderNo.
            var param = new Dictionary<string, object>
            {
                { "app_id", app_id }, { "merchant_code", merchant_code },
                {"out_trade_no", payparm.OrderNo }, {"client_ip", CommonHelper.GetIPAddress()  },  
                { "sign_type", "MD5" }
             };
            
            string sign = Md5Helper.CreateSignMd5(param, md5key, "key");
            Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询  签名：" + sign, "", null);
            param.Add("sign", sign);

            string postDataStr = Json.ToJson(param);
            
            Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询  传入参数：" + postDataStr, "", null);

            try
            {
                //调用检测网关结果
                string CHKResult = ClassDoPost(UrlStr, postDataStr, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询  返回参数：" + CHKResult, "", null);

                JObject respJO = JsonConvert.DeserializeObject<JObject>(CHKResult);//解析返回结果

                string code = (respJO["code"]).ToString();
                string message = (respJO["message"]).ToString();

                // An empty code means the query itself succeeded; otherwise the refund is reported
                // as failed.
                if (code != "")
                {
                    UnionPayParm.msg = "退款失败!错误码:" + code + "; 错误描述:" + message;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return (int)NumPayAction.FAIL;
                }
                else
                {
                    JObject respJOData = JsonConvert.DeserializeObject<JObject>((respJO["data"]).ToString());
                    string state = (respJOData["state"]).ToString();
                    // As in Pay_Search, a reply missing third_trade_no throws before state is
                    // checked and goes to manual confirmation.
                    string transactionId = (respJOData["third_trade_no"]).ToString();

                    // 00 completes the refund and stores the gateway's transaction number in
                    // CardNo; 01 or 98 fail it; any other state returns WAIT.
                    if (state == "00")
                    {
                        UnionPayParm.msg = "退款成功！";
                        Km_Log.WriteLog(UnionPayParm.msg, "", null);
                        UnionPayParm.CardNo = transactionId;
                        return (int)NumPayAction.SUCCESS;
                    }
                    else if (state == "01" || state == "98")
                    {
                        UnionPayParm.msg = "退款失败!订单状态:" + state + "; 状态描述:" + (state == "98" ? "已关闭!" : "支付失败!");
                        Km_Log.WriteLog(UnionPayParm.msg, "", null);
                        return (int)NumPayAction.FAIL;
                    }
                    else
                    {
                        return (int)NumPayAction.WAIT;
                    }
                }
            }
            catch (Exception ex)
            {
                Km_PayLoading.EndLoading();
                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);

                string exMsg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + payparm.OrderNo;
                // Hands the stored refund voucher and this query's own label to CheckOrderOverTime
                // and returns its result.
                int CheckRes = this.CheckOrderOverTime(payparm.OrderNo, "退货/RETURN", exMsg, "");

                return CheckRes;
            }
        }
    }
}
