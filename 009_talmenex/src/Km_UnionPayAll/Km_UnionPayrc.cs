/*
 * Implements a scan-code payment channel on top of Km_UnionPayClass. Each operation reads its
 * connection settings from the UNIONPAY section of kmjxc.ini and builds a parameter dictionary.
 * PostRequest then RSA-signs that dictionary, serializes it to JSON and posts it over HTTPS with a
 * client certificate. Pay_Detail and Return_Detail start a transaction and store its numbers in
 * the PayParameter, and Pay_Search and Return_Search later query with those same numbers. Every
 * operation returns 1 for success, 0 for an unknown outcome that should be queried again and -1
 * for failure, leaving text in UnionPayParm.msg. The search methods never reload settings, so they
 * rely on fields filled by an earlier CheckSetting call on the same instance.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPayrc : Km_UnionPayClass
    {

        /// <summary>
        /// Connection settings that CheckSetting fills from the ini file; they stay empty until it
        /// runs.
        /// </summary>
        private string clientNo = "";
        private string merchId = "";
        private string termId = "";
        private string baseUrl = "";
        private string deviceId = "";
        private string certPath = "";
        private string certPwd = "";
        private string priKey = "";
        public Km_UnionPayrc()
        {

            // The three arrays are parallel: index i gives the label, ini key and help text of one
            // setting, and CheckSetting hands all three to the settings dialog, so a new setting
            // needs an entry at the same position in each.
            str_name = new string[] { "接口地址", "开发商编号", "商户编号", "终端号", "硬件设备号", "证书路径", "证书密码", "商户私钥" };
            str_ini = new string[] { "rc_url", "rc_clientNo", "rc_merchId", "rc_termId", "rc_deviceId", "rc_certPath", "rc_certPwd", "rc_priKey" };
            str_Desc = new string[] { "请填写支付方提供的接口地址,如：https://web.ricominfo.cn/ricom_ipay", "请填写支付方提供的开发商编号（client_No）", "请填写支付方提供的商户编号（merch_Id）", "请填写支付方提供的终端号（term_Id）", "请填写硬件设备号（SN/IMEI/设备硬件唯一标识）", "请填写证书路径（支付方提供的.p12后缀的文件）", "请填写证书密码", "请填写支付方提供的商户密钥（需要提供PKCS8格式的RSA密钥，填写请勿换行）" };

            funType = "5";
            this.AcceptFlag = false;
        }

        /// <summary>
        /// Rereads all eight values on every call, so ini edits apply without a restart. If any
        /// value is empty it shows the settings dialog and returns false even after the user saves
        /// there; the operation must be started again to pick up the new values.
        /// </summary>
        private  bool CheckSetting()
        {
            string filePath = Application.StartupPath + "\\kmjxc.ini";

            Vallanor.Common.Km_IniFile Km_configIniFile = new Vallanor.Common.Km_IniFile(filePath);

            baseUrl = Km_configIniFile.ReadString("UNIONPAY", "rc_url", "");
            clientNo = Km_configIniFile.ReadString("UNIONPAY", "rc_clientNo", "");
            merchId = Km_configIniFile.ReadString("UNIONPAY", "rc_merchId", "");
            termId = Km_configIniFile.ReadString("UNIONPAY", "rc_termId", "");
            deviceId = Km_configIniFile.ReadString("UNIONPAY", "rc_deviceId", "");
            certPath = Km_configIniFile.ReadString("UNIONPAY", "rc_certPath", "");
            certPwd = Km_configIniFile.ReadString("UNIONPAY", "rc_certPwd", "");
            priKey = Km_configIniFile.ReadString("UNIONPAY", "rc_priKey", "");

            if (string.IsNullOrEmpty(baseUrl) ||
                string.IsNullOrEmpty(clientNo) ||
                string.IsNullOrEmpty(merchId) ||
                string.IsNullOrEmpty(termId) ||
                string.IsNullOrEmpty(deviceId) ||
                string.IsNullOrEmpty(certPath) ||
                string.IsNullOrEmpty(certPwd) ||
                string.IsNullOrEmpty(priKey))
            {

                string[] str_name_D = str_name;
                string[] str_ini_D = str_ini;
                Km_UnionPayMsgInfo Km_UnionPayMsgInfo = new Km_UnionPayMsgInfo(UnionPayParm, filePath, str_name_D, str_ini_D, "", str_Desc);
                Km_UnionPayMsgInfo.ShowDialog();
                UnionPayParm.msg = "请在设置好银联参数后再试";
                return false;
            }


            return true;
        }
        /// <summary>
        /// 扫码枪支付
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns>
        ///    -1 失败
        ///     0 未知
        ///     1 成功
        /// </returns>


        public override int Pay_Detail(PayParameter payparm)
        {
            // Returns -1 before anything is sent; the message was set by CheckSetting.
            if (!CheckSetting())
            {
                return -1;
            }
            string AuthCode = "";
            // A code already on UnionPayParm is used as-is; otherwise the operator scans one in
            // the dialog and its trimmed text is sent as qr_auth_code.
            if (!string.IsNullOrEmpty(UnionPayParm.AuthCode))
            {
                AuthCode = UnionPayParm.AuthCode;
            }
            else
            {
                Km_UnionPaywayInfo Km_UnionPaywayInfo = new Km_UnionPaywayInfo("N");
                Km_UnionPaywayInfo.ShowDialog();
                AuthCode = Km_UnionPaywayInfo.Returns.Trim();
            }

            // The order number is generated locally and saved on payparm before posting, so
            // Pay_Search can still query it when the post times out.
            string mech_order_no = NewPayOrderNo(0);

            // order_amt is in the smallest currency unit: SaleMoney 12.34 becomes 1234 and is sent
            // as "1234"; Math.Round's default sends an exact half to the even neighbour.
            var payDic = new Dictionary<string, object>
            {
                { "client_no", clientNo},
                { "merch_id", merchId},
                { "term_id", termId},
                { "device_id", deviceId},
                { "device_ip", Client_ip},
                { "trade_date", System.DateTime.Now.ToString("yyyyMMdd")},
                { "trade_time", System.DateTime.Now.ToString("HHmmss")},
                { "qr_auth_code", AuthCode},
                { "mech_order_no", mech_order_no},
                { "order_amt", System.Math.Round(UnionPayParm.SaleMoney * 100).ToString()}
            };

            payparm.OrderNo = mech_order_no;
            payparm.PayType = NumPayType.Pay;

            string result_info;
            // PostRequest adds the sign entry to payDic itself. A timeout yields the exact text
            // 请求超时 and maps to 0, because the charge may still have gone through; any other
            // failure maps to -1.
            bool b = PostRequest("/pay", payDic, out result_info);
            if (!b)
            {

                if (result_info == "请求超时")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "支付失败!" + result_info;
                    Km_Log.WriteLog("Pay_Detail :" + UnionPayParm.msg);
                    return -1;
                }

            }

            // rsp_code 00 means paid, and sys_order_no is kept in CardNo; 03 means still in
            // progress, so the caller should query; any other code is a failure described by
            // rsp_msg.
            JObject jObject_Res = JsonConvert.DeserializeObject<JObject>(result_info);

            string rsp_code = jObject_Res["rsp_code"].ToString();

            if (rsp_code == "00")
            {
                UnionPayParm.msg = "支付成功";
                UnionPayParm.CardNo = jObject_Res["sys_order_no"].ToString();
                Km_Log.WriteLog("Pay_Detail 支付成功！ 交易单号:" + UnionPayParm.CardNo);
                return 1;
            }
            else if (rsp_code == "03")
            {
                return 0;
            }
            else
            {
                UnionPayParm.msg = "支付失败!" + jObject_Res["rsp_msg"].ToString();
                Km_Log.WriteLog("Pay_Detail 返回状态:" + UnionPayParm.msg);
                return -1;
            }
        }
        //支付查询
        public override int Pay_Search(PayParameter payparm)
        {



            var SearchDic = new Dictionary<string, object>
            {
                { "client_no", clientNo},
                { "merch_id", merchId},
                { "term_id", termId},
                { "device_id", deviceId},
                { "trade_date", System.DateTime.Now.ToString("yyyyMMdd")},
                { "trade_time", System.DateTime.Now.ToString("HHmmss")},
                { "mech_order_no", payparm.OrderNo},
                { "line_flag", "0"},
            };


            string result_info;
            bool b = PostRequest("/query", SearchDic, out result_info);
            if (!b)
            {

                return 0;
            }
            JObject jObject_Res = JsonConvert.DeserializeObject<JObject>(result_info);

            string rsp_code = jObject_Res["rsp_code"].ToString();

            if (rsp_code == "00")
            {
                UnionPayParm.msg = "支付成功";
                UnionPayParm.CardNo = jObject_Res["sys_order_no"].ToString();
                Km_Log.WriteLog("Pay_Search 支付成功！ 交易单号:" + UnionPayParm.CardNo);
                return 1;
            }
            else if (rsp_code == "03")
            {
                return 0;
            }
            else
            {
                UnionPayParm.msg = "支付失败!" + jObject_Res["rsp_msg"].ToString();
                Km_Log.WriteLog("Pay_Search 返回状态:" + UnionPayParm.msg);
                return -1;
            }
        }

        /// <summary>
        /// 退款退货
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Detail(PayParameter payparm)
        {
            // Asks for the original transaction's sys_order_no rather than a payment code; an
            // empty result, as from a cancelled dialog, aborts with -1.
            if (!CheckSetting())
            {
                return -1;
            }
            string AuthCode = "";
            if (!string.IsNullOrEmpty(UnionPayParm.AuthCode))
            {
                AuthCode = UnionPayParm.AuthCode;
            }
            else
            {
                Km_UnionPaywayInfo Km_UnionPaywayInfo = new Km_UnionPaywayInfo("R");
                Km_UnionPaywayInfo.ShowDialog();
                AuthCode = Km_UnionPaywayInfo.Returns;

            }

            if (AuthCode == "")
            {
                UnionPayParm.msg = "取消退款操作！";
                return -1;
            }
            // The refund gets its own local reject_no; it and the original sys_order_no (in ext1)
            // are both saved on payparm because Return_Search sends both.
            string reject_no = NewPayOrderNo(0);

            var payDic = new Dictionary<string, object>
            {
                { "client_no", clientNo},
                { "merch_id", merchId},
                { "term_id", termId},
                { "device_id", deviceId},

                { "trade_date", System.DateTime.Now.ToString("yyyyMMdd")},
                { "trade_time", System.DateTime.Now.ToString("HHmmss")},

                { "reject_no", reject_no},
                { "sys_order_no", AuthCode},
                { "reject_amt", System.Math.Round(UnionPayParm.SaleMoney * 100).ToString()},
                { "line_flag", "0"},

            };

            payparm.OrderNo = reject_no;
            payparm.ext1 = AuthCode;
            payparm.PayType = NumPayType.Return;
            string result_info;
            bool b = PostRequest("/reject", payDic, out result_info);
            if (!b)
            {

                if (result_info == "请求超时")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款失败!" + result_info;
                    Km_Log.WriteLog("Return_Detail :" + UnionPayParm.msg);
                    return -1;
                }

            }

            JObject jObject_Res = JsonConvert.DeserializeObject<JObject>(result_info);

            string rsp_code = jObject_Res["rsp_code"].ToString();

            // No in-progress code is checked here: after a completed post, anything but 00 is -1,
            // while a timeout above still gives 0.
            if (rsp_code == "00")
            {
                UnionPayParm.msg = "退款成功";
                UnionPayParm.CardNo = jObject_Res["sys_order_no"].ToString();
                Km_Log.WriteLog("Return_Detail 退款成功！ 交易单号:" + UnionPayParm.CardNo);
                return 1;
            }
            else
            {
                UnionPayParm.msg = "退款失败!" + jObject_Res["rsp_msg"].ToString();
                Km_Log.WriteLog("Return_Detail 返回状态:" + UnionPayParm.msg);
                return -1;
            }
        }
        //退款查询
        public override int Return_Search(PayParameter payparm)
        {



            // Sends ext1 and OrderNo as Return_Detail saved them; a transport failure gives 0 and
            // any code other than 00 gives -1.
            var SearchDic = new Dictionary<string, object>
            {
                { "client_no", clientNo},
                { "merch_id", merchId},
                { "term_id", termId},
                { "device_id", deviceId},
                { "trade_date", System.DateTime.Now.ToString("yyyyMMdd")},
                { "trade_time", System.DateTime.Now.ToString("HHmmss")},
                { "sys_order_no", payparm.ext1},
                { "reject_no", payparm.OrderNo},
                { "line_flag", "0"},
            };


            string result_info;
            bool b = PostRequest("/rejectquery", SearchDic, out result_info);
            if (!b)
            {

                return 0;
            }
            JObject jObject_Res = JsonConvert.DeserializeObject<JObject>(result_info);

            string rsp_code = jObject_Res["rsp_code"].ToString();

            if (rsp_code == "00")
            {
                UnionPayParm.msg = "退款成功";
                UnionPayParm.CardNo = jObject_Res["sys_order_no"].ToString();
                Km_Log.WriteLog("Return_Search 退款成功！ 交易单号:" + UnionPayParm.CardNo);
                return 1;
            }

            else
            {
                UnionPayParm.msg = "退款失败!" + jObject_Res["rsp_msg"].ToString();
                Km_Log.WriteLog("Return_Search 返回状态:" + UnionPayParm.msg);
                return -1;
            }
        }



        /// <summary>
        /// Shared transport for all four operations. The sign is added to the caller's own
        /// dictionary before serialization; that Add sits outside the try, so a dictionary already
        /// holding sign throws ArgumentException to the caller. Every other failure returns false
        /// with its text in result, and a WebException with Timeout status turns that text into
        /// 请求超时, which the callers compare against.
        /// </summary>
        private bool PostRequest(string funcName, Dictionary<string, object> dic, out string result)
        {

            //生成签名
            string sign = CreateSign(dic);


            dic.Add("sign", sign);

            try
            {

                // Checking first gives a readable message instead of a certificate-loading
                // exception.
                if(!System.IO.File.Exists(certPath))
                {
                    result = "证书不存在！"+ certPath;
                    return false;
                }

                string models = Json.ToJson(dic);
                Km_Log.WriteLog("请求地址："+ baseUrl + funcName+" 内容：" + models);
                X509Certificate2 cert = new X509Certificate2(certPath, certPwd);

                // This callback is process-wide: it replaces any earlier one and accepts a server
                // certificate only when there are no SSL policy errors.
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => errors == SslPolicyErrors.None;
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(baseUrl + funcName);
                // Timeout is in milliseconds; exceeding it raises a WebException with Timeout
                // status, handled below.
                webRequest.Timeout = 30000;         //设置连接超时时间
                webRequest.ContentType = "application/json";
                webRequest.Accept = "application/json";
                webRequest.Method = "POST";
                webRequest.KeepAlive = false;
                webRequest.ClientCertificates.Add(cert);

                Stream postData = webRequest.GetRequestStream();
                byte[] data = Encoding.UTF8.GetBytes(models);
                postData.Write(data, 0, data.Length);
                postData.Close();


                // GetResponse throws WebException on HTTP error statuses, so a body read here is
                // returned raw and each caller parses it.
                Stream resData = webRequest.GetResponse().GetResponseStream();
                StreamReader objReceive = new StreamReader(resData, Encoding.UTF8);
                result = objReceive.ReadToEnd();
                resData.Close();
                objReceive.Close();
                Km_Log.WriteLog("返回结果：" + result);
                return true;
            }
            catch (WebException ex)
            {
                result = ex.Message;
                Km_Log.WriteLog("请求异常:" + result);
                if (ex.Status == WebExceptionStatus.Timeout)
                {
                    result = "请求超时";
                }
                return false;
            }
            catch (System.Exception ex)
            {
                result = ex.Message;
                Km_Log.WriteLog("请求异常:" + result);

                return false;
            }

        }


        /// <summary>
        /// Signs with the PKCS8 key configured as rc_priKey; PostRequest calls this before adding
        /// sign, so the sign entry is not part of what is signed.
        /// </summary>
        private string CreateSign(Dictionary<string, object> dic)
        {
            string sign = Helper.RSAHelperB.CreateSignRSA2(dic, priKey);
            return sign;
        }

        public static string UnionType = "RC:瑞康聚合支付接口5*Km_UnionPayrc";


    }
}
