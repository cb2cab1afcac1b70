/*
 * Charges, queries and refunds scan-code payments against a bank payment gateway, and registers
 * the terminal with that gateway once. Each request method reads its settings from the UNIONPAY
 * section of kmjxc.ini, builds a Dictionary of fields, signs it and posts it as JSON to a path
 * under the configured url. Charge, charge query and refund query use MD5 signing through
 * Md5Helper, and refunds use MD5-with-RSA through CreateMD5WithRSA. Pay_Detail calls SendTerm
 * before charging, and SendTerm stores a flag in the ini so later charges skip registration. When
 * a result is pending, Pay_Detail and Return_Detail store their order number in payparm.OrderNo,
 * which Pay_Search and Return_Search read back; results are 1 success, -1 failure or cancel, 0
 * pending, and 2 when a query reply cannot be processed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json;
using talmenex.Helper;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Vallanor.Common;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// Overrides the four pay and return entry points of Km_UnionPayClass; unqualified members such
    /// as str_name, UnionPayParm, NewPayOrderNo, ClassDoPost, Client_ip and CheckOrderOverTime are
    /// inherited from that base class.
    /// </summary>
    public class Km_UnionPaynxh : Km_UnionPayClass
    {
        #region 广西农信行 主动扫码
        /// <summary>
        /// Static so it can be read without creating an instance; it is a fixed literal and nothing
        /// in this class reads it.
        /// </summary>
        public static string UnionType = "NXH:广西农信行支付5*Km_UnionPaynxh";
        /// <summary>
        /// This path is handed to the settings dialog, and Ini below opens the same path, so values
        /// the dialog saves are what the later ReadString calls return.
        /// </summary>
        public string IniFileStr = Application.StartupPath + "\\kmjxc.ini";
        /// <summary>
        /// One reader and writer per instance, shared by every request method; SendTerm also writes
        /// its sendterm flag through it.
        /// </summary>
        Km_IniFile Ini = new Km_IniFile(Application.StartupPath + "\\kmjxc.ini");
        public Km_UnionPaynxh()
        {
            // The three arrays are parallel, each with 11 entries: index i of str_name (label),
            // str_ini (ini key) and str_Desc (hint) describe one setting, e.g. index 9 is labelled
            // key and stored under ini key key. They must stay aligned when a setting is added or
            // removed.
            str_name = new string[] { "请求域名", "银行编号", "服务商编号", "商户号", "门店编号", "终端设备编号", "设备布放地址", "设备号", "机构号", "key", "RSA私钥" };
            str_ini = new string[] { "url", "bank_code","isv_no","bank_mer_no","bank_shop_no", "terminal_id", "address","device_no","bank_org_no", "key", "RSAkey" };
            str_Desc = new string[] { @"请填写银行方的请求域名,如:https://beta.paygate.example", @"请填写银行方的银行编号,如:900001", @"请填写银行方的服务商编号,如:9000255", @"请填写银行方的商户号,如:20000080", @"请填写银行方的门店编号,如:S2310310000062", @"请填写终端设备编号（8位）,如:20405614", @"请填写设备布放地址,格式：省-市-区-详细地址", @"请填写银行方的设备号,如：2222311", @"请填写银行方的机构号,如：1", @"请填写银行方的key,如：111111", @"请填写银行方的RSA私钥,如：MIICdQIBADANB……(私钥内容)" };
            funType = "5";
            AcceptFlag = true;                //厂家是否处理结果
        }


        /// <summary>
        /// Runs a charge in a fixed order: make sure the settings exist, register the terminal,
        /// read the customer's code, classify it, sign and post to openMicroPay, then map the
        /// reply. Returns 1 on SUCCESS, -1 on failure or cancel, 0 when pending, and on an
        /// exception whatever CheckOrderOverTime returns.
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)
        {
            #region 获取界面输入信息

            string Authorize = "";
            string scan_code_type = "";
            string bank_codeSvr = Ini.ReadString("UNIONPAY", "url", "");
            string bank_code = Ini.ReadString("UNIONPAY", "bank_code", "");
            string isv_no = Ini.ReadString("UNIONPAY", "isv_no", "");
            string bank_mer_no = Ini.ReadString("UNIONPAY", "bank_mer_no", "");
            string bank_shop_no = Ini.ReadString("UNIONPAY", "bank_shop_no", "");
            string terminal_id = Ini.ReadString("UNIONPAY", "terminal_id", "");
            string address = Ini.ReadString("UNIONPAY", "address", "");
            string RSAkey = Ini.ReadString("UNIONPAY", "RSAkey", "");
            string key = Ini.ReadString("UNIONPAY", "key", "");
            string device_no = Ini.ReadString("UNIONPAY", "device_no", "");
            string bank_org_no = Ini.ReadString("UNIONPAY", "bank_org_no", "");
            // Thirty random characters; the nonce is added before signing, so two otherwise
            // identical requests still carry different signatures.
            string nonce_str = CommonHelper.GenRandomNumber(30, false);
            // This charge's merchant order number: sent as mer_order_no and, on a pending result,
            // stored in payparm.OrderNo for Pay_Search.
            string OrderNo = NewPayOrderNo(0);

            // Ten settings are required here; key is not part of this check. If any is blank the
            // settings dialog opens, and a non-empty ReTurn means the user gave up, so its text
            // becomes the failure message.
            if (bank_codeSvr == "" || bank_code == "" || isv_no == "" || bank_mer_no == "" || bank_shop_no == "" || terminal_id == "" || address == "" || RSAkey == "" || device_no == "" || bank_org_no == "")
            {
                Km_UnionPayMsgInfo pay_infoBak = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                pay_infoBak.ShowDialog();
                if (pay_infoBak.ReTurn != "")
                {
                    UnionPayParm.msg = pay_infoBak.ReTurn;
                    return -1;
                }
                // The locals still hold the blanks read before the dialog, so the values the
                // dialog may have saved are read again.
                bank_codeSvr = Ini.ReadString("UNIONPAY", "url", "");
                bank_code = Ini.ReadString("UNIONPAY", "bank_code", "");
                isv_no = Ini.ReadString("UNIONPAY", "isv_no", "");
                bank_mer_no = Ini.ReadString("UNIONPAY", "bank_mer_no", "");
                bank_shop_no = Ini.ReadString("UNIONPAY", "bank_shop_no", "");
                terminal_id = Ini.ReadString("UNIONPAY", "terminal_id", "");
                key = Ini.ReadString("UNIONPAY", "key", "");
                device_no = Ini.ReadString("UNIONPAY", "device_no", "");
                bank_org_no = Ini.ReadString("UNIONPAY", "bank_org_no", "");

            }
            //银行方终端上报
            if (SendTerm() != 1)
            {
                // SendTerm has already written its reason into UnionPayParm.msg on every failure
                // path, so the charge just stops.
                return -1;
            }
            // Dialog mode W collects the customer's payment code; an empty Returns means the
            // cashier cancelled.
            Km_UnionPaywayInfo unioninfo = new Km_UnionPaywayInfo("W");
            unioninfo.ShowDialog();
            Authorize = unioninfo.Returns;
            if (Authorize == "")
            {
                UnionPayParm.msg = "取消扫码支付消费操作！";
                return -1;
            }
            // The first two digits choose the wallet: 25 to 30 is sent as pay_source 1 with
            // PayMemo 支付宝, 10 to 19 as 0 with 微信, and anything else as 4 with 银联二维码. For example,
            // a code starting 134 has prefix 13 and goes out with pay_source 0.
            if (Authorize.Substring(0, 2) == "25" || Authorize.Substring(0, 2) == "26" || Authorize.Substring(0, 2) == "27" || Authorize.Substring(0, 2) == "28" || Authorize.Substring(0, 2) == "29" || Authorize.Substring(0, 2) == "30")
            {
                UnionPayParm.PayMemo = "支付宝";
                scan_code_type = "1";
            }
            else if (Authorize.Substring(0, 2) == "10" || Authorize.Substring(0, 2) == "11" || Authorize.Substring(0, 2) == "12" || Authorize.Substring(0, 2) == "13" || Authorize.Substring(0, 2) == "14" || Authorize.Substring(0, 2) == "15"  || Authorize.Substring(0, 2) == "16" || Authorize.Substring(0, 2) == "17" || Authorize.Substring(0, 2) == "18" || Authorize.Substring(0, 2) == "19")
            {
                UnionPayParm.PayMemo = "微信";
                scan_code_type = "0";
            }
            else
            {
                UnionPayParm.PayMemo = "银联二维码";
                scan_code_type = "4";
            }
            // Trailing slashes are trimmed first, so a url saved with or without a final slash
            // gets exactly one slash before openpayapi.
            bank_codeSvr = bank_codeSvr.TrimEnd(new char[] { '/' }) + "/openpayapi/v2.0/openMicroPay";
            Km_Log.WriteLog("消费 地址 ==> "+ bank_codeSvr, "", null);
            #endregion    

            #region 组建报文

            //终端信息
            Dictionary<string, object> terminal_info = new Dictionary<string, object>();
            // This nested object is added to instr before signing, so Md5Helper receives it among
            // the signed fields.
            terminal_info.Add("terminal_id", terminal_id);
            terminal_info.Add("terminal_type", "11");  //银行方终端类型 银行方要求传11
            terminal_info.Add("terminal_ip", Client_ip);

            //报 文体
            Dictionary<string, object> instr = new Dictionary<string, object>();
            instr.Add("isv_no", isv_no);
            instr.Add("bank_code", bank_code);      //银行方银行编号 必须
            instr.Add("bank_mer_no", bank_mer_no);  //银行方商户号 必须
            instr.Add("bank_shop_no", bank_shop_no);  //银行方门店编号 必须
            // The same OrderNo is stored in payparm on a pending result, so a later query asks
            // about this exact order.
            instr.Add("mer_order_no", OrderNo);//传系统消费凭证号                       
            // The amount goes out as SaleMoney times 100: a sale of 12.5 is sent as 1250, and its
            // text form is whatever ToString gives for the type of SaleMoney.
            instr.Add("amount", (UnionPayParm.SaleMoney*100).ToString());
            instr.Add("pay_source", scan_code_type);
            instr.Add("auth_code", Authorize);
            instr.Add("notify_url", "https://www.baidu.com");
            instr.Add("bank_org_no", bank_org_no); //银行方机构号 必须  
            instr.Add("device_no", device_no);  //设备号 必须 
            instr.Add("subject", "智汇支付");
            instr.Add("nonce_str", nonce_str); //随机数 必须 30位随机
            instr.Add("sign_type", "MD5");
            instr.Add("terminal_info", terminal_info);  //终端信息
            // The signature is computed after every other field is present and before sign itself
            // is added: fields added later would not be covered, and sign must not sign itself.
            // The helper gets the key value and the parameter name key, and its result is
            // lowercased.
            string sign = Md5Helper.CreateSignMd5(instr, key, "key").ToLower();
            Km_Log.WriteLog("消费 签名数据："+ sign, "", null);
            instr.Add("sign", sign);   
            string jsonsend = Json.ToJson(instr);
            Km_Log.WriteLog("消费 传入参数：" + jsonsend, "", null);
            #endregion
        
            #region 发送报文
            try
            {
                // The call is posted with timeout argument 20. A failed post, a reply that is not
                // JSON, or a missing return_code or data node throws and ends in the catch below.
                string sRst = ClassDoPost(bank_codeSvr, jsonsend, "application/json", "application/json", 20);
                Km_Log.WriteLog("消费 银行返回：" + sRst, "", null);
                JObject jObject = JsonConvert.DeserializeObject<JObject>(sRst);
                string return_code = jObject["return_code"].ToString();
                // This is the gateway-level check: only 00000 counts as accepted, and anything
                // else fails with return_msg in the message.
                if (return_code.ToLower() != "00000")
                {
                    UnionPayParm.msg = "消费失败：" + return_code + ";错误描述：" + jObject["return_msg"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                //data的节点
                string order_state = jObject["data"]["order_state"].ToString();
                // SUCCESS completes the charge; source_order_no is kept in CardNo, and it is the
                // same field name Return_Detail later sends for the original order.
                if (order_state == "SUCCESS")
                {
                    UnionPayParm.msg = "消费成功";
                    UnionPayParm.CardNo = jObject["data"]["source_order_no"].ToString();
                    Km_Log.WriteLog("消费成功！", "", null);
                    return 1;
                }
                // Any order_state other than SUCCESS or FAILD falls through to the pending path
                // below.
                if (order_state == "FAILD")
                {
                    UnionPayParm.msg = "消费失败：" + order_state + ";错误描述：失败";
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }

                // On a pending result the pay type and order number go into payparm; Pay_Search
                // reads payparm.OrderNo, so it queries this same order.
                payparm.PayType = NumPayType.Pay;//交易类型
                payparm.OrderNo = OrderNo; //商户凭证号
                return 0;

            }
            catch (Exception e)
            {
                // When the outcome is unknown, the pay type is set and the decision is handed to
                // CheckOrderOverTime with a message asking for manual confirmation; its return
                // value becomes this method's result.
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + e.Message.ToString() + ";走人工确认", "", null);
                string str_Result = "银联交易结果获取异常，请人工确认交易结果!\n" + e.Message + "\n银联交易凭证号：";
                payparm.PayType = NumPayType.Pay;//交易类型
                return CheckOrderOverTime("", payparm, str_Result);
            }
            #endregion
            
        }

        /// <summary>
        /// Queries a charge by payparm.OrderNo, the number Pay_Detail stored on a pending result,
        /// with no settings check or dialog. Replies map as in Pay_Detail, but a pending state
        /// leaves payparm untouched, and an unprocessable reply returns 2 instead of calling
        /// CheckOrderOverTime. payparm.TryCount only labels the log lines.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            #region 获取界面输入信息
            string bank_codeSvr = Ini.ReadString("UNIONPAY", "url", "");
            string bank_code = Ini.ReadString("UNIONPAY", "bank_code", "");
            string isv_no = Ini.ReadString("UNIONPAY", "isv_no", "");
            string bank_mer_no = Ini.ReadString("UNIONPAY", "bank_mer_no", "");
            string bank_shop_no = Ini.ReadString("UNIONPAY", "bank_shop_no", "");
            string RSAkey = Ini.ReadString("UNIONPAY", "RSAkey", "");
            string key = Ini.ReadString("UNIONPAY", "key", "");

            string nonce_str = CommonHelper.GenRandomNumber(30, false);
            string OrderNo = NewPayOrderNo(0);
            // Same base url as the charge; only the endpoint path differs.
            bank_codeSvr = bank_codeSvr.TrimEnd(new char[] { '/' }) + "/openpayapi/v2.0/openQuery";
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 地址 ==> "+ bank_codeSvr, "", null);
            #endregion     

            #region 组建报文
            //报 文体
            Dictionary<string, object> instr = new Dictionary<string, object>();
            instr.Add("isv_no", isv_no);
            instr.Add("bank_code", bank_code);      //银行方银行编号 必须
            instr.Add("bank_mer_no", bank_mer_no);  //银行方商户号 必须
            instr.Add("bank_shop_no", bank_shop_no);  //银行方门店编号 必须
            instr.Add("mer_order_no", payparm.OrderNo);//传系统消费凭证号                        
            instr.Add("nonce_str", nonce_str); //随机数 必须 30位随机
            instr.Add("sign_type", "MD5");
            // MD5 signature over the seven fields above; sign is added afterwards, as in
            // Pay_Detail.
            string sign = Md5Helper.CreateSignMd5(instr, key, "key").ToLower();
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 签名数据：" + sign, "", null);
            instr.Add("sign", sign);
            string jsonsend = Json.ToJson(instr);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 传入参数：" + jsonsend, "", null);
            #endregion
            
            #region 发送报文
            try
            {
                string sRst = ClassDoPost(bank_codeSvr, jsonsend, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 银行返回：" + sRst, "", null);
                JObject jObject = JsonConvert.DeserializeObject<JObject>(sRst);
                string return_code = jObject["return_code"].ToString();
                if (return_code.ToLower() != "00000")
                {
                    UnionPayParm.msg = "消费失败：" + return_code + ";错误描述：" + jObject["return_msg"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                //data的节点
                string order_state = jObject["data"]["order_state"].ToString();
                if ( order_state == "SUCCESS")
                {
                    UnionPayParm.msg = "消费成功";
                    UnionPayParm.CardNo = jObject["data"]["source_order_no"].ToString();
                    Km_Log.WriteLog("消费成功！", "", null);
                    return 1;
                }
                if (order_state == "FAILD")
                {
                    UnionPayParm.msg = "消费失败：" + order_state + ";错误描述：失败";
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }

                // 0 here only means the order is still pending; nothing is stored, and the caller
                // may ask again.
                return 0;
            }
            catch (Exception e)
            {
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 返回异常:" + e.Message.ToString() + ";走人工确认", "", null);

                string str_Result = "银联交易结果获取异常，请人工确认交易结果!\n" + e.Message + "\n银联交易凭证号：";
                // 2 marks a reply that could not be processed, kept apart from -1 (the bank
                // reported failure) and 0 (still pending).
                return 2;
            }

            #endregion
            
        }

        /// <summary>
        /// Refunds a charge. The same ten-setting check and dialog as Pay_Detail run first, but no
        /// terminal registration. The original order number is entered in dialog mode W1 and sent
        /// as source_order_no, and a new OrderNo becomes mer_refund_no. This request alone is
        /// signed with MD5-with-RSA, so it uses both key and RSAkey.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            #region 获取界面输入信息

            string Authorize = "";
            string bank_codeSvr = Ini.ReadString("UNIONPAY", "url", "");
            string bank_code = Ini.ReadString("UNIONPAY", "bank_code", "");
            string isv_no = Ini.ReadString("UNIONPAY", "isv_no", "");
            string bank_mer_no = Ini.ReadString("UNIONPAY", "bank_mer_no", "");
            string bank_shop_no = Ini.ReadString("UNIONPAY", "bank_shop_no", "");
            string terminal_id = Ini.ReadString("UNIONPAY", "terminal_id", "");
            string address = Ini.ReadString("UNIONPAY", "address", "");
            string RSAkey = Ini.ReadString("UNIONPAY", "RSAkey", "");
            string key = Ini.ReadString("UNIONPAY", "key", "");
            string device_no = Ini.ReadString("UNIONPAY", "device_no", "");
            string bank_org_no = Ini.ReadString("UNIONPAY", "bank_org_no", "");
            string nonce_str = CommonHelper.GenRandomNumber(30, false);
            string OrderNo = NewPayOrderNo(0);
            if (bank_codeSvr == "" || bank_code == "" || isv_no == "" || bank_mer_no == "" || bank_shop_no == "" || terminal_id == "" || address == "" || RSAkey == "" || device_no == "" || bank_org_no == "")
            {
                Km_UnionPayMsgInfo pay_infoBak = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                pay_infoBak.ShowDialog();
                if (pay_infoBak.ReTurn != "")
                {
                    UnionPayParm.msg = pay_infoBak.ReTurn;
                    return -1;
                }
                bank_codeSvr = Ini.ReadString("UNIONPAY", "url", "");
                bank_code = Ini.ReadString("UNIONPAY", "bank_code", "");
                isv_no = Ini.ReadString("UNIONPAY", "isv_no", "");
                bank_mer_no = Ini.ReadString("UNIONPAY", "bank_mer_no", "");
                bank_shop_no = Ini.ReadString("UNIONPAY", "bank_shop_no", "");
                RSAkey = Ini.ReadString("UNIONPAY", "RSAkey", "");
                key = Ini.ReadString("UNIONPAY", "key", "");

            }
            // Mode W1 collects the original order number rather than a payment code; an empty
            // Returns means cancelled.
            Km_UnionPaywayInfo unioninfo = new Km_UnionPaywayInfo("W1");
            unioninfo.ShowDialog();
            Authorize = unioninfo.Returns;
            if (Authorize == "")
            {
                UnionPayParm.msg = "取消扫码支付退款操作！";
                return -1;
            }
            bank_codeSvr = bank_codeSvr.TrimEnd(new char[] { '/' }) + "/openpayapi/v2.0/openRefund";
            Km_Log.WriteLog("退款 地址 ==> "+ bank_codeSvr, "", null);

            #endregion    

            #region 组建报文
           
            //报 文体
            Dictionary<string, object> instr = new Dictionary<string, object>();
            instr.Add("isv_no", isv_no);
            instr.Add("bank_code", bank_code);      //银行方银行编号 必须
            instr.Add("bank_mer_no", bank_mer_no);  //银行方商户号 必须
            instr.Add("bank_shop_no", bank_shop_no);  //银行方门店编号 必须
            instr.Add("source_order_no", Authorize);//原消费订单号 
            instr.Add("mer_refund_no", OrderNo);//传系统退款凭证号 
            // This is the current SaleMoney times 100, e.g. 12.5 sent as 1250, not a value read
            // back from the original order.
            instr.Add("amount", (UnionPayParm.SaleMoney*100).ToString());
            instr.Add("refund_code", "1");
            instr.Add("refund_desc", "就要退款");
            instr.Add("nonce_str", nonce_str); //随机数 必须 30位随机
            // The declared sign_type must match the signing call below; it is added before
            // signing, so it is covered by the signature.
            instr.Add("sign_type", "RSA");
            // The key and RSAkey values from the ini are passed as the MD5 key and the private key
            // respectively.
            string sign = CreateMD5WithRSA(instr, key, RSAkey);
            Km_Log.WriteLog("退款 签名数据：" + sign, "", null);
            instr.Add("sign", sign);
            string jsonsend = Json.ToJson(instr);
            Km_Log.WriteLog("退款 传入参数："+ jsonsend, "", null);
            #endregion
            
            #region 发送报文
            try
            {
                string sRst = ClassDoPost(bank_codeSvr, jsonsend, "application/json", "application/json", 20);
                Km_Log.WriteLog("退款 银行返回："+ sRst, "", null);
                JObject jObject = JsonConvert.DeserializeObject<JObject>(sRst);
                string return_code = jObject["return_code"].ToString();
                if (return_code.ToLower() != "00000")
                {
                    UnionPayParm.msg = "退款失败：" + return_code + ";错误描述：" + jObject["return_msg"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                //data的节点
                string order_state = jObject["data"]["refund_state"].ToString();
                // Refund replies carry refund_state rather than order_state: REFUNDED is success,
                // FAILD is failure, and any other value is pending.
                if (order_state == "REFUNDED")
                {
                    UnionPayParm.msg = "退款成功";
                    Km_Log.WriteLog("退款成功！", "", null);
                    return 1;
                }
                if (order_state == "FAILD")
                {
                    UnionPayParm.msg = "退款失败：" + order_state + ";错误描述：失败";
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }

                // On a pending refund, PayType Return and the new refund number are stored, so
                // Return_Search queries it as mer_refund_no.
                payparm.PayType = NumPayType.Return;//交易类型
                payparm.OrderNo = OrderNo; //商户凭证号
                return 0;

            }
            catch (Exception e)
            {
                Km_Log.WriteLog("退款 返回数据异常:" + e.Message.ToString() + ";走人工确认", "", null);
                string str_Result = "银联交易结果获取异常，请人工确认交易结果!\n" + e.Message + "\n银联交易凭证号：";
                payparm.PayType = NumPayType.Return;//交易类型
                // An unknown outcome is handled as in Pay_Detail, with the pay type marked as a
                // return.
                return CheckOrderOverTime("", payparm, str_Result);
            }
            #endregion

        }

        /// <summary>
        /// Queries a refund by the mer_refund_no that Return_Detail stored in payparm.OrderNo. It
        /// is MD5-signed and returns the same codes as Pay_Search; on REFUNDED, bank_refund_no goes
        /// into CardNo.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            #region 获取界面输入信息
            string bank_codeSvr = Ini.ReadString("UNIONPAY", "url", "");
            string bank_code = Ini.ReadString("UNIONPAY", "bank_code", "");
            string isv_no = Ini.ReadString("UNIONPAY", "isv_no", "");
            string bank_mer_no = Ini.ReadString("UNIONPAY", "bank_mer_no", "");
            string bank_shop_no = Ini.ReadString("UNIONPAY", "bank_shop_no", "");
            string RSAkey = Ini.ReadString("UNIONPAY", "RSAkey", "");
            string key = Ini.ReadString("UNIONPAY", "key", "");

            string nonce_str = CommonHelper.GenRandomNumber(30, false);
            string OrderNo = NewPayOrderNo(0);
            bank_codeSvr = bank_codeSvr.TrimEnd(new char[] { '/' }) + "/openpayapi/v2.0/openRefundQuery";
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 地址 ==> " + bank_codeSvr, "", null);

            #endregion     

            #region 组建报文
            //报 文体
            Dictionary<string, object> instr = new Dictionary<string, object>();
            instr.Add("isv_no", isv_no);
            instr.Add("bank_code", bank_code);      //银行方银行编号 必须
            instr.Add("bank_mer_no", bank_mer_no);  //银行方商户号 必须
            instr.Add("bank_shop_no", bank_shop_no);  //银行方门店编号 必须
            instr.Add("mer_refund_no", payparm.OrderNo);//传系统退款凭证号                        
            instr.Add("nonce_str", nonce_str); //随机数 必须 30位随机
            instr.Add("sign_type", "MD5");
            string sign = Md5Helper.CreateSignMd5(instr, key, "key").ToLower();
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 签名数据：" + sign, "", null);
            instr.Add("sign", sign);
            string jsonsend = Json.ToJson(instr);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 传入参数：" + jsonsend, "", null);
            #endregion

            #region 发送报文
            try
            {
                string sRst = ClassDoPost(bank_codeSvr, jsonsend, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 银行返回：" + sRst, "", null);
                JObject jObject = JsonConvert.DeserializeObject<JObject>(sRst);
                string return_code = jObject["return_code"].ToString();
                if (return_code.ToLower() != "00000")
                {
                    UnionPayParm.msg = "退款失败：" + return_code + ";错误描述：" + jObject["return_msg"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                //data的节点
                string order_state = jObject["data"]["refund_state"].ToString();
                if (order_state == "REFUNDED")
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = jObject["data"]["bank_refund_no"].ToString();
                    Km_Log.WriteLog("退款成功！", "", null);
                    return 1;
                }
                if (order_state == "FAILD")
                {
                    UnionPayParm.msg = "退款失败：" + order_state + ";错误描述：失败";
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }

                return 0;
            }
            catch (Exception e)
            {
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 返回异常:" + e.Message.ToString() + ";走人工确认", "", null);
                 
                string str_Result = "银联交易结果获取异常，请人工确认交易结果!\n" + e.Message + "\n银联交易凭证号：";

                // 2 means the reply could not be processed, as in Pay_Search.
                return 2;
            }

            #endregion

        }

        /// <summary>
        /// Registers the terminal with the gateway. After the first success the sendterm flag makes
        /// it return 1 without sending, so later changes to terminal settings are not reported
        /// unless sendterm is cleared in the ini. On failure it sets UnionPayParm.msg and returns
        /// -1.
        /// </summary>
        public int SendTerm()
        {
            #region 获取界面输入信息

            string bank_codeSvr = Ini.ReadString("UNIONPAY", "url", "");
            string isv_no = Ini.ReadString("UNIONPAY", "isv_no", "");
            string bank_mer_no = Ini.ReadString("UNIONPAY", "bank_mer_no", "");
            string bank_shop_no = Ini.ReadString("UNIONPAY", "bank_shop_no", "");
            string terminal_id = Ini.ReadString("UNIONPAY", "terminal_id", "");
            string address = Ini.ReadString("UNIONPAY", "address", "");//设备布放地址
            // Defaults to 00 when the ini has no operation_id entry.
            string operation_id = Ini.ReadString("UNIONPAY", "operation_id", "00");//操作类型
            string RSAkey = Ini.ReadString("UNIONPAY", "RSAkey", "");
            string key = Ini.ReadString("UNIONPAY", "key", "");
            string device_no = Ini.ReadString("UNIONPAY", "device_no", "");
            string nonce_str = CommonHelper.GenRandomNumber(30, false);
            // The flag check comes after the reads, so an already registered terminal still reads
            // its settings but sends nothing.
            if (Ini.ReadString("UNIONPAY", "sendterm", "0") == "1")
            {
                return 1;
            }
            // Registration uses the v1.0 path, while the payment calls use v2.0.
            bank_codeSvr = bank_codeSvr.TrimEnd(new char[] { '/' }) + "/openpayapi/v1.0/terminalInfo/acquire";
            Km_Log.WriteLog("终端上报 地址 ==> "+ bank_codeSvr, "", null);
            #endregion     

            #region 组建报文

            //报 文体
            Dictionary<string, object> instr = new Dictionary<string, object>();
            instr.Add("isv_no", isv_no);
            instr.Add("bank_mer_no", bank_mer_no);  //银行方商户号 必须
            instr.Add("bank_shop_no", bank_shop_no);  //银行方门店编号 必须
            instr.Add("manufacturer", "中国");
            instr.Add("operation_id", operation_id);
            instr.Add("device_no", device_no);
            instr.Add("terminal_id", terminal_id);
            instr.Add("address", address);
            instr.Add("terminal_type", "11");  //银行方终端类型 银行方要求传11
            instr.Add("nonce_str", nonce_str); //随机数 必须 30位随机
            // Signed over the ten fields above; unlike the payment calls, no sign_type field is
            // sent here.
            string sign = Md5Helper.CreateSignMd5(instr, key, "key").ToLower();
            Km_Log.WriteLog("终端上报 签名数据："+ sign, "", null);
            instr.Add("sign", sign);
            string jsonsend = Json.ToJson(instr);
            Km_Log.WriteLog("终端上报 传入参数："+ jsonsend, "", null);
            #endregion
            
            #region 发送报文
            try
            {
                string sRst = ClassDoPost(bank_codeSvr, jsonsend, "application/json", "application/json", 20);
                Km_Log.WriteLog("终端上报 银行返回："+ sRst, "", null);
                JObject jObject = JsonConvert.DeserializeObject<JObject>(sRst);
                string return_code = jObject["return_code"].ToString();
                // Only 00000 counts as registered; anything else fails with return_msg.
                if (return_code != "00000")
                {
                    UnionPayParm.msg = "终端上报失败："
                                + jObject["return_msg"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                // Persisting the flag makes every later SendTerm call return 1 at the check above.
                Ini.WriteString("UNIONPAY", "sendterm", "1");
                return 1;
            }
            catch (Exception e)
            {
                UnionPayParm.msg = "终端上报 异常:" + e.Message.ToString();
                Km_Log.WriteLog(UnionPayParm.msg, "", null);
                return -1;
            }
            #endregion
        }

        /// <summary>
        /// Builds the string to sign with RSAHelperB.datasort(instr), appends &amp;key= and the MD5
        /// key, and converts privatekey through PayUtils.RSAPrivateKeyJava2DotNet, whose result
        /// must be XML key text for FromXmlString. It then signs the UTF-8 bytes and returns
        /// Base64. If anything throws, text starting with 签名异常 comes back in place of a signature.
        /// </summary>
        public string CreateMD5WithRSA(Dictionary<string, object> instr, string md5key, string privatekey)
        {
            try
            {
                string paramStr = RSAHelperB.datasort(instr);
                paramStr = paramStr + "&key=" + md5key;
                // The logged copy replaces the appended key with ***, so the key value is not
                // written to the log.
                Km_Log.WriteLog("待签名字符串：" + paramStr.Replace("&key=" + md5key, "&key=***"), "", null);
                string privateKey = PayUtils.RSAPrivateKeyJava2DotNet(privatekey);

                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.FromXmlString(privateKey);
                using (MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider())
                {
                    // SignData with an MD5 instance hashes paramStr with MD5 and signs the digest
                    // using PKCS#1 v1.5 padding.
                    return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(paramStr), md5));
                }
            }
            catch (Exception e)
            {
                return "签名异常:" + e.Message;
            }
        }
        #endregion
    }
}
