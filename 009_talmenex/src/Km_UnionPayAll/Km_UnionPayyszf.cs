using System;
using System.Collections.Generic;


using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


using Vallanor.Common;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPayyszf : Km_UnionPayClass
    {
         /// <summary>
         /// The settings dialog is given this path so it saves to the same file that Ini reads.
         /// </summary>
         public string IniFileStr = System.Windows.Forms.Application.StartupPath + "\\kmjxc.ini";
        Km_IniFile Ini;  
        public Km_UnionPayyszf()
        {
            Ini = new Km_IniFile(System.Windows.Forms.Application.StartupPath + "\\kmjxc.ini");
            // str_name and str_ini are parallel arrays: the label at each index belongs to the INI
            // key at the same index.
            str_name = new string[] { "支付接口域名", "退款接口域名","机构号","商户编号","终端号","RSA私钥" };
            str_ini  = new string[] { "pay_url",   "return_url",   "orgId",    "orgMercode",   "orgTermno","privatekey" };
            str_Desc = new string[] { "请填写银行方的支付地址,如：https://platform.eycard.cn:8443/", "请填写银行方的退款地址,如：https://platform.eycard.cn:6111/", "请填写银行方提供的平台机构编号,如:YOUR_ORG_ID", "请填写银行方提供的商户编号,如:YOUR_MERCHANT_NO", "请填写银行方提供的终端号,如:YOUR_TERM_NO", "请填写银行方提供的RSA私钥,如:YOUR_RSA_PRIVATE_KEY" }; 
            funType = "5";  //接口类型，0表示原先银联老接口，5 表示新接口
        }

        //易生支付 消费
        public override int Pay_Detail(PayParameter payparm)
        {
            string pay_gateWay = Ini.ReadString("UNIONPAY", "pay_url", "https://platform.eycard.cn:8443/");
            string orgId = Ini.ReadString("UNIONPAY", "orgId", "");
            string orgMercode = Ini.ReadString("UNIONPAY", "orgMercode", "");
            string orgTermno = Ini.ReadString("UNIONPAY", "orgTermno", "");
            string payOrderNo = NewPayOrderNo(0);
            string RSAkey = Ini.ReadString("UNIONPAY", "privatekey", "");
            // If any required setting is blank, the settings dialog is shown. A non-empty ReTurn
            // from the dialog aborts the payment with that text as the message.
            if (pay_gateWay == "" || orgMercode == ""  || orgId == "" || orgTermno == "" || RSAkey == "")
            {
                Km_UnionPayMsgInfo frm = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, str_memo, str_Desc);
                frm.ShowDialog();
                if (frm.ReTurn != "")
                {
                    UnionPayParm.msg = frm.ReTurn;
                    return -1;
                }
                pay_gateWay = Ini.ReadString("UNIONPAY", "pay_url", "https://platform.eycard.cn:8443/");
                orgId = Ini.ReadString("UNIONPAY", "orgId", "");
                orgMercode = Ini.ReadString("UNIONPAY", "orgMercode", "");
                orgTermno = Ini.ReadString("UNIONPAY", "orgTermno", "");
                RSAkey = Ini.ReadString("UNIONPAY", "privatekey", "");
            }

            //组织参数
            Km_UnionPaywayInfo frmp = new Km_UnionPaywayInfo("W");
            frmp.ShowDialog();
            String authCode = frmp.Returns;    
            // An empty code from the scan dialog means the cashier cancelled, and nothing is sent.
            if (authCode == "") { UnionPayParm.msg = "取消微信支付宝消费操作!"; return -1; }

            pay_gateWay = pay_gateWay.TrimEnd(new char[] { '/' }) + "/standard/scanPay"; //消费/SALE
            Km_Log.WriteLog("消费 请求地址：" + pay_gateWay, "", null);
            Dictionary<string, Object> data = new Dictionary<string, Object>();  
            data.Add("authCode", authCode);//授权码(商户扫描码)，支付宝、银联二维码必填，微信不填
            // The amount is sent in cents as a whole number. For example, 12.34 becomes "1234" and
            // 12.345 rounds to "1235". With this all-'#' format, a zero amount gives an empty
            // string.
            data.Add("tradeAmt", (UnionPayParm.SaleMoney * 100).ToString("#########")); //金额 
			data.Add("orderInfo", "扫码支付");//商品描述，微信和银联二维码必填，支付宝可不填
            
            // The signature covers only the inner data fields. The envelope fields added below are
            // not part of what is signed.
            String signature = talmenex.Helper.RSAHelperB.CreateSignRSA2(data, RSAkey, "");   //二维码扫码支付使用RSA2签名，身份认证(交易请求和响应均需要进行签名)
            Km_Log.WriteLog("消费 签名：" + signature, "", null);

            Dictionary<string, Object> terminalinfo = new Dictionary<string, Object>();
            terminalinfo.Add("terminalIp", talmenex.Helper.CommonHelper.GetIPAddress());

            Dictionary<string, Object> appendData = new Dictionary<string, Object>();
            appendData.Add("terminalinfo", Json.ToJson(terminalinfo));

            // orgId must be at least 4 characters long, or Substring throws here before the try
            // block, so the exception reaches the caller. For example, orgId "12345678" at 2:05:09
            // PM gives "1234" + "5678" + "20xx..0205 09"-style 14 digits + 6 random characters,
            // which is 28 characters in all.
            string orgTrace = orgId.Substring(0, 4) + orgId.Substring(orgId.Length - 4, 4) + DateTime.Now.ToString("yyyyMMddhhmmss") + RandomStr(6);

            Dictionary<string, Object> mapParam = new Dictionary<string, Object>();
            mapParam.Add("orgId", orgId); //机构号
            mapParam.Add("orgMercode", orgMercode);    //商户编码
            mapParam.Add("orgTermno", orgTermno); //终端编码
            mapParam.Add("orgTrace", orgTrace); //交易流水号    
            mapParam.Add("appendData", Json.ToJson(appendData)); //拓展字段(选填) 
            // "data" must keep the same field set that was signed above.
            mapParam.Add("data", Json.ToJson(data));
            mapParam.Add("signType", "RSA2");
            mapParam.Add("sign", signature);
            string mappara = Json.ToJson(mapParam);
            // Json.ToJson stores each nested dictionary as an escaped JSON string. These three
            // replacements unescape them so "data" and "appendData" go out as nested objects, not
            // strings. Any backslash anywhere in the payload is stripped too, so no value may
            // contain one.
            mappara = mappara.Replace("\\", "");
            // The quote before an opening brace is removed here and the quote after a closing
            // brace on the next line, turning a string value such as "data":"{...}" into
            // "data":{...}.
            mappara = mappara.Replace("\"{", "{");
            mappara = mappara.Replace("}\"", "}");
            Km_Log.WriteLog("消费 传入参数：" + mappara, "", null);

            try
            {
                String returnstr = ClassDoPost(pay_gateWay, mappara, "application/json", "application/json", 20);
                Km_Log.WriteLog("消费 返回参数：" + returnstr, "", null);
                JObject json = JsonConvert.DeserializeObject<JObject>(returnstr);
                // A missing "sysRetcode" or "sysRetmsg" key makes ToString throw on null, which
                // also ends in the catch and manual confirmation.
                string sysResCode = json["sysRetcode"].ToString();
                string sysResMsg = json["sysRetmsg"].ToString();
                // Only characters 4 and 5 of the system code mark success, so the code must be at
                // least 6 characters long. A shorter code makes Substring throw, and the catch
                // then sends the sale to manual confirmation.
                if (sysResCode.Substring(4, 2) != "00")
                {
                    UnionPayParm.msg = "消费失败!系统应答码:" + sysResCode + "; 错误描述:" + sysResMsg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }

                //解析响应data节点
                JObject data_json = JsonConvert.DeserializeObject<JObject>(json["data"].ToString());
                string tradeResCode = data_json["finRetcode"].ToString();
                if (tradeResCode == "00")
                {
                    string tradeTrace = data_json["outTrace"].ToString();
                    UnionPayParm.msg = " 消费成功！";
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    UnionPayParm.CardNo = tradeTrace;

                    return 1;
                }
                else if (tradeResCode == "98" || tradeResCode == "99" || tradeResCode == "25")
                {
                    // OrderNo must hold the orgTrace sent in this request, because the query looks
                    // the sale up by that value.
                    payparm.PayType = NumPayType.Pay;
                    payparm.OrderNo = orgTrace;
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "消费失败!订单状态:" + tradeResCode + "; 业务响应信息:" + data_json["appendRetmsg"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;                   
                }
            }
            catch (Exception ex)
            {
                // The loading indicator is closed before the manual confirmation prompt is shown.
                Km_PayLoading.EndLoading();
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + orgTrace;
                // Any exception after the request was built lands here, including parse errors on
                // a response that may already have charged the customer. The trade is therefore
                // not reported as failed and is handed to manual confirmation.
                return CheckOrderOverTime(orgTrace, "消费/SALE", msg, "");
            }

        }

        //检查订单结果
        public override int Pay_Search(PayParameter payparm)
        {
            string pay_gateWay = Ini.ReadString("UNIONPAY", "pay_url", "https://platform.eycard.cn:8443/");
            string orgId = Ini.ReadString("UNIONPAY", "orgId", "");
            string orgMercode = Ini.ReadString("UNIONPAY", "orgMercode", "");
            string orgTermno = Ini.ReadString("UNIONPAY", "orgTermno", "");
            string payOrderNo = NewPayOrderNo(0);
            string RSAkey = Ini.ReadString("UNIONPAY", "privatekey", "");
            // The query goes to the payment host, and the trailing slash is trimmed so the path is
            // joined with exactly one slash.
            pay_gateWay = pay_gateWay.TrimEnd(new char[] { '/' }) + "/standard/tradeQuery"; //交易状态查询/TxnQUERY
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询 请求地址：" + pay_gateWay, "", null);

            Dictionary<string, Object> data = new Dictionary<string, Object>();   
            // OrderNo is the orgTrace that Pay_Detail stored when the sale was pending.
            data.Add("oriOrgTrace", payparm.OrderNo); //原交易流水号
            String signature = talmenex.Helper.RSAHelperB.CreateSignRSA2(data, RSAkey, ""); //交易状态查询使用RSA2签名，身份认证(交易请求和响应均需要进行签名)
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询 签名：" + signature, "", null);

            // Each query gets its own new orgTrace. Only oriOrgTrace points back to the sale.
            string orgTrace = orgId.Substring(0, 4) + orgId.Substring(orgId.Length - 4, 4) + DateTime.Now.ToString("yyyyMMddhhmmss") + RandomStr(6);

            Dictionary<string, Object> mapParam = new Dictionary<string, Object>();
            mapParam.Add("orgId", orgId); //机构号
            mapParam.Add("orgMercode", orgMercode);    //商户编码
            mapParam.Add("orgTermno", orgTermno); //终端编码
            mapParam.Add("orgTrace", orgTrace); //交易流水号     
            mapParam.Add("data", Json.ToJson(data));
            mapParam.Add("signType", "RSA2");
            mapParam.Add("sign", signature);
            string mappara = Json.ToJson(mapParam);
            mappara = mappara.Replace("\\", "");
            mappara = mappara.Replace("\"{", "{");
            mappara = mappara.Replace("}\"", "}");
            Km_Log.WriteLog("第" + payparm.TryCount + "次查询  传入参数：" + mappara, "", null);

            try
            {
                String returnstr = ClassDoPost(pay_gateWay, mappara, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount + "次查询  返回参数：" + returnstr, "", null);
                JObject json = JsonConvert.DeserializeObject<JObject>(returnstr);
                string sysResCode = json["sysRetcode"].ToString();
                string sysResMsg = json["sysRetmsg"].ToString();
                // A failed query says nothing of the original order: it stays unknown and is queried again.
                if (sysResCode.Substring(4, 2) != "00")
                {
                    UnionPayParm.msg = "消费失败!系统应答码:" + sysResCode + "; 错误描述:" + sysResMsg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return 0;
                }

                //解析响应data节点
                JObject data_json = JsonConvert.DeserializeObject<JObject>(json["data"].ToString());
                string tradeResCode = data_json["finRetcode"].ToString();
                if (tradeResCode == "00")
                {
                    string tradeTrace = data_json["outTrace"].ToString();
                    UnionPayParm.msg = " 消费成功！";
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    UnionPayParm.CardNo = tradeTrace;

                    return 1;
                }
                else if (tradeResCode == "98" || tradeResCode == "99" || tradeResCode == "25")
                {
                    // A still-pending sale returns 0 without changing OrderNo, so the next poll
                    // queries the same trade.
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "消费失败!订单状态:" + tradeResCode + "; 业务响应信息:" + data_json["appendRetmsg"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Km_PayLoading.EndLoading();

                Km_Log.WriteLog("第" + payparm.TryCount + "次查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + payparm.OrderNo;
                // On a query exception the original orgTrace is shown for manual confirmation,
                // because that is the trace the gateway knows.
                return CheckOrderOverTime(payparm.OrderNo, "消费/SALE", msg, "");
            }

        }

        //退款
        public override int Return_Detail(PayParameter payparm)
        {
            String return_gateWay = Ini.ReadString("UNIONPAY", "return_url", "https://platform.eycard.cn:6111/");
            string orgId = Ini.ReadString("UNIONPAY", "orgId", "");
            string orgMercode = Ini.ReadString("UNIONPAY", "orgMercode", "");
            string orgTermno = Ini.ReadString("UNIONPAY", "orgTermno", "");
            string payOrderNo = NewPayOrderNo(0);
            string RSAkey = Ini.ReadString("UNIONPAY", "privatekey", "");
            if (return_gateWay == "" || orgMercode == "" || orgId == "" || orgTermno == "" || RSAkey == "")
            {
                Km_UnionPayMsgInfo frm = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, str_memo, str_Desc);
                frm.ShowDialog();
                if (frm.ReTurn != "")
                {
                    UnionPayParm.msg = frm.ReTurn;
                    return -1;
                }
                return_gateWay = Ini.ReadString("UNIONPAY", "return_url", "https://platform.eycard.cn:6111/");
                orgId = Ini.ReadString("UNIONPAY", "orgId", "");
                orgMercode = Ini.ReadString("UNIONPAY", "orgMercode", "");
                orgTermno = Ini.ReadString("UNIONPAY", "orgTermno", "");
                RSAkey = Ini.ReadString("UNIONPAY", "privatekey", "");
            }

            // Mode "W1" makes the dialog return the original trade's out trace instead of a scan
            // code. An empty value means the cashier cancelled.
            Km_UnionPaywayInfo frmp = new Km_UnionPaywayInfo("W1");
            frmp.ShowDialog();
            String outtrace = frmp.Returns;
            if (outtrace == "") { UnionPayParm.msg = "取消微信支付宝退款操作!"; return -1; }

            return_gateWay = return_gateWay.TrimEnd(new char[] { '/' }) + "/ledger/mposrefund"; //退货/RETURN
            Km_Log.WriteLog("退款 请求地址：" + return_gateWay, "", null);
            Dictionary<string, Object> data = new Dictionary<string, Object>();
            data.Add("oriOutTrace", outtrace);//原交易流水号(交易状态以该流水号查询中的终端流水号为准) 
            // The refund amount uses the same cents conversion as the sale.
            data.Add("transAmt", (UnionPayParm.SaleMoney * 100).ToString("#########")); //退款金额
            String signature = talmenex.Helper.RSAHelperB.CreateSignRSA2(data, RSAkey, "");   //交易请求使用RSA2签名，身份认证(交易请求需要进行签名)
            Km_Log.WriteLog("退款 签名：" + signature, "", null);

            string orgTrace = orgId.Substring(0, 4) + orgId.Substring(orgId.Length - 4, 4) + DateTime.Now.ToString("yyyyMMddhhmmss") + RandomStr(6);

            Dictionary<string, Object> mapParam = new Dictionary<string, Object>();
            mapParam.Add("orgId", orgId); //机构号
            mapParam.Add("orgMercode", orgMercode);    //商户编码
            mapParam.Add("orgTermno", orgTermno); //终端编码
            mapParam.Add("orgTrace", orgTrace); //交易流水号     
            // The refund endpoint uses "bizData" instead of "data", and it also takes orgDeviceIp
            // at the top level.
            mapParam.Add("bizData", Json.ToJson(data));
            mapParam.Add("signType", "RSA2");
            mapParam.Add("orgDeviceIp", talmenex.Helper.CommonHelper.GetIPAddress());//终端物理网卡IP地址 
            mapParam.Add("sign", signature);
            string mappara = Json.ToJson(mapParam);
            mappara = mappara.Replace("\\", "");
            mappara = mappara.Replace("\"{", "{");
            mappara = mappara.Replace("}\"", "}");
            Km_Log.WriteLog("退款 传入参数：" + mappara, "", null);

            try
            {
                String returnstr = ClassDoPost(return_gateWay, mappara, "application/json", "application/json", 20);
                Km_Log.WriteLog("退款 返回参数：" + returnstr, "", null);
                //输出返回的报文信息
                JObject json = JsonConvert.DeserializeObject<JObject>(returnstr);
                // Refund responses use camel-case "sysRetCode" and "sysRetMsg", unlike the
                // "sysRetcode" and "sysRetmsg" of sale responses. The keys must match the
                // endpoint.
                string sysResCode = json["sysRetCode"].ToString();
                string sysResMsg = json["sysRetMsg"].ToString();
                if (sysResCode.Substring(4, 2) != "00")
                {
                    UnionPayParm.msg = "退款失败!系统应答码:" + sysResCode + "; 错误描述:" + sysResMsg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }

                //解析响应bizData节点
                JObject data_json = JsonConvert.DeserializeObject<JObject>(json["bizData"].ToString());
                // The refund result is read from "tradeRetCode" inside "bizData", not from
                // "finRetcode".
                string tradeResCode = data_json["tradeRetCode"].ToString();
                if (tradeResCode == "00")
                {
                    string tradeTrace = data_json["outTrace"].ToString();
                    UnionPayParm.msg = " 退款成功！";
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    UnionPayParm.CardNo = tradeTrace;

                    return 1;
                }
                else if (tradeResCode == "98" || tradeResCode == "99" || tradeResCode == "25")
                {
                    // A pending refund is marked Return so that the caller polls Return_Search
                    // with this orgTrace.
                    payparm.PayType = NumPayType.Return;
                    payparm.OrderNo = orgTrace;
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款失败!订单状态:" + tradeResCode + "; 交易状态描述:" + data_json["tradeRetMsg"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }

                
            }
            catch (Exception ex)
            {   
                Km_PayLoading.EndLoading();
                Km_Log.WriteLog("退款 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + orgTrace;
                return CheckOrderOverTime(orgTrace, "退款/RETURN", msg, "");
            }
        }

        //检查退货结果
        public override int Return_Search(PayParameter payparm)
        {
            string pay_gateWay = Ini.ReadString("UNIONPAY", "return_url", "https://platform.eycard.cn:6111/");
            string orgId = Ini.ReadString("UNIONPAY", "orgId", "");
            string orgMercode = Ini.ReadString("UNIONPAY", "orgMercode", "");
            string orgTermno = Ini.ReadString("UNIONPAY", "orgTermno", "");
            string payOrderNo = NewPayOrderNo(0);
            string RSAkey = Ini.ReadString("UNIONPAY", "privatekey", "");
            // Refund queries go to the refund host from return_url, not to pay_url.
            pay_gateWay = pay_gateWay.TrimEnd(new char[] { '/' }) + "/ledger/mposfindrefund"; //退货查询/RETURNquery
            Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 请求地址：" + pay_gateWay, "", null);

            Dictionary<string, Object> data = new Dictionary<string, Object>();    //json格式的请求报文数据
            data.Add("oriOrgTrace", payparm.OrderNo); //原交易流水号
            String signature = talmenex.Helper.RSAHelperB.CreateSignRSA2(data, RSAkey, "");  //查询请求使用RSA2签名，身份认证(查询请求需要进行签名)
            Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 签名：" + signature, "", null);

            string orgTrace = orgId.Substring(0, 4) + orgId.Substring(orgId.Length - 4, 4) + DateTime.Now.ToString("yyyyMMddhhmmss") + RandomStr(6);

            Dictionary<string, Object> mapParam = new Dictionary<string, Object>();
            mapParam.Add("orgId", orgId); //机构号
            mapParam.Add("orgMercode", orgMercode);    //商户编码
            mapParam.Add("orgTermno", orgTermno); //终端编码
            mapParam.Add("orgTrace", orgTrace); //交易流水号     
            mapParam.Add("bizData", Json.ToJson(data));
            mapParam.Add("signType", "RSA2");
            mapParam.Add("sign", signature);
            string mappara = Json.ToJson(mapParam);
            mappara = mappara.Replace("\\", "");
            mappara = mappara.Replace("\"{", "{");
            mappara = mappara.Replace("}\"", "}");
            Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询  传入参数：" + mappara, "", null);

            try
            {
                String returnstr = ClassDoPost(pay_gateWay, mappara, "application/json", "application/json", 20);
                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询  返回参数：" + returnstr, "", null);
                JObject json = JsonConvert.DeserializeObject<JObject>(returnstr);
                string sysResCode = json["sysRetCode"].ToString();
                string sysResMsg = json["sysRetMsg"].ToString();
                // A failed query says nothing of the original order: it stays unknown and is queried again.
                if (sysResCode.Substring(4, 2) != "00")
                {
                    UnionPayParm.msg = "退款失败!系统应答码:" + sysResCode + "; 错误描述:" + sysResMsg;
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return 0;
                }

                //解析响应bizData节点
                JObject data_json = JsonConvert.DeserializeObject<JObject>(json["bizData"].ToString());
                string tradeResCode = data_json["tradeRetCode"].ToString();
                if (tradeResCode == "00")
                {
                    string tradeTrace = data_json["outTrace"].ToString();
                    UnionPayParm.msg = " 退款成功！";
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    UnionPayParm.CardNo = tradeTrace;

                    return 1;
                }
                else if (tradeResCode == "98" || tradeResCode == "99" || tradeResCode == "25")
                {
                    // A still-pending refund returns 0 and keeps OrderNo for the next poll.
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款失败!订单状态:" + tradeResCode + "; 交易状态描述:" + data_json["tradeRetMsg"].ToString();
                    Km_Log.WriteLog(UnionPayParm.msg, "", null);
                    return -1;
                }
            }
            catch (Exception ex)
            {
                Km_PayLoading.EndLoading();

                Km_Log.WriteLog("第" + payparm.TryCount + "次退款查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认", "", null);
                string msg = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + payparm.OrderNo;
                return CheckOrderOverTime(payparm.OrderNo, "退货/RETURN", msg, "");
            }
        }

        public static string UnionType = "YSZF:易生支付5*Km_UnionPayyszf";
    }
}
