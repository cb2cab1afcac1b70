/*
 * Runs one payment-terminal integration with two back ends: card jobs (balance, sign-in,
 * settlement, sale, card refund, void, reprint) go as small JSON requests to a native POS library
 * and come back as JSON with respCode "00" meaning success, while scan-code sale and refund go
 * over HTTPS as SM2-encrypted and SM2-signed envelopes. Every public entry stores the caller's
 * Km_UnionPayParm in UnionPayParm and reports through its msg, CardNo, PayMemo and PrintFile
 * fields. Results follow one scheme: 1 success, -1 failure, 0 outcome not yet known. On 0,
 * UnionPay_Sale and UnionPay_Return hand the PayParameter to Pay_Search_Main. The query methods
 * rely on the endpoint and keys that CheckUserSetting loaded into fields during an earlier
 * Pay_Detail or Return_Detail call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using talmenex.Entity;
using talmenex.Helper;
using Vallanor.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// 桂林银行支付模块2
    /// 银行卡交易调用MisPos动态库，扫码交易采用国密SM2算法加密签名
    /// </summary>
    public class Km_UnionPayglyh2: Km_UnionPayClass
    {
        /// <summary>
        /// Native entry point; both buffers are marshalled as ANSI text, the library writes its
        /// JSON reply into the second one, and callers read the answer from that buffer rather than
        /// from the int result.
        /// </summary>
        [DllImport(@"C:\MisPos\MisPos.dll", EntryPoint = "BankTrans", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        static extern int BankTrans(StringBuilder inputData, StringBuilder outputData);
        /// <summary>
        /// Settings file next to the executable; CheckUserSetting reads the [UNIONPAY] section from
        /// it and the configuration dialog writes to it.
        /// </summary>
        public string IniFileStr = Application.StartupPath + @"\kmjxc.ini";
        /// <summary>
        /// Working directory the native call runs in; the methods switch to it just before
        /// BankTrans and switch back to UnionPayParm.AppDir afterwards.
        /// </summary>
        string path = @"C:\MisPos";
        /// <summary>
        /// The fields from here down are filled by CheckUserSetting and stay empty until it has
        /// run; the query methods read them without reloading.
        /// </summary>
        string certid = "";
        string urlmain = "";
        string merId = "";
        string merName = "";
        string pubKey_en = "";
        string priKey_en = "";
        string priKey_sg = "";
        string pubKey_sg = "";

        /// <summary>
        /// Packs a code, a display label and this class name into one string, separated by ':' and
        /// '*'.
        /// </summary>
        public static string UnionType = "GLYH2:桂林银行支付接口2*Km_UnionPayglyh2";
      
        public Km_UnionPayglyh2()
        {
            // The three arrays are parallel and must keep the same order and length (eight
            // entries): index i gives the label, the ini key and the hint text for one setting,
            // and the configuration dialog in CheckUserSetting receives all three together.
            str_name = new string[] {  "请求域名", "商户号", "商户名称", "证书ID", "加密公钥", "加密私钥", "签名公钥", "签名私钥" };
            str_ini = new string[] { "glyh2_url", "glyh2_merId", "glyh2_merName", "glyh2_certid", "glyh2_pubKey_en", "glyh2_priKey_en", "glyh2_pubKey_sg", "glyh2_priKey_sg" };
            str_Desc = new string[] { "填写银行方提供的服务地址，如:https://cs.guilinbank.com.cn:28081/ifsp-payweb",
              "填写银行方商户号，如:8202008180000001", "填写银行方商户名称，如西街杂货铺", "填写银行方ID，如8202203150000001", 
             "请填写加密公钥（银行提供的一串128位的字符串）", "请填写加密私钥（银行提供的一串64位的字符串）",
             "请填写验签使用的公钥（银行提供的一串128位的字符串）", "请填写签名私钥（银行提供的一串64位的字符串）" };
            // Capability flag read by the base class; the inline note ties the value "2" to
            // settlement and sign-in support.
            this.funType = "2"; //支持结算签到
        }


        /// <summary>
        /// 余额查询
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns></returns>
        public override int UnionPay_Balance(Km_UnionPayParm auo_param)
        {
            this.UnionPayParm = auo_param;
            // Checked before any native call so a missing library gives a readable message instead
            // of a load exception from the DllImport stub.
            if (!File.Exists(@"C:\MisPos\MisPos.dll"))
            {
                UnionPayParm.msg = @"C:\MisPos目录下未找到动态库文件MisPos.dll!"; return -1;
            }
            //查询余额
            //*********************此处传递交易参数
            StringBuilder inputData = new StringBuilder("{\"transName\":\"余额查询\"}");//设置交易参数
            //********************

            //************此处定义DLL返回结果
            StringBuilder outputData = new StringBuilder(1024);
            //***********

            try
            {
                Km_Log.WriteLog("UnionPay_Balance 传入参数:" + inputData?.ToString(), "");
                // The current directory is process-wide state, so it has to be put back to AppDir
                // after the call; the code after it, such as the print-file checks, builds its
                // paths from AppDir.
                System.IO.Directory.SetCurrentDirectory(path);//切换目录到POS调用目录
                BankTrans(inputData, outputData);//调用POS动态库函数
                System.IO.Directory.SetCurrentDirectory(UnionPayParm.AppDir);//切换目录回本应用目录
                Km_Log.WriteLog("UnionPay_Balance 传出参数:" + outputData?.ToString(), "");
                // The reply must be JSON with respCode and respChin; a missing field or non-JSON
                // text throws and lands in the catch, which turns it into -1.
                JObject resultobj = JsonConvert.DeserializeObject<JObject>(outputData.ToString());
                //判断结果是否成功
                string respCode = resultobj["respCode"].ToString();
                string respChin = resultobj["respChin"].ToString();//交易返回码  交易返回中文信息
               if (respCode != "00")
                {
                    UnionPayParm.msg = "查余失败:" + respChin;
                    return -1;
                }
                // Only a status message is set; no balance figure is copied out of the reply.
                UnionPayParm.msg = "查余成功";
                return 1;
            }
            catch (Exception ex)
            { UnionPayParm.msg = "余额查询 异常:" + ex.Message.ToString(); Km_Log.WriteLog(UnionPayParm.msg, ""); return -1; }
        }

        /// <summary>
        /// 签到
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns></returns>
        public override int UnionPay_Signin(Km_UnionPayParm auo_param)
        {
            this.UnionPayParm = auo_param;
            if (!File.Exists(@"C:\MisPos\MisPos.dll"))
            {
                UnionPayParm.msg = @"C:\MisPos目录下未找到动态库文件MisPos.dll!"; return -1;
            }
            //*********************此处传递交易参数
            StringBuilder inputData = new StringBuilder("{\"transName\":\"签到\"}");//设置交易参数
            //********************

            //************此处定义DLL返回结果
            StringBuilder outputData = new StringBuilder(1024);
            //***********

            try
            {
                Km_Log.WriteLog("UnionPay_Signin 传入参数:" + inputData?.ToString(), "");
                System.IO.Directory.SetCurrentDirectory(path);//切换目录到POS调用目录
                BankTrans(inputData, outputData);//调用POS动态库函数
                System.IO.Directory.SetCurrentDirectory(UnionPayParm.AppDir);//切换目录回本应用目录
                Km_Log.WriteLog("UnionPay_Signin 传出参数:" + outputData?.ToString(), "");
                JObject resultobj = JsonConvert.DeserializeObject<JObject>(outputData.ToString());
                //判断结果是否成功
                string respCode = resultobj["respCode"].ToString();
                string respChin = resultobj["respChin"].ToString();//交易返回码  交易返回中文信息
                if (respCode != "00")
                {
                    UnionPayParm.msg = "签到失败:" + respChin;
                    return -1;
                }
                UnionPayParm.msg = "签到成功！";
                return 1;
            }
            catch (Exception ex)
            { UnionPayParm.msg = "签到异常:" + ex.Message.ToString(); Km_Log.WriteLog(UnionPayParm.msg, ""); return -1; }

        }

        /// <summary>
        /// 结算
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns></returns>
        public override int UnionPay_Settle(Km_UnionPayParm auo_param)
        {
            this.UnionPayParm = auo_param;
            if (!File.Exists(@"C:\MisPos\MisPos.dll"))
            {
                UnionPayParm.msg = @"C:\MisPos目录下未找到动态库文件MisPos.dll!"; return -1;
            }
            //*********************此处传递交易参数
            StringBuilder inputData = new StringBuilder("{\"transName\":\"结算\"}");//设置交易参数
                                                                                    //********************
            //************此处定义DLL返回结果
            StringBuilder outputData = new StringBuilder(1024);
            //***********
            try
            {
                Km_Log.WriteLog("UnionPay_Settle 传入参数:" + inputData?.ToString(), "");
                System.IO.Directory.SetCurrentDirectory(path);//切换目录到POS调用目录
                // Same native call as in the other card methods; only transName differs, here a
                // settlement request with no amount.
                BankTrans(inputData, outputData);//调用POS动态库函数
                System.IO.Directory.SetCurrentDirectory(UnionPayParm.AppDir);//切换目录回本应用目录
                Km_Log.WriteLog("UnionPay_Settle 传出参数:" + outputData?.ToString(), "");
                JObject resultobj = JsonConvert.DeserializeObject<JObject>(outputData.ToString());
                //判断结果是否成功
                string respCode = resultobj["respCode"].ToString();
                string respChin = resultobj["respChin"].ToString();//交易返回码  交易返回中文信息
                if (respCode != "00")
                {
                    UnionPayParm.msg = "结算失败:" + respChin;
                    return -1;
                }
                // The native library is expected to leave its receipt in this file under the
                // application directory; the same name is used by sale, refund, void and reprint.
                string file = this.UnionPayParm.AppDir + @"\P_TackSingle.txt";
                if (!File.Exists(file))
                {
                    Km_Log.WriteLog("结算 打印文件" + file + "不存在!", "");
                }
                // Unlike the other card methods, settlement sets PrintFile even when the file is
                // missing; the missing file is only logged.
                UnionPayParm.PrintFile = file;//打印文件名
               
                UnionPayParm.msg = "结算完成!";
                return 1;
            }
            catch (Exception ex)
            { UnionPayParm.msg = "结算异常:" + ex.Message.ToString(); Km_Log.WriteLog(UnionPayParm.msg, ""); return -1; }
        }

        /// <summary>
        /// 消费
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns></returns>
        public override int UnionPay_Sale(Km_UnionPayParm auo_param)
        {
            this.UnionPayParm = auo_param;
            if (!File.Exists(@"C:\MisPos\MisPos.dll"))
            {
                UnionPayParm.msg = @"C:\MisPos目录下未找到动态库文件MisPos.dll!"; return -1;
            }
            string tmpbuff;
            string orderno = "";
            bool iscard = true;
            string qrcode = "";
            // Amount in the smallest currency unit: SaleMoney * 100, rounded by Convert.ToInt32.
            // For example, 12.34 gives 1234, and the next line left-pads it to twelve digits,
            // "000000001234", which is the form the card request uses.
            int Momeytmp = Convert.ToInt32(UnionPayParm.SaleMoney * 100);
            tmpbuff = Momeytmp.ToString("000000000000");
            orderno = NewPayOrderNo(0);
            orderno = orderno + new string(' ', 30 - orderno.Length);
            // MobilePay must parse as an integer, otherwise int.Parse throws here, outside the
            // try. A value of 2 or more lets the cashier choose card or scan; below 2 the sale
            // always goes to the card terminal.
            if (int.Parse(UnionPayParm.MobilePay) >= 2)
            {
                Km_UnionPaywayInfo km_wayinfo = new Km_UnionPaywayInfo(qrcode);
                km_wayinfo.AlllowPayCard();
                km_wayinfo.ShowDialog();
                string waytype = km_wayinfo.Returns; //返回选择的支付方式
                // The dialog returns "" on cancel, "PayCard" for the card terminal, and otherwise
                // the scanned payment code itself, which becomes qrcode.
                if (waytype == "")
                { UnionPayParm.msg = "取消支付操作!"; return -1; }
                if (waytype != "PayCard")
                { iscard = false; qrcode = waytype; }
            }
            try
            {
                // Card path: one synchronous native call decides the outcome, so it only ever
                // returns 1 or -1.
                if (iscard)
                {
                    //*********************此处传递交易参数
                    StringBuilder inputData = new StringBuilder("{\"transName\":\"消费\",\"amount\":\"" + tmpbuff + "\"}");//设置交易参数
                    //********************

                    //************此处定义DLL返回结果
                    StringBuilder outputData = new StringBuilder(1024);
                    //***********

                    Km_Log.WriteLog("UnionPay_Sale 传入参数:" + inputData?.ToString(), "");
                    System.IO.Directory.SetCurrentDirectory(path);//切换目录到POS调用目录
                    BankTrans(inputData, outputData);//调用POS动态库函数
                    System.IO.Directory.SetCurrentDirectory(UnionPayParm.AppDir);//切换目录回本应用目录
                    Km_Log.WriteLog("UnionPay_Sale 传出参数:" + outputData?.ToString(), "");
                    JObject resultobj = JsonConvert.DeserializeObject<JObject>(outputData.ToString());
                    //判断结果是否成功
                    string respCode = resultobj["respCode"].ToString();
                    string respChin = resultobj["respChin"].ToString();//交易返回码  交易返回中文信息
                    if (respCode != "00")
                    {
                        UnionPayParm.msg = "支付失败:" + respChin;
                        return -1;
                    }
                    string file = this.UnionPayParm.AppDir + @"\P_TackSingle.txt";
                    // The receipt file is attached only if the library created it; a missing file
                    // does not fail the sale.
                    if (File.Exists(file)) { UnionPayParm.PrintFile = file; }//打印文件名
                    UnionPayParm.msg = "支付成功!";
                    return 1;
                }
                else
                {
                    // Scan path: ext1 carries the scanned code into Pay_Detail, which replaces
                    // ext1 with the payer label and fills OrderNo and OrderDate for any later
                    // query.
                    PayParameter payparm = new PayParameter();
                    payparm.ext1 = qrcode;
                    int rttmp = Pay_Detail(payparm);
                    // 1 and -1 are final. Only a confirmed payment writes a POS receipt, and it is
                    // marked as a sale. Any other result, in practice 0, means the bank has not
                    // confirmed yet.
                    if (rttmp == -1 || rttmp == 1)
                    {
                        if (rttmp == 1)
                        {
                            payparm.PayType = NumPayType.Pay;
                            this.WritePosPrintFile(payparm);
                        }
                        return rttmp;
                    }
                    // An unconfirmed result is not reported as a failure; the order number and
                    // time stored in payparm are passed on so the outcome can be looked up.
                    return Pay_Search_Main(payparm);
                }
            }
            catch (Exception ex)
            {
                UnionPayParm.msg = "支付发生异常:" + ex.Message.ToString();
                Km_Log.WriteLog(UnionPayParm.msg, "");
                return -1;
            }
        }
        #region 扫码

        /// <summary>
        /// 单笔支付
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Detail(PayParameter payparm)
        {
            //请求域名
            string Msg = "";
            // Loads the endpoint, merchant data and the four SM2 keys into fields. If any is empty
            // the setup dialog opens and the payment stops with -1, even if the user fills the
            // values in; the user has to retry.
            if (!CheckUserSetting(out Msg)) { UnionPayParm.msg = Msg; return -1; }
            // Endpoint for charging a code shown by the customer; urlmain comes from glyh2_url.
            string url = urlmain + @"/market/210.oneCodePassive";
            string code = payparm.ext1;
            //业务参数
            //流水号
            string orderid = NewPayOrderNo(0);
            //订单时间
            string time = DateTime.Now.ToString("yyyyMMddHHmmss");
            //交易类型
            string txnType = "";
            //交易子类
            string txnSubType = "";
            string jytype = "";
            // The payment code picks the transaction type and subtype sent to the bank and the
            // label stored in PayMemo; any code not recognised as WeChat or Alipay takes the
            // default branch.
            switch (CommonHelper.GetPayTypeByAuthCode(code))
            {
                case PayType.WeChat:
                    txnType = "1006";
                    txnSubType = "100601";
                    jytype = "微信";
                    break;
                case PayType.AliPay:
                    txnType = "1007";
                    txnSubType = "100701";
                    jytype = "支付宝";
                    break;
                default:
                    txnType = "1031";
                    txnSubType = "102303";
                    jytype = "银联";
                    break;
            }
            // Outer envelope fields are sent in clear and take part in the signature; the business
            // data travels encrypted inside reqBody.
            Dictionary<string, object> parameter = new Dictionary<string, object>();
            parameter.Add("encoding", "UTF-8");
            parameter.Add("signMethod", "03");
            parameter.Add("certId", certid);
            parameter.Add("encryptType", "01");
        
            //构造业务参数
            var datas = new Dictionary<string, object>() {
                { "sdkAppId", "1000" },
                { "merId", merId },
                { "merName", merName },
                { "aesWay", "01" },
                { "txnType", txnType },
                { "txnSubType", txnSubType },
                { "txnOrderId", orderid },
                { "txnOrderTime", time },
                { "txnOrderBody", "订单号:" + orderid },
                { "txnAmt", Convert.ToInt32(UnionPayParm.SaleMoney * 100).ToString()},
                { "txnCcyType", "156" },
                { "txnProductId", "9999999999" },
                { "txnAuthCode", code }
            };
       
            // txnAmt here is the plain unpadded figure, e.g. 12.34 gives "1234", unlike the
            // twelve-digit form used for the card library.
            string json = Json.ToJson(datas);
            // The business JSON is encrypted with the bank's encryption public key; the resulting
            // text becomes reqBody and is signed together with the outer fields.
            string datapram = GetEncrypt(json);
            parameter.Add("reqBody", datapram);
            // 签名
            string sign = CreateSign(parameter);
            // 设置签名
            parameter.Add("signAture", sign);
            json = Json.ToJson(parameter);
            // The order data is stored before the HTTP call so that a timeout or pending reply
            // still leaves the identifiers that Pay_Search sends as origTxnOrderId and
            // origTxnOrderTime.
            payparm.OrderNo = orderid;
            payparm.OrderDate = time;
            payparm.PayType = NumPayType.Pay;
            // From here on ext1 holds the payer label instead of the scanned code; Pay_Search
            // copies it into PayMemo.
            payparm.ext1 = jytype;
            string r_data;
            // Thirty-second timeout. A transport failure whose text contains PC_ERR_TIMEOUT
            // returns 0, because the charge may have reached the bank; any other transport error
            // is final.
            if (!CommonHelper.HttpByC("POST", url, "application/json", 30000, json, out r_data))
            {
                if (r_data.Contains("PC_ERR_TIMEOUT")){return 0;}
                UnionPayParm.msg = "支付异常:" + r_data; Km_Log.WriteLog(UnionPayParm.msg, ""); return -1;
            }
            JObject jsobj = JsonConvert.DeserializeObject<JObject>(r_data);
            string respCode = jsobj["respCode"].ToString();//返回值：0000
            // Only the last four characters are compared, so a longer code such as "XX0002" is
            // treated as "0002"; codes of four characters or fewer are left as they are.
            if (respCode.Length > 4) { respCode = respCode.Substring(respCode.Length - 4, 4); }
            Km_Log.WriteLog("返回值" + respCode, "");
            if (respCode == "0000")
            {
                // A success code alone is not trusted: if the reply signature does not verify, the
                // result becomes 0 so the order is looked up again instead of being marked paid.
                if (!VerifyReply(jsobj)) { Km_Log.WriteLog("应答验签失败:" + r_data, ""); return 0; }
                JObject resultdata = JsonConvert.DeserializeObject<JObject>(GetDecrypt(jsobj["respBody"].ToString()));
                UnionPayParm.msg = " 消费成功！";
                // CardNo receives the bank's transaction serial from the decrypted body, not a
                // card number.
                UnionPayParm.CardNo = resultdata["respTxnSsn"].ToString();
                UnionPayParm.PayMemo = jytype;
                return 1;
            }
            else
            {
                // These response codes mean the result is still open, so 0 is returned; every
                // other code is a final failure carrying respMsg.
                if (respCode == "0002" || respCode == "0003" || respCode == "0004" || respCode == "0007" || respCode == "0008" || respCode == "0009" || respCode == "0010" || respCode == "0012" || respCode == "0013" || respCode == "0014")
                { return 0; }
                UnionPayParm.msg = (string.Format("消费失败 返回值:{0}描述:{1}", respCode, jsobj["respMsg"].ToString()));//交易返回中文信息
                Km_Log.WriteLog(UnionPayParm.msg, "");
                return -1;
            }
        }

        /// <summary>
        /// 查询支付结果
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Search(PayParameter payparm)
        {
            // Pay_Search calls neither CheckUserSetting nor NewPayOrderNo's caller chain that
            // loads settings, so urlmain, certid, merId and the keys must already be set by
            // Pay_Detail.
            string url = urlmain + @"/market/210.txnQuery";
            // The query itself gets a fresh order number and time; the original order is
            // identified only through the orig fields.
            string orderid = NewPayOrderNo(0);
            //业务参数
            Dictionary<string, object> parameter = new Dictionary<string, object>();
            parameter.Add("encoding", "UTF-8");
            parameter.Add("signMethod", "03");
            parameter.Add("certId", certid);
            parameter.Add("encryptType", "01");

            //构造业务参数
            var datas = new Dictionary<string, object>() {
                { "sdkAppId", "1000" },
                { "merId", merId },
                { "merName", merName },
                { "aesWay", "01" },
                { "txnOrderId", orderid },
                {"txnOrderTime",DateTime.Now.ToString("yyyyMMddHHmmss") },
                { "origTxnOrderId", payparm.OrderNo },//原交易订单号
                { "origTxnOrderTime", payparm.OrderDate}//原交易时间
            };

            string json = Json.ToJson(datas);
            string datapram = GetEncrypt(json);
            parameter.Add("reqBody", datapram);
            // 签名
            string sign = CreateSign(parameter);
            // 设置签名
            parameter.Add("signAture", sign);
            json = Json.ToJson(parameter);
            string r_data;
            // Here any transport failure, not only a timeout, returns 0, so an unreachable server
            // keeps the order pending instead of failing it.
            if (!CommonHelper.HttpByC("POST", url, "application/json", 30000, json, out r_data))
            { return 0; }
            JObject jsobj = JsonConvert.DeserializeObject<JObject>(r_data);
            string respCode = jsobj["respCode"].ToString();//返回值：0000
            if (respCode.Length > 4) { respCode = respCode.Substring(respCode.Length - 4, 4); }
            // Two levels of result: respCode says whether the query succeeded, origRespCode inside
            // the decrypted body says what happened to the original payment.
            if (respCode == "0000")
            {
                if (!VerifyReply(jsobj)) { Km_Log.WriteLog("应答验签失败:" + r_data, ""); return 0; }
                JObject resultdata = JsonConvert.DeserializeObject<JObject>(GetDecrypt(jsobj["respBody"].ToString()));
                // The original result is trimmed to four characters and sorted into the same three
                // groups as in Pay_Detail: "0000" paid, the listed codes pending, anything else
                // failed.
                string respCodebk = resultdata["origRespCode"].ToString();
                if (respCodebk.Length > 4) { respCodebk = respCodebk.Substring(respCodebk.Length - 4, 4); }
                if (respCodebk == "0000")
                {
                    UnionPayParm.msg = " 消费成功！";
                    UnionPayParm.CardNo = resultdata["origRespTxnSsn"].ToString();
                    UnionPayParm.PayMemo = payparm.ext1;
                    return 1;
                }
                else
                {
                    if (respCodebk == "0002" || respCodebk == "0003" || respCodebk == "0004" || respCodebk == "0007" || respCodebk == "0008" || respCodebk == "0009" || respCodebk == "0010" || respCodebk == "0012" || respCodebk == "0013" || respCodebk == "0014")
                    { return 0; }
                    UnionPayParm.msg = (string.Format("消费失败 返回值:{0}描述:{1}", respCodebk, resultdata["origRespMsg"].ToString()));//交易返回中文信息
                    Km_Log.WriteLog(UnionPayParm.msg, ""); return -1;
                }
            }
            else
            {
                // A failed query is final (-1), even though the original payment's state is then
                // unknown.
                UnionPayParm.msg = (string.Format("消费失败 查询原交易结果失败 返回值:{0}描述:{1}", respCode, jsobj["respMsg"].ToString()));//交易返回中文信息
                Km_Log.WriteLog(UnionPayParm.msg, ""); return -1;
            }
        }
       
        #endregion

        #region 扫码退货

        public override int UnionPay_Return(Km_UnionPayParm auo_param)
        {
            this.UnionPayParm = auo_param;
            if (!File.Exists(@"C:\MisPos\MisPos.dll"))
            {
                UnionPayParm.msg = @"C:\MisPos目录下未找到动态库文件MisPos.dll!"; return -1;
            }
            List<string> tmplist = new List<string>();
            // Scan refund is offered only when MobilePay is 2 or more, the same switch that
            // enables scan payment in UnionPay_Sale.
            if (int.Parse(UnionPayParm.MobilePay) >= 2)
            {
                tmplist = new List<string>() { "银行卡撤销", "银行卡退货", "扫码退货" };
            }
            else
            {
                tmplist = new List<string>() { "银行卡撤销", "银行卡退货" };
            }

            // Returns "" on cancel, otherwise the exact text of one list entry; the branches below
            // compare against those same strings.
            Km_UnionPayway3 km_payway = new Km_UnionPayway3("交易类型选择", tmplist, "");
            km_payway.ShowDialog();
            string rettype = km_payway.Returns;
            Km_Log.WriteLog("选择:" + rettype, "");
            try
            {
                if (rettype == "")
                {
                    UnionPayParm.msg = "取消交易选择"; return -1;
                }
                if (rettype == "银行卡撤销")
                {

                    // Void is delegated to UnionPay_Recall, which asks for its own trace number.
                    return this.UnionPay_Recall(UnionPayParm);
                }
                if (rettype == "银行卡退货")
                {
                    // The prompt template lists field label and maximum length pairs
                    // ("label_length/"); here the reference number and the original date.
                    string tmptext = "原交易参考号_12/原交易日期_4/";
                    Km_UnionRetMemoBankForm_new km_retmemo = new Km_UnionRetMemoBankForm_new(UnionPayParm, tmptext, "");
                    km_retmemo.ShowDialog();
                    if (km_retmemo.Returns == "")
                    {
                        this.UnionPayParm.msg = "取消退货交易操作"; return -1;
                    }
                    // OrgSerialNo holds the first entered field and OrgAuthId the second, whatever
                    // their names suggest.
                    string tmprefno = km_retmemo.OrgSerialNo;
                    string tmpdate = km_retmemo.OrgAuthId;
                    // Same twelve-digit, zero-padded smallest-unit amount as the card sale, e.g.
                    // 50.00 gives "000000005000".
                    string tmpsalestr = Convert.ToInt32(UnionPayParm.SaleMoney * 100).ToString("000000000000");
                    //*********************此处传递交易参数
                    //设置交易参数
                    StringBuilder inputData = new StringBuilder("{\"transName\":\"退货\",\"amount\":\"" + tmpsalestr + "\",\"oldDate\":\"" + tmpdate
                                    + "\",\"oldReferenceNo\":\"" + tmprefno + "\",\"needManagerPwd\":\"false\"}");//原交易参考号_12/原交易日期_4/
                                                                                                                  //********************

                    //************此处定义DLL返回结果
                    StringBuilder outputData = new StringBuilder(1024);
                    //***********

                    Km_Log.WriteLog("UnionPay_Return 传入参数:" + inputData?.ToString(), "");
                    System.IO.Directory.SetCurrentDirectory(path);//切换目录到POS调用目录
                    BankTrans(inputData, outputData);//调用POS动态库函数
                    System.IO.Directory.SetCurrentDirectory(UnionPayParm.AppDir);//切换目录回本应用目录
                    Km_Log.WriteLog("UnionPay_Return 传出参数:" + outputData?.ToString(), "");
                    JObject resultobj = JsonConvert.DeserializeObject<JObject>(outputData.ToString());
                    //判断结果是否成功
                    string respCode = resultobj["respCode"].ToString();
                    string respChin = resultobj["respChin"].ToString();//交易返回码  交易返回中文信息
                    if (respCode != "00")
                    {
                        UnionPayParm.msg = "退货失败:" + respChin;
                        return -1;
                    }
                    string file = this.UnionPayParm.AppDir + @"\P_TackSingle.txt";
                    if (File.Exists(file)) { UnionPayParm.PrintFile = file; }//打印文件名
                    UnionPayParm.msg = "退货完成!";

                    return 1;
                }
                if (rettype == "扫码退货")
                {
                    // For scan refunds the first field is the original order number (up to 50
                    // characters) and the second the original time (14 characters, matching the
                    // yyyyMMddHHmmss form used for order times).
                    string tmptexttloj = "原交易订单号_50/原交易时间_14/";
                    Km_UnionRetMemoBankForm_new km_retmemo = new Km_UnionRetMemoBankForm_new(UnionPayParm, tmptexttloj, "");
                    km_retmemo.ShowDialog();
                    if (km_retmemo.Returns == "")
                    {
                        this.UnionPayParm.msg = "取消退货交易操作"; return -1;
                    }
                    PayParameter payparm = new PayParameter();
                    // These hold the original payment only until Return_Detail runs; it puts them
                    // into the request and then overwrites them with the refund's own order number
                    // and time.
                    payparm.OrderNo = km_retmemo.OrgSerialNo;
                    payparm.OrderDate = km_retmemo.OrgAuthId;
                    // Same 1 / -1 / 0 scheme as the scan sale; a confirmed refund writes a receipt
                    // marked as a return.
                    int tmprt = Return_Detail(payparm);
                    if (tmprt == -1 || tmprt == 1)
                    {
                        if (tmprt == 1)
                        {
                            payparm.PayType = NumPayType.Return;
                            this.WritePosPrintFile(payparm);
                        }
                        return tmprt;
                    }
                    // By now payparm identifies the refund order, so the lookup concerns the
                    // refund and not the original payment.
                    return Pay_Search_Main(payparm);//循环状态
                }
                else
                {
                    // Reached for any selection other than the three list entries, since the card
                    // choices have already returned above.
                    UnionPayParm.msg = "退货交易类型选择异常:" + rettype; Km_Log.WriteLog(UnionPayParm.msg, ""); return -1;
                }
            }
            catch (Exception ex) { UnionPayParm.msg = "退货异常:" + ex.Message.ToString(); Km_Log.WriteLog(UnionPayParm.msg, ""); return -1; }
        }

        /// <summary>
        /// 单笔退货
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Detail(PayParameter payparm)
        {
            //请求域名
            string Msg = "";
            if (!CheckUserSetting(out Msg)) { UnionPayParm.msg = Msg; return -1; }
            // Refund endpoint; the request names the original payment through origRespTxnSsn and
            // origRespTxnTime and refunds UnionPayParm.SaleMoney in the smallest unit.
            string url = urlmain + @"/market/210.refoundPay";

            //业务参数
            //流水号
            string orderid = NewPayOrderNo(0);       
            //退款时间
            string time = DateTime.Now.ToString("yyyyMMddHHmmss");
            Dictionary<string, object> parameter = new Dictionary<string, object>();
            parameter.Add("encoding", "UTF-8");
            parameter.Add("signMethod", "03");
            parameter.Add("certId", certid);
            parameter.Add("encryptType", "01");

            //构造业务参数
            var datas = new Dictionary<string, object>() {
                { "sdkAppId", "1000" },
                { "merId", merId },
                { "merName", merName },
                { "aesWay", "01" },
                { "txnOrderId", orderid },
                { "txnOrderTime", time },
                { "origRespTxnSsn",payparm.OrderNo },
                { "origRespTxnTime",payparm.OrderDate },
                { "txnAmt",Convert.ToInt32(UnionPayParm.SaleMoney * 100).ToString()},
                { "txnCcyType", "156" }
            };

            string json = Json.ToJson(datas);
            string datapram = GetEncrypt(json);
            parameter.Add("reqBody", datapram);
            // 签名
            string sign = CreateSign(parameter);
            // 设置签名
            parameter.Add("signAture", sign);
            json = Json.ToJson(parameter);
            // Overwritten only after the original values were copied into the encrypted body, so
            // Return_Search later queries the refund order itself.
            payparm.OrderNo = orderid;
            payparm.OrderDate = time;
            payparm.PayType = NumPayType.Return;
            string r_data;
            if (!CommonHelper.HttpByC("POST", url, "application/json", 30000, json, out r_data))
            {
                // Same timeout rule as Pay_Detail: PC_ERR_TIMEOUT gives 0 because the refund may
                // have been booked; other transport errors give -1.
                if (r_data.Contains("PC_ERR_TIMEOUT")){return 0;}
                UnionPayParm.msg = "退款异常:" + r_data; Km_Log.WriteLog(UnionPayParm.msg, ""); return -1;
            }
            JObject jsobj = JsonConvert.DeserializeObject<JObject>(r_data);
            string respCode = jsobj["respCode"].ToString();//返回值：0000
            if (respCode.Length > 4) { respCode = respCode.Substring(respCode.Length - 4, 4); }

            // Same decision rules as Pay_Detail: signature check before trusting "0000", the
            // listed codes pending, everything else final.
            if (respCode == "0000")
            {
                if (!VerifyReply(jsobj)) { Km_Log.WriteLog("应答验签失败:" + r_data, ""); return 0; }
                JObject resultdata = JsonConvert.DeserializeObject<JObject>(GetDecrypt(jsobj["respBody"].ToString()));
                UnionPayParm.msg = " 退款成功！";
                UnionPayParm.CardNo = resultdata["respTxnSsn"].ToString();
                // ext1 is not set on the scan refund path, so PayMemo gets whatever the caller
                // left in it.
                UnionPayParm.PayMemo = payparm.ext1;
                return 1;
            }
            else
            {
                if (respCode == "0002" || respCode == "0003" || respCode == "0004" || respCode == "0007" || respCode == "0008" || respCode == "0009" || respCode == "0010" || respCode == "0012" || respCode == "0013" || respCode == "0014")
                { return 0; }
               
                UnionPayParm.msg = (string.Format("退款失败 返回值:{0}描述:{1}",  respCode, jsobj["respMsg"].ToString()));//交易返回中文信息
                Km_Log.WriteLog(UnionPayParm.msg, "");
                return -1;
            }
        }

        /// <summary>
        /// 查询退款结果
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Search(PayParameter payparm)
        {
            // Uses the same query endpoint and request layout as Pay_Search; only the messages
            // differ. It also depends on settings loaded by an earlier Return_Detail.
            string url = urlmain + @"/market/210.txnQuery";
            string orderid = NewPayOrderNo(0);
            //业务参数
            Dictionary<string, object> parameter = new Dictionary<string, object>();
            parameter.Add("encoding", "UTF-8");
            parameter.Add("signMethod", "03");
            parameter.Add("certId", certid);
            parameter.Add("encryptType", "01");
            //构造业务参数
            var datas = new Dictionary<string, object>() {
                { "sdkAppId", "1000" },
                { "merId", merId },
                { "merName", merName },
                { "aesWay", "01" },
                { "txnOrderId", orderid },
                {"txnOrderTime",DateTime.Now.ToString("yyyyMMddHHmmss") },
                { "origTxnOrderId", payparm.OrderNo },//原交易订单号
                { "origTxnOrderTime", payparm.OrderDate}//原交易时间
            };

            string json = Json.ToJson(datas);
            string datapram = GetEncrypt(json);
            parameter.Add("reqBody", datapram);
            // 签名
            string sign = CreateSign(parameter);
            // 设置签名
            parameter.Add("signAture", sign);
            json = Json.ToJson(parameter);
            string r_data;
            // Any transport failure keeps the refund pending (0) rather than failing it.
            if (!CommonHelper.HttpByC("POST", url, "application/json", 30000, json, out r_data))
            { return 0; }
            JObject jsobj = JsonConvert.DeserializeObject<JObject>(r_data);
            string respCode = jsobj["respCode"].ToString();//返回值：0000
            if (respCode.Length > 4) { respCode = respCode.Substring(respCode.Length - 4, 4); }
            // Same two-level check as Pay_Search: respCode for the query, origRespCode for the
            // refund being looked up.
            if (respCode == "0000")
            {
                if (!VerifyReply(jsobj)) { Km_Log.WriteLog("应答验签失败:" + r_data, ""); return 0; }
                JObject resultdata = JsonConvert.DeserializeObject<JObject>(GetDecrypt(jsobj["respBody"].ToString()));
                string respCodebk = resultdata["origRespCode"].ToString();
                if (respCodebk.Length > 4) { respCodebk = respCodebk.Substring(respCodebk.Length - 4, 4); }
                if (respCodebk == "0000")
                {
                    UnionPayParm.msg = " 退款成功！";
                    UnionPayParm.CardNo = resultdata["origRespTxnSsn"].ToString();
                    UnionPayParm.PayMemo = payparm.ext1;
                    return 1;
                }
                else
                {
                    if (respCodebk == "0002" || respCodebk == "0003" || respCodebk == "0004" || respCodebk == "0007" || respCodebk == "0008" || respCodebk == "0009" || respCodebk == "0010" || respCodebk == "0012" || respCodebk == "0013" || respCodebk == "0014")
                    { return 0; }
                    UnionPayParm.msg = (string.Format("退款失败 返回值:{0}描述:{1}", respCodebk, resultdata["origRespMsg"].ToString()));
                    Km_Log.WriteLog(UnionPayParm.msg, ""); return -1;
                }
            }
            else
            {
                UnionPayParm.msg = (string.Format("退款失败 查询原交易结果失败 返回值:{0}描述:{1}", respCode, jsobj["respMsg"].ToString()));//交易返回中文信息
                Km_Log.WriteLog(UnionPayParm.msg, "");
                return -1;
            }
        }
        #endregion

        /// <summary>
        /// 撤销
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns></returns>
        public override int UnionPay_Recall(Km_UnionPayParm auo_param)
        {
            this.UnionPayParm = auo_param;
            if (!File.Exists(@"C:\MisPos\MisPos.dll"))
            {
                UnionPayParm.msg = @"C:\MisPos目录下未找到动态库文件MisPos.dll!"; return -1;
            }
            // Set before the dialog opens, which receives UnionPayParm, so the prompt can show
            // that a void is being entered.
            UnionPayParm.RetType = "撤消交易";
            // Asks for one field, the original trace number, up to six characters.
            Km_UnionRetMemoBankForm_new km_retmemo = new Km_UnionRetMemoBankForm_new(UnionPayParm, "原交易流水号_6/", "");
            km_retmemo.ShowDialog();
            if (km_retmemo.Returns == "")
            {
                UnionPayParm.msg = "取消银联撤消交易操作"; return -1;
            }
            // Left-pads with zeros and keeps the last six characters: "123" becomes "000123", and
            // "12345678" would become "345678".
            string tmprefno = ("000000" + km_retmemo.OrgSerialNo.Trim()).Substring(("000000" + km_retmemo.OrgSerialNo.Trim()).Length - 6, 6);
            //*********************此处传递交易参数
            StringBuilder inputData = new StringBuilder("{\"transName\" :\"消费撤销\",\"oldTrace\":\"" + tmprefno + "\",\"needManagerPwd\":\"false\"}");//设置交易参数
            //********************

            //************此处定义DLL返回结果
            StringBuilder outputData = new StringBuilder(1024);
            //***********
            try
            {
                Km_Log.WriteLog("UnionPay_Recall 传入参数:" + inputData?.ToString(), "");
                System.IO.Directory.SetCurrentDirectory(path);//切换目录到POS调用目录
                BankTrans(inputData, outputData);//调用POS动态库函数
                System.IO.Directory.SetCurrentDirectory(UnionPayParm.AppDir);//切换目录回本应用目录
                Km_Log.WriteLog("UnionPay_Recall 传出参数:" + outputData?.ToString(), "");
                JObject resultobj = JsonConvert.DeserializeObject<JObject>(outputData.ToString());
                //判断结果是否成功
                string respCode = resultobj["respCode"].ToString();
                string respChin = resultobj["respChin"].ToString();//交易返回码  交易返回中文信息
                if (respCode != "00")
                {
                    UnionPayParm.msg = "撤销交易失败:" + respChin;
                    return -1;
                }
                string file = this.UnionPayParm.AppDir + @"\P_TackSingle.txt";
                // As with sale and refund, PrintFile is set only when the library left a receipt
                // file.
                if (File.Exists(file)) { UnionPayParm.PrintFile = file; }
                UnionPayParm.msg = "撤销交易完成!";

                return 1;
            }
            catch (Exception ex)
            { UnionPayParm.msg = "撤销交易异常:" + ex.Message.ToString(); Km_Log.WriteLog(UnionPayParm.msg, ""); return -1; }
        }
        /// <summary>
        /// 重打印交易
        /// </summary>
        /// <param name="auo_param"></param>
        /// <returns></returns>
        public override int UnionPay_Reprint(Km_UnionPayParm auo_param)
        {
            this.UnionPayParm = auo_param;
            if (!File.Exists(@"C:\MisPos\MisPos.dll"))
            {
                UnionPayParm.msg = @"C:\MisPos目录下未找到动态库文件MisPos.dll!"; return -1;
            }
            //*********************此处传递交易参数
            StringBuilder inputData = new StringBuilder("{\"transName\" :\"打印\"}");//设置交易参数
                                                                                     //********************

            //************此处定义DLL返回结果
            StringBuilder outputData = new StringBuilder(1024);
            //***********
            try
            {
                Km_Log.WriteLog("UnionPay_Reprint 传入参数:" + inputData?.ToString(), "");
                System.IO.Directory.SetCurrentDirectory(path);//切换目录到POS调用目录
                BankTrans(inputData, outputData);//调用POS动态库函数
                System.IO.Directory.SetCurrentDirectory(UnionPayParm.AppDir);//切换目录回本应用目录
                Km_Log.WriteLog("UnionPay_Reprint 传出参数:" + outputData?.ToString(), "");
                JObject resultobj = JsonConvert.DeserializeObject<JObject>(outputData.ToString());
                //判断结果是否成功
                string respCode = resultobj["respCode"].ToString();
                string respChin = resultobj["respChin"].ToString();//交易返回码  交易返回中文信息
                if (respCode != "00")
                {
                    UnionPayParm.msg = "重打印失败:" + respChin;
                    return -1;
                }
                string file = this.UnionPayParm.AppDir + @"\P_TackSingle.txt";
                // Reprint succeeds on respCode "00" even if no receipt file appears; PrintFile
                // then keeps its previous value.
                if (File.Exists(file)) { UnionPayParm.PrintFile = file; }//打印文件名         
                UnionPayParm.msg = "重打印完成!";
                return 1;
            }
            catch (Exception ex)
            { UnionPayParm.msg = "重打印异常:" + ex.Message.ToString(); Km_Log.WriteLog(UnionPayParm.msg, ""); return -1; }

        }

        #region 辅助函数
        /// <summary>
        /// Reloads all eight settings into fields on every call, so edits to the ini file take
        /// effect at the next payment or refund without a restart.
        /// </summary>
        private bool CheckUserSetting(out string Msg)
        {
            Msg = "";
            Km_IniFile km_file = new Km_IniFile(IniFileStr);
            urlmain = km_file.ReadString("UNIONPAY", "glyh2_url", "");
            merId = km_file.ReadString("UNIONPAY", "glyh2_merId", "");
            merName = km_file.ReadString("UNIONPAY", "glyh2_merName", "");
            certid = km_file.ReadString("UNIONPAY", "glyh2_certid", "");
            pubKey_en = km_file.ReadString("UNIONPAY", "glyh2_pubKey_en", "");
            priKey_en = km_file.ReadString("UNIONPAY", "glyh2_priKey_en", "");
            pubKey_sg = km_file.ReadString("UNIONPAY", "glyh2_pubKey_sg", "");
            priKey_sg = km_file.ReadString("UNIONPAY", "glyh2_priKey_sg", "");

            // All eight values are required; one empty entry is enough to open the configuration
            // dialog.
            if (string.IsNullOrEmpty(urlmain) || string.IsNullOrEmpty(merId) || string.IsNullOrEmpty(merName) || string.IsNullOrEmpty(certid)
               || string.IsNullOrEmpty(pubKey_en) || string.IsNullOrEmpty(priKey_en) || string.IsNullOrEmpty(pubKey_sg) || string.IsNullOrEmpty(priKey_sg))
            {
                // The dialog gets the parallel label, key and hint arrays from the constructor and
                // edits the same ini file.
                Km_UnionPayMsgInfo km_msginfo = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                km_msginfo.ShowDialog(); Msg = "请在接口配置完成后重试"; return false;
            }
            return true;
        }
        // 生成签名
        private string CreateSign(IDictionary parameter)
        {
            // Builds the text to sign: keys sorted by ordinal order, empty values skipped, pairs
            // joined as key=value with '&'. For this envelope that gives
            // certId=…&encoding=UTF-8&encryptType=01&reqBody=…&signMethod=03. signAture is added
            // only after signing, so it is never part of its own input.
            StringBuilder sb = new StringBuilder();
            // 根据key正序排序
            ArrayList keys = new ArrayList(parameter.Keys);
            keys.Sort(StringComparer.Ordinal);
            foreach (string key in keys)
            {
                string value = parameter[key].ToString();
                if (!string.IsNullOrEmpty(value))
                {
                    sb.Append(key + "=" + value + "&");
                }
            }
            string content = sb.ToString().TrimEnd('&');
            Km_Log.WriteLog("签名原文:" + content, "");
            var helper = new SM2Helper_Ext1();
            string sign = helper.CreatSign(priKey_sg, content);
            return sign;
        }

        // 验证签名
        private bool Verify(string content, string sign)
        {
            // Checks a reply signature with the bank's signing public key from glyh2_pubKey_sg,
            // which must be loaded first.
            var helper = new SM2Helper_Ext1();
            return helper.VerifySign(pubKey_sg, content, sign);
        }

        // 验证应答签名：签名原文同请求，除 signAture 外的非空字段按 key 正序拼接
        private bool VerifyReply(JObject reply)
        {
            // Rebuilds the signed text of a reply the same way CreateSign does for requests: every
            // top-level field except signAture and empty values, sorted ordinally, joined as
            // key=value with '&'.
            ArrayList keys = new ArrayList();
            foreach (JProperty field in reply.Properties())
            {
                if (field.Name != "signAture" && field.Value.ToString() != "") keys.Add(field.Name);
            }
            keys.Sort(StringComparer.Ordinal);
            StringBuilder sb = new StringBuilder();
            foreach (string key in keys)
            {
                sb.Append(key + "=" + reply[key] + "&");
            }
            // A missing signature is verified as "", and any exception from the SM2 helper counts
            // as a failed check, so callers get false instead of an exception.
            try { return Verify(sb.ToString().TrimEnd('&'), reply["signAture"]?.ToString() ?? ""); }
            catch (Exception) { return false; }
        }

      
        // 国密加密
        private string GetEncrypt(string json)
        {
            // The plaintext, including the payment code and amount, is written to the log before
            // encryption.
            Km_Log.WriteLog("加密原文:" + json, "");
            var helper = new SM2Helper_Ext1();
            // Encrypts with the encryption public key in the helper's C1C2C3 mode and lowercases
            // the text before it goes into reqBody.
            return helper.EncryptC1C2C3(pubKey_en, json).ToLower();
        }
       
        
        // 国密解密
        private String GetDecrypt(String Data)
        {
            var helper = new SM2Helper_Ext1();
            // The helper returns hex text; it is turned back into bytes and decoded as UTF-8 to
            // get the reply's JSON body. Data must have been encrypted for the key in
            // glyh2_priKey_en.
            string result = Encoding.UTF8.GetString(UtilHelper.StrToHexByte(helper.DeceyptC1C2C3(priKey_en, Data)));
            Km_Log.WriteLog("解密后结果:" + result, "");
            return result;
        }
        #endregion
    }
}
