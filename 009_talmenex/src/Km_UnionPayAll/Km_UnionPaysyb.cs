/*
 * Runs sale, sale query, refund and refund query against a barcode payment gateway by posting JSON
 * over HTTP. It reads its settings from the UNIONPAY section of an INI file, and the sale and
 * refund paths open a settings dialog when any of them is blank. Every call starts from the same
 * base fields, adds an MD5 key_sign through Md5Helper.CreateNoSortSignMd5, posts, and maps
 * return_code, result_code and trade_state to 1 (success), -1 (failure) or 0 (unknown). Messages
 * and the channel or refund number go into the inherited UnionPayParm. When a sale or refund ends
 * as unknown, the order number and PayType are stored in payparm so the matching query method can
 * send them back.
 */
using System;
using System.Collections.Generic;
using Vallanor.Common;
using System.Windows.Forms;
using talmenex.Helper;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// Gateway adapter that plugs into Km_UnionPayClass by overriding its four transaction methods,
    /// and keeps its settings in the INI file named by IniFileStr.
    /// </summary>
    public class Km_UnionPaysyb : Km_UnionPayClass
    {
        /// <summary>
        /// Static and public, so the settings dialog is handed the same file path that Ini reads
        /// from; anything the dialog saves there is seen on the next ReadString call.
        /// </summary>
        public static String IniFileStr = Application.StartupPath + "\\kmjxc.ini";
        /// <summary>
        /// Each ReadString goes to the file when it is called, not to a cached copy, which is why
        /// the methods can re-read values after the settings dialog closes.
        /// </summary>
        private Vallanor.Common.Km_IniFile Ini = new Km_IniFile(Km_UnionPaysyb.IniFileStr);
        public Km_UnionPaysyb()
        {
            //配置信息
            str_name = new string[] { "请求地址", "商户号", "终端号", "md5密钥" };
            // Index-aligned with str_name and str_Desc: entry i of each array describes the same
            // setting. These keys must match the keys read from the UNIONPAY section, or the
            // dialog and the readers will disagree.
            str_ini = new string[] { "url", "merchant_no", "terminal_id", "md5key" };
            str_Desc = new string[] { "请填写银行提供的请求地址，如:https://pay.lcsw.cn/lcsw/pay/100", "请填写银行提供的商户号，如:000000000000000", "请填写银行提供的终端号，如:00000000", "请填写银行提供的md5密钥，如:YOUR_MD5_KEY" };
            funType = "5";

        }
        #region 银联综合类
        /// <summary>
        /// 消费
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns>-1：失败；1：成功；0：银行无法返回成功或失败（异常）</returns>
        public override int Pay_Detail(PayParameter payparm)
        {
            // Holds the code scanned in the payment-way dialog; an empty value means the cashier
            // cancelled.
            string str_AuthCode = "";//授权码

            //读取配置文件参数
            string str_url = Ini.ReadString("UNIONPAY", "url", "");//请求地址
            string merchant_no = Ini.ReadString("UNIONPAY", "merchant_no", "");//商户号
            string terminal_id = Ini.ReadString("UNIONPAY", "terminal_id", "");//终端号
            // A fresh number from NewPayOrderNo(0) is sent as terminal_trace. It is also put into
            // the exception message so the cashier can quote it.
            string pos_no = NewPayOrderNo(0);//设备号
            string access_token = Ini.ReadString("UNIONPAY", "md5key", "");//md5密钥

            // One blank setting is enough to open the settings dialog before any request is built.
            if (str_url == "" || merchant_no == "" || terminal_id == "" || access_token == "")
            {
                Km_UnionPayMsgInfo frmKm_UnionPayMsgInfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                frmKm_UnionPayMsgInfo.ShowDialog();
                // A non-empty ReTurn from the dialog ends the sale with that text as the message.
                // An empty ReTurn lets the sale continue with freshly re-read settings.
                if (frmKm_UnionPayMsgInfo.ReTurn != "")
                {
                    UnionPayParm.msg = frmKm_UnionPayMsgInfo.ReTurn;
                    return -1;
                }
                // Re-read after the dialog because it may have written new values to the INI file.
                str_url = Ini.ReadString("UNIONPAY", "url", "");
                merchant_no = Ini.ReadString("UNIONPAY", "merchant_no", "");
                terminal_id = Ini.ReadString("UNIONPAY", "terminal_id", "");
                access_token = Ini.ReadString("UNIONPAY", "md5key", "");
            }
            //支付宝和微信切换判断
            Km_UnionPaywayInfo frmKm_UnionPaywayInfo = new Km_UnionPaywayInfo("W");
            // The dialog opened in "W" mode hands back the customer's code through Returns.
            frmKm_UnionPaywayInfo.ShowDialog();
            str_AuthCode = frmKm_UnionPaywayInfo.Returns;
            if (str_AuthCode == "")
            {
                UnionPayParm.msg = "取消微信支付宝消费操作！";
                return -1;
            }
            // TrimEnd keeps the path clean whether or not the configured url ends with a slash:
            // "base/" and "base" both become "base/barcodepay".
            str_url = str_url.TrimEnd('/') + "/barcodepay";
            Km_Log.WriteLog("消费 地址 ==> " + str_url, "", null);

            // Base fields shared by all four operations. service_id is 010 here, 020 in both query
            // methods and 030 for refund.
            Dictionary<string, object> dic = new Dictionary<string, object>
            {
                { "pay_ver", "100" },
                { "pay_type","000" },
                { "service_id", "010" },
                { "merchant_no", merchant_no },
                { "terminal_id", terminal_id },
                { "terminal_trace", pos_no }
            };
            // terminal_time is local time as 14 digits: year, month, day, hour, minute, second.
            dic.Add("terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss"));
            dic.Add("auth_no", str_AuthCode);
            // The gateway takes the amount in hundredths, so a SaleMoney of 12.5 is sent as 1250
            // (formatted by the value's ToString).
            dic.Add("total_fee", (UnionPayParm.SaleMoney * 100).ToString());

            // The signature covers only the fields in dic at this moment. The md5key setting is
            // passed under the name access_token.
            String key_sign = Md5Helper.CreateNoSortSignMd5(dic, "access_token", access_token);//key_sign 加签
            Km_Log.WriteLog("消费 加签 ==> " + key_sign, "", null);
            dic.Add("key_sign", key_sign);
            // terminal_ip is added after signing, so it is not covered by key_sign.
            dic.Add("terminal_ip", CommonHelper.GetIPAddress());

            string dataJson = Json.ToJson(dic);
            Km_Log.WriteLog("消费 传入参数：" + dataJson, "", null);
            try
            {
                // ClassDoPost comes from the base class. Anything it throws, and any parse
                // failure, lands in the catch block below.
                string reslutMsg = ClassDoPost(str_url, dataJson, "application/json", "application/json", 20);
                Km_Log.WriteLog("消费 银行返回：" + reslutMsg, "", null);
                // A body that is not a JSON object makes the cast or the parse throw. A missing
                // field makes its indexer return null, and the following ToString then throws, so
                // malformed replies also reach the catch block.
                Newtonsoft.Json.Linq.JObject jo = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(reslutMsg);
                string return_code = jo["return_code"].ToString();
                string return_msg = jo["return_msg"].ToString();
                Km_Log.WriteLog("消费 返回码:" + return_code + ";结果描述：" + return_msg + ";", "", null);
                //返回失败，直接终止
                if (return_code != "01")
                {
                    UnionPayParm.msg = "消费失败：返回码:" + return_code + ";结果描述：" + return_msg;
                    return -1;

                }

                string result_code = jo["result_code"].ToString();
                //01=支付成功，02=支付失败,99=用户支付中，需要输入密码
                if (result_code == "01")
                {
                    UnionPayParm.msg = "消费成功";
                    // The channel's order number is handed back to the caller through CardNo.
                    string channel_order_no = jo["channel_order_no"].ToString();
                    Km_Log.WriteLog("消费 银行渠道订单号：" + channel_order_no, "", null);
                    UnionPayParm.CardNo = channel_order_no;
                    return 1;
                }
                // 02 ends the sale as a failure here. A payment still waiting for the customer's
                // password (99) falls through and is polled.
                if (result_code == "02")
                {
                    UnionPayParm.msg = "消费失败：返回码:" + result_code + ";结果描述：" + return_msg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                // A result_code other than 01 or 02 counts as unknown. Storing out_trade_no in
                // payparm lets Pay_Search query this payment later, since it sends payparm.OrderNo
                // as out_trade_no.
                string paramOut_trade_no = jo["out_trade_no"].ToString();
                // PayType tells the later query which kind of transaction the stored OrderNo
                // belongs to.
                payparm.PayType = NumPayType.Pay;
                payparm.OrderNo = paramOut_trade_no;
                return 0;

            }
            catch (Exception e)
            {
                // Any exception means the outcome is not known. The result of CheckOrderOverTime,
                // given this request's pos_no, payparm and a message for manual checking, is
                // returned as is.
                Km_Log.WriteLog("消费 返回数据异常:" + e.Message.ToString(), "", null);
                String _value = "银联交易结果获取异常，请人工确认交易结果!\n" + e.Message + "\n银联交易凭证号：" + pos_no;
                // PayType is set before the hand-off so CheckOrderOverTime sees the transaction
                // kind.
                payparm.PayType = NumPayType.Pay;
                return CheckOrderOverTime(pos_no, payparm, _value);
            }
        }
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns>-1：失败；1：成功；0：银行无法返回成功或失败（异常）</returns>
        public override int Pay_Search(PayParameter payparm)
        {
            //读取配置文件参数
            string str_url = Ini.ReadString("UNIONPAY", "url", "");//请求地址
            string merchant_no = Ini.ReadString("UNIONPAY", "merchant_no", "");//商户号
            string terminal_id = Ini.ReadString("UNIONPAY", "terminal_id", "");//终端号
            // Each query sends a new terminal_trace of its own. The payment being asked about is
            // named only by out_trade_no.
            string pos_no = NewPayOrderNo(0);//设备号
            string access_token = Ini.ReadString("UNIONPAY", "md5key", "");//md5密钥

            str_url = str_url.TrimEnd('/') + "/query";
            // TryCount appears in every log line so the attempts of one polling sequence can be
            // told apart.
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询 地址 ==> " + str_url, "", null);

            Dictionary<string, object> dic = new Dictionary<string, object>
            {
                { "pay_ver", "100" },
                { "pay_type","000" },
                { "service_id", "020" },
                { "merchant_no", merchant_no },
                { "terminal_id", terminal_id },
                { "terminal_trace", pos_no }
            };
            dic.Add("terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss"));
            // payparm.OrderNo must already hold the out_trade_no that Pay_Detail stored on an
            // unknown result.
            dic.Add("out_trade_no", payparm.OrderNo);

            String key_sign = Md5Helper.CreateNoSortSignMd5(dic, "access_token", access_token);//key_sign 加签
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询 加签 ==> " + key_sign, "", null);
            dic.Add("key_sign", key_sign);

            string dataJson = Json.ToJson(dic);
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询 传入参数：" + dataJson, "", null);
            int reInt;
            try
            {
                string reslutMsg = ClassDoPost(str_url, dataJson, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询 银行返回：" + reslutMsg, "", null);
                Newtonsoft.Json.Linq.JObject jo = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(reslutMsg);
                string return_code = jo["return_code"].ToString();
                string return_msg = jo["return_msg"].ToString();
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询 返回码:" + return_code + ";结果描述：" + return_msg + ";", "", null);
                //返回失败，直接终止
                if (return_code != "01")
                {
                    // A transport-level failure of the query ends polling with -1, and the message
                    // text names the sale.
                    UnionPayParm.msg = "消费失败：返回码:" + return_code + ";结果描述：" + return_msg;
                    return -1;

                }

                string result_code = jo["result_code"].ToString();
                //01=查询成功，02=查询失败
                if (result_code == "01")
                {
                    // With result_code 01, trade_state decides the outcome: SUCCESS gives 1,
                    // USERPAYING or NOPAY gives 0, and any other state gives -1.
                    string trade_state = jo["trade_state"].ToString();
                    string channel_order_no = jo["channel_order_no"].ToString();
                    Km_Log.WriteLog("消费 银行渠道订单号：" + channel_order_no, "", null);

                    if (trade_state == "SUCCESS")
                    {
                        UnionPayParm.msg = "消费成功";
                        UnionPayParm.CardNo = channel_order_no;
                        return 1;
                    }
                    if (trade_state == "USERPAYING" || trade_state == "NOPAY")
                    {
                        // Still waiting on the customer, so 0 leaves the payment open and sets no
                        // message.
                        return 0;
                    }
                    UnionPayParm.msg = "消费失败：返回订单状态:" + trade_state;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                if (result_code == "02")
                {
                    UnionPayParm.msg = "消费失败：返回码:" + result_code + ";结果描述：" + return_msg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                // A result_code other than 01 or 02 leaves the outcome unknown.
                return 0;

            }
            catch (Exception e)
            {
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询 返回数据异常:" + e.Message.ToString(), "", null);
                String _value = "银联交易结果获取异常，请人工确认交易结果!\n" + e.Message + "\n银联交易凭证号：" + pos_no;
                payparm.PayType = NumPayType.Pay;
                // reInt is assigned only here; every path inside try returns directly.
                reInt = CheckOrderOverTime(pos_no, payparm, _value);
            }
            return reInt;
        }
        /// <summary>
        /// 退款
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns>-1：失败；1：成功；0：银行无法返回成功或失败（异常）</returns>
        public override int Return_Detail(PayParameter payparm)
        {
            // Receives the original order number typed in the "W1" dialog; empty means the refund
            // was cancelled.
            string str_OrderNo = "";//原订单号

            //读取配置文件参数
            string str_url = Ini.ReadString("UNIONPAY", "url", "");//请求地址
            string merchant_no = Ini.ReadString("UNIONPAY", "merchant_no", "");//商户号
            string terminal_id = Ini.ReadString("UNIONPAY", "terminal_id", "");//终端号
            string pos_no = NewPayOrderNo(0);//设备号
            string access_token = Ini.ReadString("UNIONPAY", "md5key", "");//md5密钥

            // Same settings check and dialog as in Pay_Detail.
            if (str_url == "" || merchant_no == "" || terminal_id == "" || access_token == "")
            {
                Km_UnionPayMsgInfo frmKm_UnionPayMsgInfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                frmKm_UnionPayMsgInfo.ShowDialog();
                if (frmKm_UnionPayMsgInfo.ReTurn != "")
                {
                    UnionPayParm.msg = frmKm_UnionPayMsgInfo.ReTurn;
                    return -1;
                }
                str_url = Ini.ReadString("UNIONPAY", "url", "");
                merchant_no = Ini.ReadString("UNIONPAY", "merchant_no", "");
                terminal_id = Ini.ReadString("UNIONPAY", "terminal_id", "");
                access_token = Ini.ReadString("UNIONPAY", "md5key", "");
            }
            //输入原订单号
            Km_UnionPaywayInfo frmKm_UnionPaywayInfo = new Km_UnionPaywayInfo("W1");
            frmKm_UnionPaywayInfo.ShowDialog();
            // Whatever the dialog returns is sent unchanged as out_trade_no to identify the
            // payment being refunded.
            str_OrderNo = frmKm_UnionPaywayInfo.Returns;
            if (str_OrderNo == "")
            {
                UnionPayParm.msg = "取消微信支付宝退款操作！";
                return -1;
            }
            // Same trimming as the sale path, with the refund endpoint.
            str_url = str_url.TrimEnd('/') + "/refund";
            Km_Log.WriteLog("退款 地址 ==> " + str_url, "", null);

            Dictionary<string, object> dic = new Dictionary<string, object>
            {
                { "pay_ver", "100" },
                { "pay_type","000" },
                { "service_id", "030" },
                { "merchant_no", merchant_no },
                { "terminal_id", terminal_id },
                { "terminal_trace", pos_no }
            };
            dic.Add("terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss"));
            // The refund amount is the current SaleMoney in hundredths, not an amount read from
            // the original payment.
            dic.Add("refund_fee", (UnionPayParm.SaleMoney * 100).ToString());
            dic.Add("out_trade_no", str_OrderNo);

            String key_sign = Md5Helper.CreateNoSortSignMd5(dic, "access_token", access_token);//key_sign 加签
            Km_Log.WriteLog("退款 加签 ==> " + key_sign, "", null);
            dic.Add("key_sign", key_sign);

            string dataJson = Json.ToJson(dic);
            Km_Log.WriteLog("退款 传入参数：" + dataJson, "", null);
            try
            {
                string reslutMsg = ClassDoPost(str_url, dataJson, "application/json", "application/json", 20);
                Km_Log.WriteLog("退款 银行返回：" + reslutMsg, "", null);
                Newtonsoft.Json.Linq.JObject jo = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(reslutMsg);
                string return_code = jo["return_code"].ToString();
                string return_msg = jo["return_msg"].ToString();
                Km_Log.WriteLog("退款 返回码:" + return_code + ";结果描述：" + return_msg + ";", "", null);
                //返回失败，直接终止
                if (return_code != "01")
                {
                    UnionPayParm.msg = "退款失败：返回码:" + return_code + ";结果描述：" + return_msg;
                    return -1;
                }

                string result_code = jo["result_code"].ToString();
                //01=退款成功，02=退款失败
                if (result_code == "01")
                {
                    UnionPayParm.msg = "退款成功";
                    // On success the refund number, not a channel number, is handed back through
                    // CardNo.
                    string out_refund_no = jo["out_refund_no"].ToString();
                    Km_Log.WriteLog("退款成功 退款单号：" + out_refund_no, "", null);
                    UnionPayParm.CardNo = out_refund_no;
                    return 1;
                }
                if (result_code == "02")
                {
                    UnionPayParm.msg = "退款失败：返回码:" + result_code + ";结果描述：" + return_msg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                // On an unknown refund result, this request's pos_no becomes the OrderNo, and
                // Return_Search sends it back as out_refund_no.
                payparm.PayType = NumPayType.Return;
                payparm.OrderNo = pos_no;
                return 0;
            }
            catch (Exception e)
            {
                // The catch sets PayType to Return and passes pos_no, so an unknown refund is
                // checked the same way as an unknown sale.
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + e.Message.ToString(), "", null);
                String _value = "银联交易结果获取异常，请人工确认交易结果!\n" + e.Message + "\n银联交易凭证号：" + pos_no;
                payparm.PayType = NumPayType.Return;
                return CheckOrderOverTime(pos_no, payparm, _value);
            }
        }
        /// <summary>
        /// 退款查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns>-1：失败；1：成功；0：银行无法返回成功或失败（异常）</returns>
        public override int Return_Search(PayParameter payparm)
        {
            //读取配置文件参数
            string str_url = Ini.ReadString("UNIONPAY", "url", "");//请求地址
            string merchant_no = Ini.ReadString("UNIONPAY", "merchant_no", "");//商户号
            string terminal_id = Ini.ReadString("UNIONPAY", "terminal_id", "");//终端号
            string pos_no = NewPayOrderNo(0);//设备号
            string access_token = Ini.ReadString("UNIONPAY", "md5key", "");//md5密钥

            // Refund status is read from the queryrefund endpoint, with the same base fields as
            // the other calls.
            str_url = str_url.TrimEnd('/') + "/queryrefund";
            Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 地址 ==> " + str_url, "", null);

            Dictionary<string, object> dic = new Dictionary<string, object>
            {
                { "pay_ver", "100" },
                { "pay_type","000" },
                { "service_id", "020" },
                { "merchant_no", merchant_no },
                { "terminal_id", terminal_id },
                { "terminal_trace", pos_no }
            };
            dic.Add("terminal_time", DateTime.Now.ToString("yyyyMMddHHmmss"));
            // payparm.OrderNo is expected to hold the value Return_Detail stored, which is that
            // refund request's terminal_trace.
            dic.Add("out_refund_no", payparm.OrderNo);

            String key_sign = Md5Helper.CreateNoSortSignMd5(dic, "access_token", access_token);//key_sign 加签
            Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 加签 ==> " + key_sign, "", null);
            dic.Add("key_sign", key_sign);

            string dataJson = Json.ToJson(dic);
            Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 传入参数：" + dataJson, "", null);
            int reInt;
            try
            {
                string reslutMsg = ClassDoPost(str_url, dataJson, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 银行返回：" + reslutMsg, "", null);
                Newtonsoft.Json.Linq.JObject jo = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(reslutMsg);
                string return_code = jo["return_code"].ToString();
                string return_msg = jo["return_msg"].ToString();
                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 返回码:" + return_code + ";结果描述：" + return_msg + ";", "", null);
                //返回失败，直接终止
                if (return_code != "01")
                {
                    UnionPayParm.msg = "退款失败：返回码:" + return_code + ";结果描述：" + return_msg;
                    return -1;
                }

                string result_code = jo["result_code"].ToString();
                if (result_code == "01")
                {
                    // The mapping is the same as in Pay_Search, with refund states: SUCCESS gives
                    // 1, REFUNDING or NOREFUND gives 0, and any other state gives -1.
                    string trade_state = jo["trade_state"].ToString();
                    string channel_order_no = jo["channel_order_no"].ToString();
                    Km_Log.WriteLog("退款 银行渠道订单号：" + channel_order_no, "", null);

                    if (trade_state == "SUCCESS")
                    {
                        UnionPayParm.msg = "退款成功";
                        // CardNo receives channel_order_no here, while Return_Detail's success
                        // path stores out_refund_no.
                        UnionPayParm.CardNo = channel_order_no;
                        return 1;
                    }
                    if (trade_state == "REFUNDING" || trade_state == "NOREFUND")
                    {
                        return 0;
                    }
                    UnionPayParm.msg = "退款失败：返回订单状态:" + trade_state;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                if (result_code == "02")
                {
                    UnionPayParm.msg = "退款失败：返回码:" + result_code + ";结果描述：" + return_msg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                // An unrecognised result_code keeps the refund open as unknown rather than failed.
                return 0;
            }
            catch (Exception e)
            {
                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 返回数据异常:" + e.Message.ToString(), "", null);
                String _value = "银联交易结果获取异常，请人工确认交易结果!\n" + e.Message + "\n银联交易凭证号：" + pos_no;
                payparm.PayType = NumPayType.Return;
                // As in Pay_Search, this is the only assignment of reInt, and it is returned after
                // the catch.
                reInt = CheckOrderOverTime(pos_no, payparm, _value);
            }
            return reInt;
        }
        #endregion
    }
}
