using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// Till plug-in for scan-code payments. Each request signs its data block, posts JSON and maps
    /// the reply to the codes -1 failure, 0 unknown and 1 success.
    /// </summary>
    public class Km_UnionPaycls : Km_UnionPayClass
    {
        /// <summary>
        /// This is the same ini file that Ini reads. The settings window writes into it.
        /// </summary>
        public string IniFileStr = System.Windows.Forms.Application.StartupPath + "\\kmjxc.ini";    //配置文件 默认 是放在程序的安装目录下
        private Vallanor.Common.Km_IniFile Ini;

        public Km_UnionPaycls()
        {
            Ini = new Vallanor.Common.Km_IniFile(System.Windows.Forms.Application.StartupPath + "\\kmjxc.ini");
            // str_name, str_ini and str_Desc are parallel. Each index gives the prompt, the ini
            // key and the hint for one setting.
            str_name = new string[] { "请求地址", "商户编号" };       //自定义参数设置 输入窗口，显示提示值
            str_ini = new string[] { "Url", "storeId" };           //存储在kmjxc.ini中的字段名
            str_Desc = new string[] { "请填写银行方的请求域名,如:http://testpay.example", "请填写银行方的商户编号,如:1234567890123456789" };
            funType = "5";
            orgId = Ini.ReadString("UNIONPAY", "cls_orgId", orgId);                 //机构号，未设置时用默认值
            privatekey = Ini.ReadString("UNIONPAY", "cls_privatekey", privatekey);  //签名私钥，未设置时用默认值
        }

        public string orgId = "YOUR_ORG_ID";
        public string privatekey = "YOUR_PRIVATE_KEY";



        /// <summary>
        /// 当前  父 版本号
        /// </summary>
        public static string UnionType = "CLS:畅立收API支付5*Km_UnionPaycls";
        /// <summary>
        /// 消费
        /// </summary>
        /// <param name="payparm">输入参数</param>
        /// <returns> -1:失败,0:未明,1:成功,98:撤码,97:强制取消</returns>
        public override int Pay_Detail(PayParameter payparm)
        {
            String AuthNo = "";                                                                      //付款码
            // The ini key "url" is read from section UNIONPAY, and the settings window stores it
            // under "Url".
            String Url = Ini.ReadString("UNIONPAY", "url", "");     // 请求地址
            String storeId = Ini.ReadString("UNIONPAY", "storeId", "");   //商户编号

            // The new order number is sent as out_trade_no, and later queries look the sale up by
            // it.
            String pay_id = this.NewPayOrderNo(0);
            // Missing settings open the settings window. A non-empty ReTurn aborts, while an empty
            // one lets the sale go on with the values read again after the window closes.
            if (Url == "" || storeId == "")
            {
                Km_UnionPayMsgInfo frmMsg = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                frmMsg.ShowDialog();
                if (frmMsg.ReTurn != "")
                {
                    UnionPayParm.msg = frmMsg.ReTurn;
                    return -1;
                }
                Url = Ini.ReadString("UNIONPAY", "url", "");
                storeId = Ini.ReadString("UNIONPAY", "storeId", "");
            }
            // A payment code supplied by the caller skips the scan window.
            if (!String.IsNullOrEmpty(UnionPayParm.AuthCode))
            {
                AuthNo = UnionPayParm.AuthCode;
            }
            else
            {
                Km_UnionPaywayInfo frmPayway = new Km_UnionPaywayInfo("W");
                frmPayway.ShowDialog();
                AuthNo = frmPayway.Returns;
            }

            // An empty code means the cashier closed the scan window, so nothing is sent.
            if (AuthNo == "")
            {
                UnionPayParm.msg = "取消扫码支付消费操作！";
                return -1;
            }
            // The payment way is worked out from the code and passed on to the caller.
            UnionPayParm.PayMemo = GetPayWay(AuthNo); //续传支付方式

            //银行 字段，域名结尾带/,则在参数列表前的拼接“api/merchant/pay_scanPay”,里面的参数要看文档字段               
            Url = Url.TrimEnd('/') + "/api/merchant/pay_scanPay";

            Km_Log.WriteLog("消费 地址 ==> " + Url, "", null);

            Dictionary<string, object> data = new Dictionary<string, object>();
            // The amount is sent in fen. A sale of 12.34 yuan is sent as a value of 1234.
            data.Add("total_amount", (UnionPayParm.SaleMoney * 100).ToString());  //以分为单位的支付金额 
            data.Add("code", AuthNo);                                        //用户付款码 
            data.Add("out_trade_no", pay_id);                                //订单号

            //外部订单号期望支持数字、大小写字母组合，上限64字符
            Dictionary<string, object> paramters = new Dictionary<string, object>()
            {
                { "orgId", orgId },
                { "storeId", storeId},
                { "data", data }
            };

            // Only the data block is signed. orgId and storeId travel unsigned, and "sign" is
            // added after signing so it is not part of its own input.
            String signinfo = talmenex.Helper.RSAHelperB.CreateSignRSA2(data, privatekey, "");
            Km_Log.WriteLog("消费 签名数据：" + signinfo, "", null);
            // The sign has to be added before serialising, or the request goes out without it.
            paramters.Add("sign", signinfo);         //交易请求信息元素生成签名
            string input = Json.ToJson(paramters);
            Km_Log.WriteLog("消费 传入参数：" + input, "", null);
            try
            {
                string output = ClassDoPost(Url, input, "application/json", "application/json", 20);
                Km_Log.WriteLog("消费 银行返回：" + output, "", null);

                //POST返回数据显示中文转码
                output = DecodeUnicode(output);

                Km_Log.WriteLog("消费 转码解析：" + output, "", null);

                // A reply that is not a JSON object, or lacks "status" or "message", throws here.
                // The catch then treats the result as unknown instead of failed.
                JObject jarr = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(output);
                String status = jarr["status"].ToString();
                String message = jarr["message"].ToString();

                // Only status "1" means the service accepted the request. Any other value is a
                // failure before pay_status is even read.
                if (status.ToLower() != "1")
                {
                    UnionPayParm.msg = "消费失败：" + status + ";错误描述：" + message;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                else
                {
                    // The sale reply carries pay_status at the top level, while both query replies
                    // read it under "data".
                    String payStatus = jarr["pay_status"].ToString(); //交易结果

                    // Here 1 means paid and 3 means refused. Every other value is left unknown so
                    // the caller can run Pay_Search.
                    if (payStatus == "1")
                    {
                        UnionPayParm.msg = "消费成功";
                        UnionPayParm.CardNo = jarr["data"]["trade_no"].ToString(); //上送订单号 返回给前端拼接到凭条上

                        Km_Log.WriteLog(" 消费成功！", "", null);
                        return 1;
                    }
                    else if (payStatus == "3")
                    {
                        UnionPayParm.msg = "消费失败：" + payStatus + ";错误描述：" + message;
                        Km_Log.WriteLog(UnionPayParm.msg, "", null);
                        return -1;
                    }
                    else
                    {
                        payparm.PayType = NumPayType.Pay;
                        // This out_trade_no becomes the key that Pay_Search sends, so it must be
                        // the number the service echoes back.
                        payparm.OrderNo = jarr["data"]["out_trade_no"].ToString();
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // A timeout or unreadable reply does not prove the customer was not charged, so
                // the result goes to manual confirmation instead of returning -1.
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：";

                payparm.PayType = NumPayType.Pay;
                return CheckOrderOverTime("", payparm, msg);
            }
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="payparm">输入参数</param>
        /// <returns>-1:失败,0:未明,1:成功</returns>
        public override int Pay_Search(PayParameter payparm)
        {
            String Url = Ini.ReadString("UNIONPAY", "url", "");     // 请求地址
            String storeId = Ini.ReadString("UNIONPAY", "storeId", "");   //商户编号

            //银行 字段，域名结尾带/,则在参数列表前的拼接“api/merchant/order_query_org”,里面的参数要看文档字段
            Url = Url.TrimEnd('/') + "/api/merchant/order_query_org";

            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 地址 ==> " + Url, "", null);

            Dictionary<string, object> data = new Dictionary<string, object>();
            data.Add("out_trade_no", payparm.OrderNo);//外部订单号此处和消费返回 data 的 out_trade_no 是一致的

            Dictionary<string, object> paramters = new Dictionary<string, object>()
            {
                { "orgId", orgId },
                { "storeId", storeId},
                { "data", data }
            };

            String signinfo = talmenex.Helper.RSAHelperB.CreateSignRSA2(data, privatekey, "");
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 签名数据：" + signinfo, "", null);
            paramters.Add("sign", signinfo);
            string input = Json.ToJson(paramters);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 传入参数：" + input, "", null);
            try
            {
                string output = ClassDoPost(Url, input, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 银行返回：" + output, "", null);

                //POST返回数据显示中文转码
                output = DecodeUnicode(output);

                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 转码解析：" + output, "", null);

                JObject jarr = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(output);
                String status = jarr["status"].ToString();
                String message = jarr["message"].ToString();

                if (status.ToLower() != "1")
                {
                    UnionPayParm.msg = "消费失败：" + status + ";错误描述：" + message;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                else
                {
                    // For a sale query, 1 means paid and 2 means still in progress. Anything else
                    // is final failure, and its reason is taken from pay_status_desc.
                    String pay_status = jarr["data"]["pay_status"].ToString(); //交易状态
                    if (pay_status == "1")
                    {
                        UnionPayParm.msg = "消费成功";
                        UnionPayParm.CardNo = jarr["data"]["out_trade_no"].ToString(); //上送订单号 返回给前端拼接到凭条上

                        Km_Log.WriteLog(" 消费成功！", "", null);
                        return 1;
                    }
                    else if (pay_status == "2")
                    {
                        // Still in progress: no message is set, and the caller may query again.
                        return 0;

                    }
                    else
                    {
                        UnionPayParm.msg = "消费失败：" + pay_status + ";错误描述：" + jarr["data"]["pay_status_desc"].ToString();
                        Km_Log.WriteLog(UnionPayParm.msg, "", null);
                        return -1;
                    }

                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 返回异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：";
                return 2;
            }
        }


        /// <summary>
        /// 退款
        /// </summary>
        /// <param name="payparm">输入参数</param>
        /// <returns>-1:失败,0:未明,1:成功</returns>
        public override int Return_Detail(PayParameter payparm)
        {
            String AuthNo = "";                                                                      //原交易订单号
            String Url = Ini.ReadString("UNIONPAY", "url", "");     // 请求地址
            String storeId = Ini.ReadString("UNIONPAY", "storeId", "");   //商户编号

            this.NewPayOrderNo(0);

            //判断上送地址和商户号是否存在
            if (Url == "" || storeId == "")
            {
                Km_UnionPayMsgInfo frmMsg = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                frmMsg.ShowDialog();
                if (frmMsg.ReTurn != "")
                {
                    UnionPayParm.msg = frmMsg.ReTurn;
                    return -1;
                }
                Url = Ini.ReadString("UNIONPAY", "url", "");
                storeId = Ini.ReadString("UNIONPAY", "storeId", "");
            }
            // A refund always asks for the original order number, even when a payment code was
            // passed in.
            Km_UnionPaywayInfo frmPayway = new Km_UnionPaywayInfo("W1");
            frmPayway.ShowDialog();
            AuthNo = frmPayway.Returns;
            if (AuthNo == "")
            {
                UnionPayParm.msg = "取消扫码支付退款操作！";
                return -1;
            }
            UnionPayParm.PayMemo = GetPayWay(AuthNo); //续传支付方式

            //银行 字段，域名结尾带/,则在参数列表前的拼接“refund_org”,里面的参数要看文档字段
            Url = Url.TrimEnd('/') + "/api/merchant/refund_org";

            Km_Log.WriteLog("退款 地址 ==> " + Url, "", null);
            Dictionary<string, object> data = new Dictionary<string, object>();
            data.Add("refund_amount", (UnionPayParm.SaleMoney * 100).ToString()); //以分为单位的退款金额 
            data.Add("out_trade_no", AuthNo); //原交易外部订单号

            //外部订单号期望支持数字、大小写字母组合，上限64字符
            Dictionary<string, object> paramters = new Dictionary<string, object>()
            {
                { "orgId", orgId },
                { "storeId", storeId},
                { "data", data }
            };

            String signinfo = talmenex.Helper.RSAHelperB.CreateSignRSA2(data, privatekey, "");

            Km_Log.WriteLog("退款 签名数据：" + signinfo, "", null);

            paramters.Add("sign", signinfo);


            string input = Json.ToJson(paramters);
            Km_Log.WriteLog("退款 传入参数：" + input, "", null);
            try
            {
                // The refund waits 30 seconds, longer than the 20 used by the other requests.
                string output = ClassDoPost(Url, input, "application/json", "application/json", 30);

                Km_Log.WriteLog("退款 银行返回：" + output, "", null);

                //POST返回数据显示中文转码
                output = DecodeUnicode(output);

                Km_Log.WriteLog("退款 转码解析：" + output, "", null);

                JObject jarr = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(output);
                String status = jarr["status"].ToString();
                String message = jarr["message"].ToString();

                if (status.ToLower() != "1")
                {
                    UnionPayParm.msg = "退款失败：" + status + ";错误描述：" + message;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                else
                {

                    // An accepted refund is not yet final. It returns 0 so the caller confirms it
                    // through Return_Search with this order number.
                    payparm.PayType = NumPayType.Return;
                    payparm.OrderNo = jarr["data"]["out_trade_no"].ToString();
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("退款 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：";

                payparm.PayType = NumPayType.Return;
                return CheckOrderOverTime("", payparm, msg);
            }
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="payparm">输入参数</param>
        /// <returns>-1:失败,0:未明,1:成功</returns>
        public override int Return_Search(PayParameter payparm)
        {
            String Url = Ini.ReadString("UNIONPAY", "url", "");     // 请求地址
            String storeId = Ini.ReadString("UNIONPAY", "storeId", "");   //商户编号

            String pay_id = this.NewPayOrderNo(0);

            //银行 字段，域名结尾带/,则在参数列表前的拼接“order_query_org”,里面的参数要看文档字段
            Url = Url.TrimEnd('/') + "/api/merchant/order_query_org";

            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 地址 ==> " + Url, "", null);

            Dictionary<string, object> data = new Dictionary<string, object>();
            // The refund is looked up by the original sale's out_trade_no, through the same query
            // path as Pay_Search.
            data.Add("out_trade_no", payparm.OrderNo);//外部订单号此处和消费返回 data 的 out_trade_no 是一致的

            Dictionary<string, object> paramters = new Dictionary<string, object>()
            {
                { "orgId", orgId },
                { "storeId", storeId},
                { "data", data }
            };

            String signinfo = talmenex.Helper.RSAHelperB.CreateSignRSA2(data, privatekey, "");
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 签名数据：" + signinfo, "", null);
            paramters.Add("sign", signinfo);
            string input = Json.ToJson(paramters);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 传入参数：" + input, "", null);

            try
            {
                string output = ClassDoPost(Url, input, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 银行返回：" + output, "", null);

                //POST返回数据显示中文转码
                output = DecodeUnicode(output);

                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 转码解析：" + output, "", null);

                JObject jarr = (JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(output);
                String status = jarr["status"].ToString();
                String message = jarr["message"].ToString();

                if (status.ToLower() != "1")
                {
                    UnionPayParm.msg = "退款失败：" + status + ";错误描述：" + message;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
                else
                {
                    String pay_status = jarr["data"]["pay_status"].ToString(); //交易状态
                    // For a refund query, 6 means refunded and 2 means still in progress.
                    // Everything else is failure.
                    if (pay_status == "6")
                    {
                        UnionPayParm.msg = "退款成功";
                        UnionPayParm.CardNo = jarr["data"]["out_trade_no"].ToString(); //上送订单号 返回给前端拼接到凭条上

                        Km_Log.WriteLog(" 退款成功！", "", null);
                        return 1;
                    }
                    else if (pay_status == "2")
                    {
                        return 0;

                    }
                    else
                    {
                        UnionPayParm.msg = "退款失败：" + pay_status + ";错误描述：" + jarr["data"]["pay_status_desc"].ToString();
                        Km_Log.WriteLog(UnionPayParm.msg, "", null);
                        return -1;
                    }

                }
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 返回异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：";
                return 2;
            }
        }

        /// <summary>
        /// POST返回数据显示中文转码
        /// </summary>
        /// <param name="unicode"></param>
        /// <returns></returns>
        public static string DecodeUnicode(string unicode)
        {
            return new System.Text.RegularExpressions.Regex(@"\\u([0-9A-Fa-f]{4})", System.Text.RegularExpressions.RegexOptions.Compiled).Replace(
                unicode, x => ((char)System.Convert.ToInt32(x.Groups[1].Value, 16)).ToString());
        }
    }
}
