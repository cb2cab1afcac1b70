/*
 * Implements one bank's scan-code payment channel on top of Km_UnionPayClass: sale, sale query,
 * refund and refund query, all posted to one URL read from the UNIONPAY section of kmjxc.ini. Each
 * transaction builds a JSON business body and encrypts it in RSA blocks with the bank public key.
 * It also signs the same JSON with the partner private key using SHA1withRSA, wraps both in an
 * outer envelope and sends it through ClassDoPost. The reply's bizContent is decrypted with the
 * partner private key, and its response code gives 1 for success, 0 for still pending, or -1 for
 * failure. On a pending result, sale and refund store their order number and time in the
 * PayParameter, which the query methods send back as the original order; exceptions are handed to
 * CheckOrderOverTime.
 */
using System;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using System.Text;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// Every transaction method reads its settings fresh from the INI file on each call, so values
    /// saved through the settings dialog apply to the next call without creating a new instance.
    /// </summary>
    public class Km_UnionPayzhyh : Km_UnionPayClass
    {
        /// <summary>
        /// Both this path and the Ini reader are fixed when the object is built, from whatever the
        /// current directory is at that moment. The dialog writes to this path and Ini reads the
        /// same file back.
        /// </summary>
        public string IniFileStr = System.Environment.CurrentDirectory + "\\kmjxc.ini";     //银联配置文件内容
        private Vallanor.Common.Km_IniFile Ini = new Vallanor.Common.Km_IniFile(System.Environment.CurrentDirectory + "\\kmjxc.ini");
        /// <summary>
        /// The text after the asterisk is exactly this class's name.
        /// </summary>
        public static string UnionType = "ZHYH:郑州银行API接口5*Km_UnionPayzhyh";//---------银联交易类型标识，UnionPayClass内通过它获取所在DLL名称
        /// <summary>
        /// str_name and str_ini are parallel arrays: label i is shown for INI key i. The keys must
        /// match the ones the transaction methods read from section UNIONPAY, or the dialog would
        /// save values nobody reads.
        /// </summary>
        public Km_UnionPayzhyh()
        {
            //构造函数，用于自定义银联接口参数名称，及参数，放置进入配置文件的字段
            //字段名称，两个字段数必须致====================================请求地址
            str_name = new string[] { "请求地址", "商户号", "appId", "appSecret", "设备编号", "设备IP", "合作方私钥", "银行方公钥" };
            str_ini = new string[] { "url", "merId", "appId", "appSecret", "deviceNo", "deviceIp", "privatekey", "pubkey" };
            funType = "5"; //--------1消费，2查询，3撤消，4退款，5消费与查询，6退款与查询,7消费与退款,8全功能
        }
        #region 接口方法实现==================================参数PayParameter内含TryCount为重试交易，空值为0,其余为1、2、3、4、5
        /// <summary>
        /// Order of steps: load settings (showing the dialog if any required one is blank), read
        /// the customer's code, pick the transaction type from its first two characters, then
        /// encrypt, sign, post, decrypt and map the response code to 1, 0 or -1.
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)//---------------消费交易
        {
            //加密   私钥签名
            string url, appSecret, privatekey;
            string orderNo;//订单号
            string merId, qrcode, orderDate, pubkey, appId, deviceIp, deviceNo;//银联方要求参数
            //读取配置文件
            url = Ini.ReadString("UNIONPAY", "url", "");
            merId = Ini.ReadString("UNIONPAY", "merId", "");
            appId = Ini.ReadString("UNIONPAY", "appId", "");
            deviceIp = Ini.ReadString("UNIONPAY", "deviceIp", "");
            deviceNo = Ini.ReadString("UNIONPAY", "deviceNo", "");
            // One generated number serves as both txnOrderId and tranSeq. On a pending result it
            // is handed to Pay_Search as the original order.
            orderNo = NewPayOrderNo(0);
            // Kept in a variable rather than re-read from the clock, so the pending branch can
            // return the exact time string that was sent as txnOrderTime.
            orderDate = DateTime.Now.ToString("yyyyMMddHHmmss");
            privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
            pubkey = Ini.ReadString("UNIONPAY", "pubkey", "");
            appSecret = Ini.ReadString("UNIONPAY", "appSecret", "APP_SECRET_PLACEHOLDER");
            ///如果关键数据为空值则显示参数界面进行设置
            if (url == "" || merId == "" || appId == "" || appSecret == "" || pubkey == "" || privatekey == "")
            {
                // The dialog saves its fields into IniFileStr. A non-empty ReTurn is treated as an
                // abort: its text becomes the message and the sale returns -1.
                Km_UnionPayMsgInfo frmMsg = new Km_UnionPayMsgInfo(this.UnionPayParm, IniFileStr, str_name, str_ini, "", null);
                frmMsg.ShowDialog();
                if (frmMsg.ReTurn != "")
                {
                    UnionPayParm.msg = frmMsg.ReTurn;
                    return -1;
                }
                // Re-read everything, because the dialog may have just written new values to the
                // file.
                url = Ini.ReadString("UNIONPAY", "url", "");
                merId = Ini.ReadString("UNIONPAY", "merId", "");
                appId = Ini.ReadString("UNIONPAY", "appId", "");
                deviceIp = Ini.ReadString("UNIONPAY", "deviceIp", "");
                deviceNo = Ini.ReadString("UNIONPAY", "deviceNo", "");
                privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
                pubkey = Ini.ReadString("UNIONPAY", "pubkey", "");
                appSecret = Ini.ReadString("UNIONPAY", "appSecret", "APP_SECRET_PLACEHOLDER");
            }
            //输入扫码到的授权码
            Km_UnionPaywayInfo frmQrcode = new Km_UnionPaywayInfo("W");
            frmQrcode.ShowDialog();
            // An empty result means the operator closed the scan dialog, so the sale stops before
            // anything is sent.
            qrcode = frmQrcode.Returns;
            if (qrcode == "")
            {
                UnionPayParm.msg = "取消扫码支付消费操作！";
                return -1;
            }

            //根据扫码二维码判断类型
            string txnType, txnSubType;
            // The type is chosen from the first two characters of the code. Prefixes 25 to 30 give
            // 1007/100701 with PayMemo set to 支付宝, and 10 to 19 give 1006/100601 with PayMemo left
            // unchanged. Any other prefix gives 1028/101500 with 银联二维码; for example, a code
            // starting "28" takes the first branch.
            if (qrcode.Substring(0, 2) == "25" || qrcode.Substring(0, 2) == "26" || qrcode.Substring(0, 2) == "27" || qrcode.Substring(0, 2) == "28" || qrcode.Substring(0, 2) == "29" || qrcode.Substring(0, 2) == "30")
            {
                txnType = "1007";
                txnSubType = "100701";
                UnionPayParm.PayMemo = "支付宝";
            }else if (qrcode.Substring(0, 2) == "10" || qrcode.Substring(0, 2) == "11" || qrcode.Substring(0, 2) == "12" || qrcode.Substring(0, 2) == "13" || qrcode.Substring(0, 2) == "14" || qrcode.Substring(0, 2) == "15" || qrcode.Substring(0, 2) == "16" || qrcode.Substring(0, 2) == "17" || qrcode.Substring(0, 2) == "18" || qrcode.Substring(0, 2) == "19")
            {
                txnType = "1006";
                txnSubType = "100601";
            }
            else
            {
                txnType = "1028";
                txnSubType = "101500";
                UnionPayParm.PayMemo = "银联二维码";
            }
            
            #region 1、组织参数=====================
            Km_Log.WriteLog("消费 地址 ==> " + url);
            // txnAmt is SaleMoney multiplied by 100 and written as text, so a sale of 12.5 is sent
            // as "1250".
            JObject bizReqContent = new JObject {
                { "txnType", txnType },     //交易类型 1007--支付宝被扫支付、1006--微信被扫支付、1028--银联扫码被扫 收款类交易
                { "txnSubType", txnSubType },     //子交易类型 100701--支付宝被扫、100601--微信被扫、101500--银联扫码被扫
                { "aesWay", "01" },           //银行方检查政策 01
                { "merId", merId },   //商户号
                { "txnOrderId", orderNo },     //订单编号
                { "txnOrderTime", orderDate },     //订单时间
                { "txnOrderBody", "Sale" },     //订单详情，描述对交易或商品的概述
                { "txnCcyType", "156" },   // 交易币种
                { "txnAuthCode", qrcode },    //授权编码 付款方微信钱包、支付宝等工具的"付款码"或者"条码"
                { "txnAmt", (UnionPayParm.SaleMoney*100d).ToString() },        //交易金额 RMB
                { "deviceNo", deviceNo },          //设备编号
                {"deviceIp",deviceIp },     //设备IP
                {"payChl", "OBK" }         //API合作方标识
            };
            //对数据加密
            String sEncryptStr = RSAEncrypt(Json.ToJson(bizReqContent), pubkey);
            // The ciphertext is logged, not the plaintext; the plaintext itself is logged inside
            // RSAEncrypt.
            Km_Log.WriteLog("消费 加密数据：" + sEncryptStr);
            // 获取签名
            String sign = CreateSign(Json.ToJson(bizReqContent), privatekey);
            // Encryption and signing each serialize the same bizReqContent object, so the
            // signature covers exactly the plaintext that was encrypted.
            Km_Log.WriteLog("消费 签名数据：" + sign);
            //转发类参数及最终传输参数
            var transferCtx = new JObject
            {
                { "tranDate", DateTime.Now.ToString("yyyyMMdd")},   //交易日期
                { "tranTime", DateTime.Now.ToString("HHmmss")},     //交易时间
                { "tranSeq", orderNo},       //交易流水号
                { "tranCode", "uWxPaybei"},       //交易码
                { "securityType", "rsa"},       //加密方式 rsa
                { "appId", appId},            //应用码
                {"sign", sign },         //签名
                {"appSecret", appSecret },
                { "bizContent", sEncryptStr },          //业务参数密文
            };
            // The request string is produced before the copy is masked, so replacing appSecret in
            // logCtx only affects the log line, never what is sent.
            String reqContent = Json.ToJson(transferCtx);
            JObject logCtx = new JObject(transferCtx);
            logCtx["appSecret"] = "***";
            Km_Log.WriteLog("消费 传入参数：" + Json.ToJson(logCtx));
            #endregion

            #region 2、发送请求=====================
            // Everything from the post onward sits in this try. Network errors, a reply that is
            // not JSON, a missing field (the JObject indexer yields null and ToString then throws)
            // and decryption errors all end in the catch below.
            try
            {
                //发送请求：传入请求服务地址及参数即可，传入参数根据文档描述，服务响应的数据为string 类型，解析方法见下列说明   

                String resContent = ClassDoPost(url, reqContent, "application/json", "application/json",20);
                Km_Log.WriteLog("消费 银行返回=====>：" + resContent);

                //解析外层响应数据格式
                JObject jsonString = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(resContent);
                // ErrorCode and ErrorMsg must be present in every reply, including successful
                // ones, even though they are only used in failure messages.
                string ErrorCode = jsonString["ErrorCode"].ToString();
                string ErrorMsg = jsonString["ErrorMsg"].ToString();
                // This is a plain substring test on the raw reply text, not a check for a
                // bizContent key.
                if (!resContent.Contains("bizContent"))
                {
                    UnionPayParm.msg = "消费失败：" + ErrorCode + ";错误描述：" + ErrorMsg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                //解密出bizContent数据
                String bizContentContent = jsonString["bizContent"].ToString();
                Km_Log.WriteLog("消费 返回的bizContent数据:" + bizContentContent);
                //解密数据
                string resultData = RSADecrypt(bizContentContent, privatekey);
                // Decryption uses the partner private key, so the bank must encrypt its reply with
                // the matching partner public key.
                Km_Log.WriteLog("消费 返回的bizContent解密:" + resultData);
                //对返回值解密 并且判断结果
                if (!resultData.Contains("respCode") && !resultData.Contains("respMsg"))
                {
                    // Reached only when the decrypted text contains neither respCode nor respMsg.
                    // In that case the outer ErrorCode and ErrorMsg are reported instead.
                    UnionPayParm.msg = "消费失败：" + ErrorCode + ";错误描述：" + ErrorMsg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                //解密数据分析返回码和错误描述
                JObject jsonResult = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(resultData);
                string respCode = jsonResult["respCode"].ToString();
                string respMsg = jsonResult["respMsg"].ToString();
                Km_Log.WriteLog("消费 返回码:" + respCode + "结果描述：" + respMsg + ";");
                // On "0000" the platform order number goes into UnionPayParm.CardNo, which
                // WritePosPrintFile prints when it is non-empty.
                if (respCode == "0000")
                {
                    string respTxnSsn = jsonResult["respTxnSsn"].ToString();  //收银平台订单号
                    UnionPayParm.msg = "消费成功";
                    UnionPayParm.CardNo = respTxnSsn;
                    Km_Log.WriteLog(" 消费成功！平台订单号:" + respTxnSsn);
                    return 1;
                } 
                else if ("/0002/0003/0005/0007/0008/0009/0010/0011/0012/0014/".IndexOf(respCode) > 0)
                {
                    // IndexOf(...) > 0 matches any listed code. For example, "0007" is found at
                    // index 16, so the sale counts as pending. An empty respCode is found at index
                    // 0, so it falls through to failure. PayType, OrderNo and OrderDate are stored
                    // so Pay_Search can ask about this exact order.
                    payparm.PayType = NumPayType.Pay;
                    payparm.OrderNo = orderNo;
                    payparm.OrderDate = orderDate;
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "消费失败！" + respCode + "错误描述：" + respMsg;
                    return -1;
                }
            }
            catch (Exception e)
            {
                // When the outcome is unknown, the sale is not reported as failed. PayType is set
                // to Pay, and the decision is left to CheckOrderOverTime with a message that
                // includes the order number.
                Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + e.Message.ToString() + ";走人工确认");
                string sMessage = "银联交易结果获取异常，请人工确认交易结果!\n" + e.Message + "\n银联交易凭证号：" + orderNo;
                payparm.PayType = NumPayType.Pay;
                return CheckOrderOverTime(orderNo, payparm, sMessage);
            }
            #endregion
        }

        /// <summary>
        /// Asks the bank about the sale stored in payparm.OrderNo and payparm.OrderDate. No
        /// settings dialog is shown here. A result of 1 needs two codes: respCode "0000" (the query
        /// was accepted) and origRespCode "0000" (the original sale succeeded).
        /// </summary>
        public override int Pay_Search(PayParameter payparm) //-----------查询交易
        {
            //加密   私钥签名
            string url, appSecret, privatekey;
            string orderNo;//订单号
            string merId, pubkey, appId;//银联方要求参数

            //读取配置文件
            url = Ini.ReadString("UNIONPAY", "url", "");
            merId = Ini.ReadString("UNIONPAY", "merId", "");
            appId = Ini.ReadString("UNIONPAY", "appId", "");
            // This new number identifies only the query request itself. The sale being asked about
            // travels in origTxnOrderId.
            orderNo = NewPayOrderNo(0);
            privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
            pubkey = Ini.ReadString("UNIONPAY", "pubkey", "");
            appSecret = Ini.ReadString("UNIONPAY", "appSecret", "APP_SECRET_PLACEHOLDER");

            #region 1、组织参数=====================
            // TryCount appears in every log line so successive retries of the same query can be
            // told apart.
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 地址 ==> " + url);
            JObject bizReqContent = new JObject {
                { "merId", merId },   //商户号
                { "txnOrderId", orderNo },     //订单编号
                { "txnOrderTime", DateTime.Now.ToString("yyyyMMddHHmmss") },     //订单时间
                { "origTxnOrderId", payparm.OrderNo },         //原交易订单号
                { "origTxnOrderTime", payparm.OrderDate },     //原交易订单时间
                { "aesWay", "01" },           //银行方检查政策 01
            };
            //对数据加密
            String sEncryptStr = RSAEncrypt(Json.ToJson(bizReqContent), pubkey);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 加密数据：" + sEncryptStr);
            // 获取签名
            String sign = CreateSign(Json.ToJson(bizReqContent), privatekey);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 签名数据：" + sign);
            //转发类参数及最终传输参数
            var transferCtx = new JObject
            {
                { "tranDate", DateTime.Now.ToString("yyyyMMdd")},   //交易日期
                { "tranTime", DateTime.Now.ToString("HHmmss")},     //交易时间
                { "tranSeq", orderNo},       //交易流水号
                { "tranCode", "uTxnQuery"},       //交易码
                { "securityType", "rsa"},       //加密方式 rsa
                { "appId", appId},            //应用码
                {"sign", sign },         //签名
                {"appSecret", appSecret },
                { "bizContent", sEncryptStr },          //业务参数密文
            };
            String reqContent = Json.ToJson(transferCtx);
            JObject logCtx = new JObject(transferCtx);
            logCtx["appSecret"] = "***";
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 传入参数：" + Json.ToJson(logCtx));
            #endregion

            #region 2、发送请求=====================
            try
            {
                //发送请求：传入请求服务地址及参数即可，传入参数根据文档描述，服务响应的数据为string 类型，解析方法见下列说明   

                String resContent = ClassDoPost(url, reqContent, "application/json", "application/json",20);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 银行返回=====>：" + resContent);

                //解析外层响应数据格式
                JObject jsonString = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(resContent);
                string ErrorCode = jsonString["ErrorCode"].ToString();
                string ErrorMsg = jsonString["ErrorMsg"].ToString();
                if (!resContent.Contains("bizContent"))
                {
                    UnionPayParm.msg = "消费失败：" + ErrorCode + ";错误描述：" + ErrorMsg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                //解密出bizContent数据
                String bizContentContent = jsonString["bizContent"].ToString();
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 返回的bizContent数据:" + bizContentContent);
                //解密数据
                string resultData = RSADecrypt(bizContentContent, privatekey);

                // Unlike the sale, there is no check that respCode is present. If it is missing,
                // reading it throws and control goes to the catch block.
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 返回的bizContent解密:" + resultData);
                //解密数据分析返回码和错误描述
                JObject jsonResult = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(resultData);
                string respCode = jsonResult["respCode"].ToString();
                string respMsg = jsonResult["respMsg"].ToString();
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 返回码:" + respCode + "结果描述：" + respMsg + ";");
                // An outer code other than "0000" means the query itself was rejected, whatever
                // happened to the original sale.
                if (respCode == "0000")
                {
                    string origRespCode = jsonResult["origRespCode"].ToString();//原始返回码
                    string origRespMsg = jsonResult["origRespMsg"].ToString();//原始返回详细信息
                    if (origRespCode == "0000")
                    {
                        string respTxnSsn = jsonResult["origRespTxnSsn"].ToString();  //收银平台订单号
                        UnionPayParm.msg = "消费成功";
                        UnionPayParm.CardNo = respTxnSsn;
                        Km_Log.WriteLog(" 消费成功！平台订单号:" + respTxnSsn);
                        return 1;
                    }
                    else if ("/0002/0003/0005/0007/0008/0009/0010/0011/0012/0014/".IndexOf(origRespCode) > 0)
                    {
                        // Pending returns 0 without touching payparm, so the next attempt queries
                        // the same original order again.
                        return 0;
                    }
                    else
                    {
                        UnionPayParm.msg = "消费失败！" + origRespCode + "错误描述：" + origRespMsg;
                        return -1;
                    }
                }
                else
                {
                    // This message describes a failed query, not a confirmed failed sale.
                    UnionPayParm.msg = "查询返回失败！" + respCode + "错误描述：" + respMsg;

                    return -1;
                }
            }
            catch (Exception e)
            {
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 返回数据异常:" + e.Message.ToString() + ";走人工确认");
                string sMessage = "银联交易结果获取异常，请人工确认交易结果!\n" + e.Message + "\n银联交易凭证号：" + orderNo;
                payparm.PayType = NumPayType.Pay;
                // The order number passed on is this query's own new number, not payparm.OrderNo
                // of the original sale.
                return CheckOrderOverTime(orderNo, payparm, sMessage);
            }
            #endregion
        }

        /// <summary>
        /// The refund refers to the original payment by the platform serial number and acceptance
        /// time that the operator types in, not by this program's order number. The refunded amount
        /// is UnionPayParm.SaleMoney × 100, as for a sale.
        /// </summary>
        public override int Return_Detail(PayParameter payparm)//------------退货交易
        {
            //加密   私钥签名
            string url, appSecret, privatekey;
            string orderNo;//退货订单号
            string merId, pubkey, appId;//银联方要求参数
            //读取配置文件
            url = Ini.ReadString("UNIONPAY", "url", "");
            merId = Ini.ReadString("UNIONPAY", "merId", "");
            appId = Ini.ReadString("UNIONPAY", "appId", "");
            orderNo = NewPayOrderNo(0);
            string orderDate = DateTime.Now.ToString("yyyyMMddHHmmss");
            privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
            pubkey = Ini.ReadString("UNIONPAY", "pubkey", "");
            appSecret = Ini.ReadString("UNIONPAY", "appSecret", "APP_SECRET_PLACEHOLDER");
            ///如果关键数据为空值则显示参数界面进行设置
            if (url == "" || merId == "" || appId == "" || appSecret == "" || pubkey == "" || privatekey == "")
            {
                // Same settings check and re-read as the sale, except deviceIp and deviceNo, which
                // the refund body does not use.
                Km_UnionPayMsgInfo frmMsg = new Km_UnionPayMsgInfo(this.UnionPayParm, IniFileStr, str_name, str_ini, "", null);
                frmMsg.ShowDialog();
                if (frmMsg.ReTurn != "")
                {
                    UnionPayParm.msg = frmMsg.ReTurn;
                    return -1;
                }
                url = Ini.ReadString("UNIONPAY", "url", "");
                merId = Ini.ReadString("UNIONPAY", "merId", "");
                appId = Ini.ReadString("UNIONPAY", "appId", "");
                privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
                pubkey = Ini.ReadString("UNIONPAY", "pubkey", "");
                appSecret = Ini.ReadString("UNIONPAY", "appSecret", "APP_SECRET_PLACEHOLDER");
            }
            //输入原会话编号
            UnionPayParm.RetType = "退货";
            // RetType is "退货" only while this dialog is open and is cleared straight after,
            // whether or not the operator entered anything.
            Km_UnionRetMemoBankFormhp frmMemo = new Km_UnionRetMemoBankFormhp(UnionPayParm, "平台交易流水号_26/平台受理时间_14/");
            frmMemo.ShowDialog();
            UnionPayParm.RetType = "";
            // An empty Returns means the operator cancelled. Otherwise OrgSerialNo and OrgAuthId
            // hold the two values that were entered.
            if (frmMemo.Returns == "")
            {
                UnionPayParm.msg = "取消扫码支付退货操作";
                return -1;
            }
            string RetSerialNo = frmMemo.OrgSerialNo;//退货原消费收银平台订单号
            string RetAuthId = frmMemo.OrgAuthId;//原平台受理时间

            #region 1、组织参数=====================
            Km_Log.WriteLog("退货 地址 ==> " + url);
            // The refund body sends payChl "0", where the sale body sends "OBK".
            JObject bizReqContent = new JObject {
                { "aesWay", "01" },           //银行方检查政策 01
                { "merId", merId },   //商户号
                { "txnOrderId", orderNo },     //订单编号
                { "txnOrderTime", orderDate },     //订单时间
                { "origRespTxnSsn", RetSerialNo },   //原交易的消费的订单号
                { "origRespTxnTime", RetAuthId },    //原交易的消费的订单时间
                { "txnCcyType", "156" },   // 交易币种
                { "txnAmt", (UnionPayParm.SaleMoney*100d).ToString() },        //交易金额 RMB
                { "payChl", "0" }         //API合作方标识
            };
            //对数据加密
            String sEncryptStr = RSAEncrypt(Json.ToJson(bizReqContent), pubkey);
            Km_Log.WriteLog("退货 加密数据：" + sEncryptStr);
            // 获取签名
            String sign = CreateSign(Json.ToJson(bizReqContent), privatekey);
            Km_Log.WriteLog("退货 签名数据：" + sign);
            //转发类参数及最终传输参数
            var transferCtx = new JObject
            {
                { "tranDate", DateTime.Now.ToString("yyyyMMdd")},   //交易日期
                { "tranTime", DateTime.Now.ToString("HHmmss")},     //交易时间
                { "tranSeq", orderNo},       //交易流水号
                { "tranCode", "uTxnRefund"},       //交易码
                { "securityType", "rsa"},       //加密方式 rsa
                { "appId", appId},            //应用码
                {"sign", sign },         //签名
                {"appSecret", appSecret },
                { "bizContent", sEncryptStr },          //业务参数密文
            };
            String reqContent = Json.ToJson(transferCtx);
            JObject logCtx = new JObject(transferCtx);
            logCtx["appSecret"] = "***";
            Km_Log.WriteLog("退货 传入参数：" + Json.ToJson(logCtx));
            #endregion

            #region 2、发送请求=====================
            try
            {
                //发送请求：传入请求服务地址及参数即可，传入参数根据文档描述，服务响应的数据为string 类型，解析方法见下列说明   

                String resContent = ClassDoPost(url, reqContent, "application/json", "application/json", 20);
                Km_Log.WriteLog("退货 银行返回=====>：" + resContent);

                //解析外层响应数据格式
                JObject jsonString = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(resContent);
                string ErrorCode = jsonString["ErrorCode"].ToString();
                string ErrorMsg = jsonString["ErrorMsg"].ToString();
                if (!resContent.Contains("bizContent"))
                {
                    UnionPayParm.msg = "退货失败：" + ErrorCode + ";错误描述：" + ErrorMsg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                //解密出bizContent数据
                String bizContentContent = jsonString["bizContent"].ToString();
                Km_Log.WriteLog("退货 返回的bizContent数据:" + bizContentContent);
                //解密数据
                string resultData = RSADecrypt(bizContentContent, privatekey);
                Km_Log.WriteLog("退货 返回的bizContent解密:" + resultData);
                //对返回值解密 并且判断结果
                if (!resultData.Contains("respCode") && !resultData.Contains("respMsg"))
                {
                    // Reached only when neither respCode nor respMsg appears in the decrypted
                    // text.
                    UnionPayParm.msg = "退货失败：" + ErrorCode + ";错误描述：" + ErrorMsg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                //解密数据分析返回码和错误描述
                JObject jsonResult = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(resultData);
                string respCode = jsonResult["respCode"].ToString();
                string respMsg = jsonResult["respMsg"].ToString();
                Km_Log.WriteLog("退货 返回码:" + respCode + "结果描述：" + respMsg + ";");
                // On success CardNo receives the refund's platform order number, replacing any
                // number left from an earlier sale.
                if (respCode == "0000")
                {
                    string respTxnSsn = jsonResult["respTxnSsn"].ToString();  //收银平台订单号
                    UnionPayParm.msg = "退货成功";
                    UnionPayParm.CardNo = respTxnSsn;
                    Km_Log.WriteLog("退货成功！平台订单号:" + respTxnSsn);
                    return 1;
                }
                else if ("/0002/0003/0005/0007/0008/0009/0010/0011/0012/0014/".IndexOf(respCode) > 0)
                {
                    // Pending refund: PayType Return plus this refund's order number and time let
                    // Return_Search query it.
                    payparm.PayType = NumPayType.Return;
                    payparm.OrderNo = orderNo;
                    payparm.OrderDate = orderDate;
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退货失败！" + respCode + "错误描述：" + respMsg;
                    return -1;
                }
            }
            catch (Exception e)
            {
                Km_Log.WriteLog("退货 返回数据异常:" + e.Message.ToString() + ";走人工确认");
                string sMessage = "银联交易结果获取异常，请人工确认交易结果!\n" + e.Message + "\n银联交易凭证号：" + orderNo;
                // As in the sale, an unknown outcome is passed to CheckOrderOverTime, here marked
                // as a Return.
                payparm.PayType = NumPayType.Return;
                return CheckOrderOverTime(orderNo, payparm, sMessage);
            }
            #endregion
        }

        /// <summary>
        /// Uses the same uTxnQuery code and the same body fields as Pay_Search. Only the log and
        /// message text differ, and the catch marks the parameter as Return.
        /// </summary>
        public override int Return_Search(PayParameter payparm)//-----------退款查询
        {
            //加密   私钥签名
            string url, appSecret, privatekey;
            string orderNo;//订单号
            string merId, pubkey, appId;//银联方要求参数

            //读取配置文件
            url = Ini.ReadString("UNIONPAY", "url", "");
            merId = Ini.ReadString("UNIONPAY", "merId", "");
            appId = Ini.ReadString("UNIONPAY", "appId", "");
            // This number names only the query request. The refund being checked is identified by
            // payparm.OrderNo and payparm.OrderDate.
            orderNo = NewPayOrderNo(0);
            privatekey = Ini.ReadString("UNIONPAY", "privatekey", "");
            pubkey = Ini.ReadString("UNIONPAY", "pubkey", "");
            appSecret = Ini.ReadString("UNIONPAY", "appSecret", "APP_SECRET_PLACEHOLDER");

            #region 1、组织参数=====================
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 地址 ==> " + url);
            JObject bizReqContent = new JObject {
                { "merId", merId },   //商户号
                { "txnOrderId", orderNo },     //订单编号
                { "txnOrderTime", DateTime.Now.ToString("yyyyMMddHHmmss") },     //订单时间
                { "origTxnOrderId", payparm.OrderNo },         //原交易订单号
                { "origTxnOrderTime", payparm.OrderDate },     //原交易订单时间
                { "aesWay", "01" },           //银行方检查政策 01
            };
            //对数据加密
            String sEncryptStr = RSAEncrypt(Json.ToJson(bizReqContent), pubkey);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 加密数据：" + sEncryptStr);
            // 获取签名
            String sign = CreateSign(Json.ToJson(bizReqContent), privatekey);
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 签名数据：" + sign);
            //转发类参数及最终传输参数
            var transferCtx = new JObject
            {
                { "tranDate", DateTime.Now.ToString("yyyyMMdd")},   //交易日期
                { "tranTime", DateTime.Now.ToString("HHmmss")},     //交易时间
                { "tranSeq", orderNo},       //交易流水号
                { "tranCode", "uTxnQuery"},       //交易码
                { "securityType", "rsa"},       //加密方式 rsa
                { "appId", appId},            //应用码
                {"sign", sign },         //签名
                {"appSecret", appSecret },
                { "bizContent", sEncryptStr },          //业务参数密文
            };
            String reqContent = Json.ToJson(transferCtx);
            JObject logCtx = new JObject(transferCtx);
            logCtx["appSecret"] = "***";
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 传入参数：" + Json.ToJson(logCtx));
            #endregion

            #region 2、发送请求=====================
            try
            {
                //发送请求：传入请求服务地址及参数即可，传入参数根据文档描述，服务响应的数据为string 类型，解析方法见下列说明   

                String resContent = ClassDoPost(url, reqContent, "application/json", "application/json",20);
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 银行返回=====>：" + resContent);

                //解析外层响应数据格式
                JObject jsonString = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(resContent);
                string ErrorCode = jsonString["ErrorCode"].ToString();
                string ErrorMsg = jsonString["ErrorMsg"].ToString();
                if (!resContent.Contains("bizContent"))
                {
                    UnionPayParm.msg = "退款失败：" + ErrorCode + ";错误描述：" + ErrorMsg;
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
                //解密出bizContent数据
                String bizContentContent = jsonString["bizContent"].ToString();
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 返回的bizContent数据:" + bizContentContent);
                //解密数据
                string resultData = RSADecrypt(bizContentContent, privatekey);

                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 返回的bizContent解密:" + resultData);
                //解密数据分析返回码和错误描述
                JObject jsonResult = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(resultData);
                string respCode = jsonResult["respCode"].ToString();
                string respMsg = jsonResult["respMsg"].ToString();
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 返回码:" + respCode + "结果描述：" + respMsg + ";");
                // Two levels again: "0000" at the outer level accepts the query, and origRespCode
                // then gives the state of the refund.
                if (respCode == "0000")
                {
                    string origRespCode = jsonResult["origRespCode"].ToString();//原始返回码
                    string origRespMsg = jsonResult["origRespMsg"].ToString();//原始返回详细信息
                    if (origRespCode == "0000")
                    {
                        string respTxnSsn = jsonResult["origRespTxnSsn"].ToString();  //收银平台订单号
                        UnionPayParm.msg = "退款成功";
                        UnionPayParm.CardNo = respTxnSsn;
                        Km_Log.WriteLog("退款成功！平台订单号:" + respTxnSsn);
                        return 1;
                    }
                    else if ("/0002/0003/0005/0007/0008/0009/0010/0011/0012/0014/".IndexOf(origRespCode) > 0)
                    {
                        // Returns 0 and leaves payparm as is, so a later try asks about the same
                        // refund.
                        return 0;
                    }
                    else
                    {
                        UnionPayParm.msg = "退款失败！" + origRespCode + "错误描述：" + origRespMsg;
                        return -1;
                    }
                }
                else
                {
                    UnionPayParm.msg = "退款查询失败！" + respCode + "错误描述：" + respMsg;

                    return -1;
                }
            }
            catch (Exception e)
            {
                Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 返回数据异常:" + e.Message.ToString() + ";走人工确认");
                string sMessage = "银联交易结果获取异常，请人工确认交易结果!\n" + e.Message + "\n银联交易凭证号：" + orderNo;
                payparm.PayType = NumPayType.Return;
                return CheckOrderOverTime(orderNo, payparm, sMessage);
            }
            #endregion
        }

        #endregion
        
        #region 接口实现中需要使用的独立方法===============================以下代码请参照银联的sdk开流程，修改可能存在的异常，已经通过了调试
        /// <summary>
        /// Builds a plain-text receipt and writes it to PosFilePath, then points
        /// UnionPayParm.PrintFile at it if the file exists afterwards. The time printed is the
        /// moment the receipt is written, not the transaction time.
        /// </summary>
        public override void WritePosPrintFile(PayParameter payparm)
        {
            //这个一定要重载，用于产生PosPrintFilePath:Km_UnionPayClass.PosFilePath给Km_Pos打印程序用的文件   
            //据此构造主要打印备注内容字段
            string PTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            string Oper = this.UnionPayParm.OperNo;
            string Money = this.UnionPayParm.SaleMoney.ToString();
            string SerialNo = payparm.OrderNo;
            string payreturn = payparm.PayType == NumPayType.Pay ? "消费/SALE" : "退货/RETURN";
            // CardNo holds the platform order number set by a successful sale or refund. When it
            // is empty, the whole platform block is left off the receipt.
            string posId = this.UnionPayParm.CardNo;
            string seatId = payparm.OrderDate;
            StringBuilder SB = new StringBuilder();

            SB.Append("           POS签购单           \r\n");
            SB.Append("-------------------------------\r\n");
            SB.Append("流水号: " + SerialNo + "  操作员号: " + Oper + "\r\n");
            SB.Append("日期时间: " + PTime + "\r\n");
            SB.Append("金额: RMB " + Money + "\r\n");
            SB.Append("交易类型: " + payreturn + "\r\n");
            if (posId != "")
            {
                SB.Append("银联交易订单号：\r\n");
                SB.Append(posId + "\r\n");
                SB.Append("银联交易日期：\r\n");
                SB.Append(seatId + "\r\n");
            }
            SB.Append("-------------------------------\r\n");
            SB.Append("            仅供参考             \r\n");
            // The text is encoded with Encoding.Default rather than UTF-8, so whatever reads this
            // file must decode it the same way for the Chinese labels to survive.
            Byte[] bytestr = System.Text.Encoding.Default.GetBytes(SB.ToString());
            // FileMode.Create truncates any existing file, so each receipt replaces the previous
            // one at the same path.
            FileStream fs = new FileStream(PosFilePath, FileMode.Create, FileAccess.Write); 
            fs.Write(bytestr, 0, bytestr.Length);
            fs.Close();
            if (System.IO.File.Exists(PosFilePath))
            {
                this.UnionPayParm.PrintFile = PosFilePath;
            }
        }

        /// <summary>
        /// Loads the private key through RsaKeyHelper.loadPrivateKeyPk8, signs the UTF-8 bytes of
        /// conText with BouncyCastle's SHA1withRSA signer, and returns the signature as Base64. On
        /// any error it logs the message, puts it in UnionPayParm.msg and returns an empty string.
        /// </summary>
        public string CreateSign(String conText, String privatekey)
        {
            try
            {
                Km_Log.WriteLog("待加签字符串：" + conText);
                AsymmetricKeyParameter priKey = RsaKeyHelper.loadPrivateKeyPk8(privatekey);
                ISigner sig = SignerUtilities.GetSigner("SHA1withRSA");
                sig.Init(true, priKey);
                byte[] msgBytes = System.Text.Encoding.UTF8.GetBytes(conText);
                sig.BlockUpdate(msgBytes, 0, msgBytes.Length);
                return Convert.ToBase64String(sig.GenerateSignature());
            }
            catch (Exception e)
            {
                string sMessage="签名数据异常:" + e.Message.ToString();
                Km_Log.WriteLog(sMessage);
                UnionPayParm.msg="提示:" + sMessage;
                return "";
            }
        }

        /// <summary>
        /// Converts the key text into the XML form RSACryptoServiceProvider accepts. It then
        /// encrypts the UTF-8 bytes chunk by chunk, joins the cipher blocks and returns them as one
        /// Base64 string. Empty content produces no blocks and an empty Base64 string.
        /// </summary>
        private string RSAEncrypt(string content, string publickey)
        {
            Km_Log.WriteLog("待加密字符串：" + content);
            publickey = RsaKeyHelper.KeyClear(publickey);
            string publicKeyStr = PayUtils.RSAPublicKeyJava2DotNet(publickey);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                byte[] PlainTextBArray = Encoding.UTF8.GetBytes(content);

                rsa.FromXmlString(publicKeyStr);
                // PKCS#1 v1.5 padding (Encrypt with false) needs at least 11 bytes per block. With
                // a 2048-bit key a chunk is 256 − 11 = 245 bytes, so a 600-byte body splits into
                // 245, 245 and 110 bytes and yields three 256-byte blocks, 768 bytes in all.
                int bufferSize = (rsa.KeySize / 8) - 11;
                byte[] buffer = new byte[bufferSize];
                using (MemoryStream msInput = new MemoryStream(PlainTextBArray))
                using (MemoryStream msOutput = new MemoryStream())
                {
                    while (true)
                    {
                        int readLine = msInput.Read(buffer, 0, bufferSize);
                        if (readLine <= 0)
                        {
                            break;
                        }

                        // The chunk is copied to an array of exactly readLine bytes, so the short
                        // last chunk does not carry stale bytes from the previous read.
                        var temp = new byte[readLine];
                        Array.Copy(buffer, 0, temp, 0, readLine);
                        var encryptedBytes = rsa.Encrypt(temp, false);
                        msOutput.Write(encryptedBytes, 0, encryptedBytes.Length);
                    }
                    return Convert.ToBase64String(msOutput.ToArray());
                }
            }
        }
        /// <summary>
        /// The inverse of RSAEncrypt. It splits the decoded ciphertext into whole key-size blocks,
        /// decrypts each with PKCS#1 v1.5 padding, joins the pieces and decodes them as UTF-8. The
        /// ciphertext length must be a multiple of the key size; otherwise the last short block
        /// makes Decrypt throw, which the callers' catch blocks handle.
        /// </summary>
        private string RSADecrypt(string content, string privatekey)
        {
            privatekey = RsaKeyHelper.KeyClear(privatekey);
            privatekey = PayUtils.RSAPrivateKeyJava2DotNet(privatekey);
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                byte[] CipherTextBArray = Convert.FromBase64String(content);
                rsa.FromXmlString(privatekey);
                // No padding allowance here: every cipher block is a full KeySize/8 bytes. For
                // example, 768 bytes with a 2048-bit key are read as three 256-byte blocks.
                int bufferSize = rsa.KeySize / 8;
                byte[] buffer = new byte[bufferSize];
                using (MemoryStream msInput = new MemoryStream(CipherTextBArray))
                using (MemoryStream msOutput = new MemoryStream())
                {
                    while (true)
                    {
                        int readLine = msInput.Read(buffer, 0, bufferSize);
                        if (readLine <= 0)
                        {
                            break;
                        }

                        var temp = new byte[readLine];
                        Array.Copy(buffer, 0, temp, 0, readLine);
                        var rawBytes = rsa.Decrypt(temp, false);
                        msOutput.Write(rawBytes, 0, rawBytes.Length);
                    }
                    return new UTF8Encoding().GetString(msOutput.ToArray());
                }
            }
        }
        #endregion
    }

}
