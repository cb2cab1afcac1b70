/*
 * Connects the point of sale to a scan-to-pay gateway over HTTPS for four operations: pay
 * (TranType 00), pay query (08), refund (05) and refund query (10). Each operation builds an XML
 * message, and SendHttpRequest encrypts it with AES-ECB, Base64-encodes it, POSTs it and returns
 * the plain XML reply. All four read RespCode the same way: 000000 gives 1, 888888 or 999999 gives
 * 0, any other code gives -1, and a failed send also gives 0. CheckUserSetting loads MerId,
 * TermId, Position, AesKey and urlMain from the ini file. Only Pay_Detail and Return_Detail call
 * it, so the two query methods use whatever those fields already hold on this instance.
 */
using Vallanor.Common;
using talmenex.Helper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// Gateway adapter plugged into the Km_UnionPayClass base, which supplies UnionPayParm,
    /// Client_ip, GetPayWay and NewPayOrderNo.
    /// </summary>
    public class Km_UnionPayyd4 : Km_UnionPayClass
    {
        /// <summary>
        /// The three arrays are parallel: entry i of str_name is the label, of str_ini the ini key,
        /// and of str_Desc the hint for the same setting. All three go together to the
        /// configuration dialog in CheckUserSetting. The digit given to funType also appears before
        /// the '*' in UnionType.
        /// </summary>
        public Km_UnionPayyd4()
        {
            str_name = new string[]{
            "接口地址",
            "商户号",
            "终端号",
            "加密密钥",
            "经纬度"};
            str_ini = new string[]{
            "yd4_Url",
            "yd4_MerId",
            "yd4_TermId",
            "yd4_key",
            "yd4_Position"};
            str_Desc = new string[]{
            "请输入支付方提供的接口调用地址，如：https://www.yadapayment.com:10001/ydfpayment",
            "请输入支付方提供的商户号",
            "请输入支付方提供的终端号",
            "请输入支付方提供的加密密钥",
            "自动获取的当地经纬度，如获取失败请手工填写当地经纬度,格式：经度,维度"};
            funType = "5";
        }

        /// <summary>
        /// Reads settings from the UNIONPAY section and fills Position and urlMain when they are
        /// blank, writing them back so later calls skip that step. Returns true only when MerId,
        /// TermId, Position and AesKey are all non-empty.
        /// </summary>
        private bool CheckUserSetting()
        {
            Km_IniFile km_IniFile = new Km_IniFile(this.IniFileStr);
            MerId = km_IniFile.ReadString("UNIONPAY", "yd4_MerId", "");
            TermId = km_IniFile.ReadString("UNIONPAY", "yd4_TermId", "");
            Position = km_IniFile.ReadString("UNIONPAY", "yd4_Position", "");
            urlMain = km_IniFile.ReadString("UNIONPAY", "yd4_Url", "");
            // Looks up the location only when none is stored. Position is written only when the
            // lookup returns exactly two values, joined as "first,second". Otherwise Position
            // stays empty and the check below fails.
            if (Position == "")
            {
                List<string> latLon = CommonHelper.GetLatLon(Client_ip);
                if (latLon != null && latLon.Count == 2)
                {
                    Position = latLon[0] + "," + latLon[1];
                    km_IniFile.WriteString("UNIONPAY", "yd4_Position", Position);
                }
            }
            // A blank URL is replaced and saved, so urlMain is never empty after this and is not
            // part of the check below.
            if (urlMain == "")
            {
                urlMain = "https://www.yadapayment.com:10001/ydfpayment";
                km_IniFile.WriteString("UNIONPAY", "yd4_Url", urlMain);
            }
            AesKey = km_IniFile.ReadString("UNIONPAY", "yd4_key", "");
            if (string.IsNullOrEmpty(MerId) || string.IsNullOrEmpty(TermId)
                || string.IsNullOrEmpty(Position) || string.IsNullOrEmpty(AesKey))
            {
                // Returns false even after the dialog closes. Values the user saves there are read
                // on the next call, so the operation has to be started again.
                new Km_UnionPayMsgInfo(base.UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc).ShowDialog();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Verifies settings, asks the cashier for the customer's payment code and sends a pay
        /// request under a fresh order number. Returns 1 for paid, -1 for refused or cancelled, and
        /// 0 when the outcome is unknown.
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)
        {
            checked
            {
                int result;
                if (!CheckUserSetting())
                {
                    base.UnionPayParm.msg = "请在接口配置完成后重试";
                    result = -1;
                }
                else
                {
                    // An empty or all-blank entry from the dialog is treated as a cancel.
                    Km_UnionPaywayInfo km_UnionPaywayInfo = new Km_UnionPaywayInfo("N");
                    km_UnionPaywayInfo.ShowDialog();
                    // 支付授权码
                    string authCode = km_UnionPaywayInfo.Returns.Trim();
                    if (authCode == "")
                    {
                        base.UnionPayParm.msg = "取消扫码消费操作！";
                        result = -1;
                    }
                    else
                    {
                        // PayMemo is set from the code before anything is sent, so it is filled
                        // even when the payment later fails.
                        base.UnionPayParm.PayMemo = base.GetPayWay(authCode);
                        string orderNo = base.NewPayOrderNo(0);

                        string info = "<?xml version='1.0' encoding='UTF-8'?>";
                        info += "<root>";
                        info += "<TranType>00</TranType>";
                        // The amount is sent in hundredths as 12 zero-padded digits.
                        // Convert.ToInt32 rounds to the nearest integer, so 12.34 × 100 =
                        // 1233.999… becomes 1234 and then "000000001234". Amounts above
                        // int.MaxValue / 100 throw OverflowException, which this method does not
                        // catch.
                        info += "<TranAmt>" + Convert.ToInt32(base.UnionPayParm.SaleMoney * 100.0).ToString().PadLeft(12, '0') + "</TranAmt>";
                        info += "<AuthCode>" + authCode + "</AuthCode>";
                        info += "<TranDate>" + DateTime.Now.ToString("yyyyMMdd") + "</TranDate>";
                        info += "<TranTime>" + DateTime.Now.ToString("HHmmss") + "</TranTime>";
                        info += "<MerId>" + MerId + "</MerId>";
                        info += "<TermId>" + TermId + "</TermId>";
                        info += "<MerOrderNo>" + orderNo + "</MerOrderNo>";
                        info += "<Position>" + Position + "</Position>";
                        info += "<ClientIp>" + base.Client_ip + "</ClientIp>";
                        info += "<DeviceType>10</DeviceType>";
                        info += "</root>";
                        
                        // The order number is stored on payparm before sending. A 0 result
                        // therefore still leaves the caller with the number that Pay_Search sends
                        // as OldMerOrderNo.
                        payparm.OrderNo = orderNo;
                        payparm.PayType = Km_UnionPayClass.NumPayType.Pay;

                        string response;
                        // 开始发送支付请求
                        if (!SendHttpRequest(this.urlMain, info, out response))
                        {
                            // A send failure gives 0, the same value as an unknown status, and msg
                            // is left unchanged. The error text from SendHttpRequest is not used.
                            result = 0;
                        }
                        else
                        {
                            // 将xml请求对象打开
                            XmlDocument xmlDocument = new XmlDocument();
                            // Setting XmlResolver to null stops external entities in the reply
                            // from being fetched. A malformed reply makes LoadXml throw, and a
                            // missing node makes InnerText throw on null. Neither exception is
                            // caught here.
                            xmlDocument.XmlResolver = null;
                            xmlDocument.LoadXml(response);
                            // 读取返回节点
                            string innerText = xmlDocument.SelectSingleNode("/root/RespCode").InnerText;

                            if (innerText == "000000") //交易成功
                            {
                                base.UnionPayParm.msg = "支付成功";
                                // CardNo receives the order number echoed back in the reply's
                                // MerOrderNo.
                                base.UnionPayParm.CardNo = xmlDocument.SelectSingleNode("/root/MerOrderNo").InnerText;
                                Km_Log.WriteLog("Pay_Detail 支付成功！", "", null);
                                result = 1;
                            }
                            else
                            {
                                // Both codes leave msg untouched and return 0, so the payment can
                                // be queried later.
                                if (innerText == "888888" || innerText == "999999")
                                {
                                    result = 0;
                                }
                                else
                                {
                                    // Any other code is a definite failure, and the gateway's
                                    // RespMsg text is appended to the message.
                                    base.UnionPayParm.msg = "支付失败" + xmlDocument.SelectSingleNode("/root/RespMsg").InnerText;
                                    Km_Log.WriteLog("Pay_Detail 支付失败！ " + base.UnionPayParm.msg, "", null);
                                    result = -1;
                                }
                            }
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Queries the status of the payment whose number Pay_Detail stored in payparm.OrderNo. It
        /// maps the reply to 1, 0 or -1 the same way as Pay_Detail. It does not reload settings,
        /// and on a fresh instance it sends the field initializer values.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            string info = "<?xml version='1.0' encoding='UTF-8'?>";
            info += "<root>";
            info += "<TranType>08</TranType>";
            info += "<MerId>" + MerId + "</MerId>";
            info += "<TermId>" + TermId + "</TermId>";
            info += "<OldMerOrderNo>" + payparm.OrderNo + "</OldMerOrderNo>";
            info += "<Position>" + Position + "</Position>";
            info += "<ClientIp>" + Client_ip + "</ClientIp>";
            info += "</root>";

            string response;
            checked
            {
                int result;
                if (!SendHttpRequest(this.urlMain, info, out response))
                {
                    result = 0;
                }
                else
                {
                    // 将xml请求对象打开
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    xmlDocument.LoadXml(response);
                    // 读取返回节点
                    string innerText = xmlDocument.SelectSingleNode("/root/RespCode").InnerText;

                    if (innerText == "000000") //交易成功
                    {
                        base.UnionPayParm.msg = "支付成功";
                        // For a query, the identifying number comes back in OldMerOrderNo rather
                        // than MerOrderNo.
                        base.UnionPayParm.CardNo = xmlDocument.SelectSingleNode("/root/OldMerOrderNo").InnerText;
                        Km_Log.WriteLog("Pay_Search 支付成功！", "", null);
                        result = 1;
                    }
                    else
                    {
                        if (innerText == "888888" || innerText == "999999")
                        {
                            result = 0;
                        }
                        else
                        {
                            base.UnionPayParm.msg = "支付失败" + xmlDocument.SelectSingleNode("/root/RespMsg").InnerText;
                            Km_Log.WriteLog("Pay_Search 支付失败！ " + base.UnionPayParm.msg, "", null);
                            result = -1;
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Works like Pay_Detail, but the dialog's text is taken as the original order number to
        /// refund. The refund gets its own new order number, and the amount again comes from
        /// SaleMoney.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)
        {
            checked
            {
                int result;
                if (!CheckUserSetting())
                {
                    base.UnionPayParm.msg = "请在接口配置完成后重试";
                    result = -1;
                }
                else
                {
                    Km_UnionPaywayInfo km_UnionPaywayInfo = new Km_UnionPaywayInfo("N");
                    km_UnionPaywayInfo.ShowDialog();
                    string orgOrderNo = km_UnionPaywayInfo.Returns.Trim();
                    if (orgOrderNo == "")
                    {
                        base.UnionPayParm.msg = "取消退货操作！";
                        result = -1;
                    }
                    else
                    {
                        string orderNo = base.NewPayOrderNo(0);
                        string info = "<?xml version='1.0' encoding='UTF-8'?>";
                        info += "<root>";
                        info += "<TranType>05</TranType>";
                        // Uses the same hundredths conversion and padding as Pay_Detail, including
                        // the overflow limit.
                        info += "<TranAmt>" + Convert.ToInt32(base.UnionPayParm.SaleMoney * 100.0).ToString().PadLeft(12, '0') + "</TranAmt>";
                        info += "<OldMerOrderNo>" + orgOrderNo + "</OldMerOrderNo>";
                        info += "<MerId>" + MerId + "</MerId>";
                        info += "<TermId>" + TermId + "</TermId>";
                        info += "<MerOrderNo>" + orderNo + "</MerOrderNo>";
                        info += "<Position>" + Position + "</Position>";
                        info += "<ClientIp>" + base.Client_ip + "</ClientIp>";
                        info += "</root>";
                        
                        // Stores the refund's own number, not the original one, so Return_Search
                        // queries the refund itself.
                        payparm.OrderNo = orderNo;
                        payparm.PayType = Km_UnionPayClass.NumPayType.Return;
                        string response;
                        // 开始发送退款请求
                        if (!SendHttpRequest(this.urlMain, info, out response))
                        {
                            result = 0;
                        }
                        else
                        {
                            // 将xml请求对象打开
                            XmlDocument xmlDocument = new XmlDocument();
                            xmlDocument.XmlResolver = null;
                            xmlDocument.LoadXml(response);
                            // 读取返回节点
                            string innerText = xmlDocument.SelectSingleNode("/root/RespCode").InnerText;

                            if (innerText == "000000") //交易成功
                            {
                                base.UnionPayParm.msg = "退款成功";
                                base.UnionPayParm.CardNo = xmlDocument.SelectSingleNode("/root/MerOrderNo").InnerText;
                                Km_Log.WriteLog("Return_Detail 退款成功！", "", null);
                                result = 1;
                            }
                            else
                            {
                                if (innerText == "888888" || innerText == "999999")
                                {
                                    result = 0;
                                }
                                else
                                {
                                    base.UnionPayParm.msg = "退款失败" + xmlDocument.SelectSingleNode("/root/RespMsg").InnerText;
                                    Km_Log.WriteLog("Return_Detail 退款失败！ " + base.UnionPayParm.msg, "", null);
                                    result = -1;
                                }
                            }
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Queries a refund by the number Return_Detail stored in payparm.OrderNo, using TranType
        /// 10. It does not reload settings, like Pay_Search.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            string info = "<?xml version='1.0' encoding='UTF-8'?>";
            info += "<root>";
            info += "<TranType>10</TranType>";
            info += "<MerId>" + MerId + "</MerId>";
            info += "<TermId>" + TermId + "</TermId>";
            info += "<OldMerOrderNo>" + payparm.OrderNo + "</OldMerOrderNo>";
            info += "<Position>" + Position + "</Position>";
            info += "<ClientIp>" + Client_ip + "</ClientIp>";
            info += "</root>";

            string response;
            checked
            {
                int result;
                if (!SendHttpRequest(this.urlMain, info, out response))
                {
                    result = 0;
                }
                else
                {
                    // 将xml请求对象打开
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.XmlResolver = null;
                    xmlDocument.LoadXml(response);
                    // 读取返回节点
                    string innerText = xmlDocument.SelectSingleNode("/root/RespCode").InnerText;

                    if (innerText == "000000") //交易成功
                    {
                        base.UnionPayParm.msg = "退款成功";
                        base.UnionPayParm.CardNo = xmlDocument.SelectSingleNode("/root/OldMerOrderNo").InnerText;
                        Km_Log.WriteLog("Return_Search 退款成功！", "", null);
                        result = 1;
                    }
                    else
                    {
                        if (innerText == "888888" || innerText == "999999")
                        {
                            result = 0;
                        }
                        else
                        {
                            base.UnionPayParm.msg = "退款失败" + xmlDocument.SelectSingleNode("/root/RespMsg").InnerText;
                            Km_Log.WriteLog("Return_Search 退款失败！ " + base.UnionPayParm.msg, "", null);
                            result = -1;
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Returns true with the plain reply XML in result, or false with an error text. Only
        /// WebException is caught, so encryption, decoding and decryption errors reach the caller.
        /// </summary>
        private bool SendHttpRequest(string url, string xmlStr, out string result)
        {
            try
            {
                Km_Log.WriteLog("请求地址" + url + " 请求内容：" + xmlStr, "", null);

                // The encrypted text is Base64-encoded again from its UTF-8 bytes, and that second
                // Base64 string is what is posted.
                string encResult = talmenex._AES.Km_UnionAES.AES_EncryptECB(xmlStr, AesKey);
                encResult = Convert.ToBase64String(Encoding.UTF8.GetBytes(encResult));
                Km_Log.WriteLog("加密:" + encResult, "", null);

                // Base64 of an empty string is empty, so this branch covers an encryptor that
                // returns "". A null return makes GetBytes throw before reaching this check.
                if (string.IsNullOrEmpty(encResult))
                {
                    result = "加密报文异常，请检查加密密钥是否填写正确";
                    return false;
                }

                // These ServicePointManager settings are process-wide and apply to every later
                // request in the process. The callback accepts a certificate only when there are
                // no SSL policy errors, and the protocol is limited to TLS 1.2.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(
                    (sender, certificate, chain, errors) => errors == System.Net.Security.SslPolicyErrors.None);
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.Expect100Continue = true;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // The timeout is 10000 ms (10 seconds). When it expires, the timeout WebException
                // is turned into "请求超时" below.
                request.Timeout = 10000;
                request.Headers.Add("MerchantId", MerId);
                request.Method = "POST";
                request.KeepAlive = false;
                // The request stream has to be closed before GetResponse so that the body is
                // complete when the response is awaited.
                Stream reqStream = request.GetRequestStream();
                byte[] requestBytes = Encoding.UTF8.GetBytes(encResult);
                reqStream.Write(requestBytes, 0, requestBytes.Length);
                reqStream.Close();

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream myResponseStream = response.GetResponseStream();

                // The body is always decoded as GB2312, whatever the response headers say.
                StreamReader myStreamReader = new StreamReader(myResponseStream, Encoding.GetEncoding("gb2312"));
                string retString = myStreamReader.ReadToEnd();
                response.Close();
                result = retString;
                Km_Log.WriteLog("返回数据：" + result, "", null);
                
                // 判断是否进行响应报文解密，根据业务报文判断，如果<RespCode>节点有值则是明文，直接返回，不解密
                if (retString.Contains("<RespCode>"))
                {
                    // A reply that already contains a RespCode element is taken as plain text and
                    // returned without decryption.
                    return true;
                }

                // Anything else is passed to the Base64 decryption helper with the same key and
                // the GB2312 encoding.
                result = talmenex._AES.Km_UnionAES.AES_DecryptECB_base64(retString, AesKey, Encoding.GetEncoding("gb2312"));
                
                Km_Log.WriteLog("解密后：" + result, "", null);

                return true;
            }
            catch (WebException ex)
            {
                // GetResponse also throws WebException for non-success HTTP statuses, so those end
                // here with false as well.
                Km_Log.WriteLog("请求发生异常:" + ex.Message, "", null);
                result = ex.Message;

                if (ex.Status == WebExceptionStatus.Timeout)
                {
                    result = "请求超时";
                }
                return false;
            }
        }
        
        /// <summary>
        /// Registration string read by name: a label and the class name separated by '*'.
        /// </summary>
        public static string UnionType = "YD4:亚大MCPP反扫支付接口5*Km_UnionPayyd4";

        /// <summary>
        /// The ini file sits in the application's startup folder and is shared with the
        /// configuration dialog.
        /// </summary>
        private readonly string IniFileStr = Application.StartupPath + "\\kmjxc.ini";

        /// <summary>
        /// MerId, TermId, Position and AesKey are filled only by CheckUserSetting and stay empty
        /// until it runs.
        /// </summary>
        private string MerId = "";

        private string TermId = "";
        
        private string Position = "";
                
        private string AesKey = "";

        /// <summary>
        /// The initial value matches the default that CheckUserSetting writes when the ini entry is
        /// blank.
        /// </summary>
        private string urlMain = "https://www.yadapayment.com:10001/ydfpayment";
    }
}
