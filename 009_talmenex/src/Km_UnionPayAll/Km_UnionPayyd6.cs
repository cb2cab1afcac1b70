using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace talmenex.Km_UnionPayAll
{
#region 仿POS码支付外带 (Km_UnionPayyd6)
/// <summary>
/// 仿POS码支付外带 (Km_UnionPayyd6)
/// </summary>
public class Km_UnionPayyd6 : Km_UnionPayClass
{
    /// <summary>
    /// 仿POS码支付外带 (Km_UnionPayyd6)
    /// </summary>
    public Km_UnionPayyd6()
    {
        // Entry i of str_name, str_ini and str_Desc refer to the same INI key, so the three arrays
        // must stay aligned.
        str_name = new string[] { "请求域名", "商户号", "终端号", "md5key" };
        str_ini = new string[] { "url", "merId", "termId", "md5key" };
        str_Desc = new string[] { "请输入银行提供的请求域名，如:https://cloud.bankofchina.com/nx/fpos/tran", "请输入银行提供的商户号，如:000000000000000", "请输入银行提供的终端号，如:00000000", "请填写银行提供的md5key,如:YOUR_MD5_KEY" };
        funType = "5";//标识外联码方式
        this.AcceptFlag = true;
    }

    public string IniFileStr = Application.StartupPath + "\\kmjxc.ini";
    /// <summary>
    /// Settings are re-read from the INI on every call instead of being cached, so edits made in
    /// the settings dialog take effect within the same call.
    /// </summary>
    private Vallanor.Common.Km_IniFile Ini = new Vallanor.Common.Km_IniFile(Application.StartupPath + "\\kmjxc.ini");

    /// <summary>
    /// 获取银行名字；
    /// </summary>
    public static string UnionType = "YD6:仿智能POS公⽹API(V1.7.1)5*Km_UnionPayyd6";

    /// <summary>
    /// 消费 POST 
    /// </summary>
    /// <returns></returns>
    public override int Pay_Detail(PayParameter payparm)
    {
        string url = this.Ini.ReadString("UNIONPAY", "url", "");
        string authcode;
        string MerID = this.Ini.ReadString("UNIONPAY", "merId", "");
        string TermID = this.Ini.ReadString("UNIONPAY", "termId", "");
        string OrderNo;
        string md5Key = this.Ini.ReadString("UNIONPAY", "md5key", "");
        string postion = this.Ini.ReadString("UNIONPAY", "position", "106.123456,43.123456");
        OrderNo = this.NewPayOrderNo();
        // The dialog only aborts the payment when it reports something in ReTurn. Otherwise the
        // method re-reads the settings saved by the dialog and continues with them.
        if (url == "" || MerID == "" || TermID == "" || md5Key == "")
        {
            Km_UnionPayMsgInfo Minfo = new Km_UnionPayMsgInfo(this.UnionPayParm, IniFileStr, this.str_name, this.str_ini, "", this.str_Desc);
            Minfo.ShowDialog();
            if (Minfo.ReTurn != "")
            {
                this.UnionPayParm.msg = Minfo.ReTurn;
                return -1;
            }
            url = this.Ini.ReadString("UNIONPAY", "url", "");
            MerID = this.Ini.ReadString("UNIONPAY", "merId", "");
            TermID = this.Ini.ReadString("UNIONPAY", "termId", "");
            md5Key = this.Ini.ReadString("UNIONPAY", "md5key", "");
        }
        Km_UnionPaywayInfo Kpway = new Km_UnionPaywayInfo("W");
        Kpway.ShowDialog();
        authcode = Kpway.Returns;
        if (authcode == "")
        {
            this.UnionPayParm.msg = "取消扫码支付消费操作！";
            return -1;
        }
        this.UnionPayParm.PayMemo = this.GetPayWay(authcode);
        // The version path segment defaults to v200, giving for example ".../tran/v200/payment"
        // after any trailing slash is trimmed.
        string ver = this.Ini.ReadString("UNIONPAY", "ver", "v200");

        url = url.TrimEnd('/') + '/' + ver + '/' + "payment";//拼接请求地址
        Km_Log.WriteLog("消费 地址 ==> " + url);
        Dictionary<string, object> pay =
            new Dictionary<string, object>()
            {
                {"merId",MerID }//商户号
                ,{"termId",TermID}//终端号
                ,{"tranAmt",(this.UnionPayParm.SaleMoney*100).ToString()} //交易金额，分
                ,{ "merOrderNo",OrderNo}//商户订单编号
                ,{"authCode",authcode}//授权码，扫码枪付款方授权码，扫码付款（被扫）、和包付（被扫）时必填，生成二维码（主扫）时不用填，长度18~38
                ,{ "clientIp",Client_ip}//Ip地址
                ,{ "deviceType","11"}//设备类型，根据不同的接入场景，需上送真实POS终端类型。ATM主端设备为：00、Web端为：01、Android端为：02、ios端为：03、台式机为：04、嵌入式设备：05、传统主机为：06、银联标准POS为：07、银联16项POS为：08、签名POS固件为：09、无线POS：10、仿POSAPP：11
            };
        // The signature covers every field added above, so any new request field has to be added
        // before this call. "sign" is added afterwards so that it is not part of what gets signed.
        string sign = talmenex.Helper.Md5Helper.CreateSignMd5(pay, md5Key, "merKey");
        Km_Log.WriteLog("消费 签名：" + sign);
        pay.Add("sign", sign);
        string json_Params = Json.ToJson(pay);
        Km_Log.WriteLog("消费 传入参数：" + json_Params);
        Dictionary<string, object> headers = new Dictionary<string, object>();
        try
        {
            string result_UnionPay = "";
            if (!talmenex.Helper.CommonHelper.HttpExtByC("POST", url, "application/json", 20000, headers, json_Params, out result_UnionPay))
            {
                return CheckOrderOverTime(OrderNo, "消费/SALE", "交易发生错误，请手工确认交易结果！");
            }
            Km_Log.WriteLog("消费 银行返回：" + result_UnionPay);
            JObject jo_result = JsonConvert.DeserializeObject<JObject>(result_UnionPay);
            string netCode = jo_result["netCode"].ToString();
            string netMsg = jo_result["netMsg"].ToString();

            if (netCode != "1000")
            {
                this.UnionPayParm.msg = "消费失败：" + netCode + ";错误描述：" + netMsg;
                Km_Log.WriteLog(this.UnionPayParm.msg);
                return -1;
            }

            string respCode = jo_result["respCode"].ToString();
            string respMsg = jo_result["respMsg"].ToString();
            switch (respCode)
            {
                case "000000":
                    // The receipt number depends on the payment type: UPAY uses payVounum and
                    // every other type uses bankOrderNo.
                    string CardNo_new = (jo_result["payType"]?.ToString() == "UPAY") ? (jo_result["payVounum"]?.ToString()) : (jo_result["bankOrderNo"]?.ToString());
                    this.UnionPayParm.msg = "消费成功";
                    this.UnionPayParm.CardNo = CardNo_new;
                    Km_Log.WriteLog(" 消费成功！银⾏订单编号: " + CardNo_new);
                    return 1;
                case "888888":
                case "999999":  //等待银联查询
                    // payparm is filled in only on this pending path and in the exception handler,
                    // which is what Pay_Search needs to find the order.
                    payparm.PayType = NumPayType.Pay;
                    payparm.OrderNo = OrderNo;
                    return 0;
                default:
                    this.UnionPayParm.msg = "消费失败：业务返回码" + respCode + ";业务错误描述：" + respMsg;
                    return -1;
            }
        }
        catch (Exception ex)
        {
            Km_Log.WriteLog("UnionPay_sale 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
            string msgstr = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + OrderNo;
            payparm.PayType = NumPayType.Pay;
            // An exception after sending leaves the outcome unknown, so the order is treated as
            // needing manual confirmation rather than as a failure.
            return CheckOrderOverTime(OrderNo, payparm, msgstr);
        }
    }

    /// <summary>
    /// 消费查询 GET
    /// </summary>
    /// <param name="payparm"></param>
    /// <returns></returns>
    public override int Pay_Search(PayParameter payparm)
    {
        string url = this.Ini.ReadString("UNIONPAY", "url", "");
        string MerID = this.Ini.ReadString("UNIONPAY", "merId", "");
        string TermID = this.Ini.ReadString("UNIONPAY", "termId", "");
        string md5Key = this.Ini.ReadString("UNIONPAY", "md5key", "");
        string postion = this.Ini.ReadString("UNIONPAY", "position", "106.123456,43.123456");
        string ver = this.Ini.ReadString("UNIONPAY", "ver", "v200");
        url = url.TrimEnd('/') + '/' + ver + '/' + "query";//订单查询地址
        Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 地址 ==> " + url);
        Dictionary<string, object> p =
            new Dictionary<string, object>()
            {
                {"merId",MerID }//商户号
                ,{"termId",TermID}//终端号
                ,{ "oldMerOrderNo",payparm.OrderNo}//商户订单编号
                ,{ "clientIp",Client_ip}//Ip地址
            };
        string sign = talmenex.Helper.Md5Helper.CreateSignMd5(p, md5Key, "merKey");
        Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 签名：" + sign);
        p.Add("sign", sign);
        string json_Params = Json.ToJson(p);
        Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 传入参数：" + json_Params);
        Dictionary<string, object> headers = new Dictionary<string, object>();
        try
        {
            string result_UnionPay = "";
            if (!talmenex.Helper.CommonHelper.HttpExtByC("POST", url, "application/json", 20000, headers, json_Params, out result_UnionPay))
            {
                return CheckOrderOverTime(payparm.OrderNo, "消费/SALE", "交易发生错误，请手工确认交易结果！");
            }
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 银行返回=====>：" + result_UnionPay);
            JObject jo_result = JsonConvert.DeserializeObject<JObject>(result_UnionPay);
            string netCode = jo_result["netCode"].ToString();
            string netMsg = jo_result["netMsg"].ToString();

            // A failed query says nothing of the original order: it stays unknown and is queried again.
            if (netCode != "1000")
            {
                this.UnionPayParm.msg = "消费失败：" + netCode + ";错误描述：" + netMsg;
                Km_Log.WriteLog(this.UnionPayParm.msg);
                return 0;
            }

            // Unlike yd5, the outer respCode is not checked here. The state of the original
            // payment is taken straight from oldRespCode, and the query fails with an exception if
            // that field is missing.
            string oldRespCode = jo_result["oldRespCode"].ToString();
            string oldRespMsg = jo_result["oldRespMsg"].ToString();
            switch (oldRespCode)
            {
                case "000000":
                    string CardNo_new = (jo_result["oldPayType"]?.ToString() == "UPAY") ? (jo_result["oldPayVounum"]?.ToString()) : (jo_result["oldBankOrderNo"]?.ToString());
                    this.UnionPayParm.msg = "消费成功";
                    this.UnionPayParm.CardNo = CardNo_new;
                    Km_Log.WriteLog(" 消费成功！银⾏订单编号: " + CardNo_new);
                    return 1;
                case "888888":
                case "999999"://等待银联查询
                    return 0;
                default:
                    this.UnionPayParm.msg = "消费失败：业务返回码" + oldRespCode + ";业务错误描述：" + oldRespMsg;
                    return -1;
            }
        }
        catch (Exception ex)
        {
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
            string msgstr = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + payparm.OrderNo;
            payparm.PayType = NumPayType.Pay;
            return CheckOrderOverTime(payparm.OrderNo, payparm, msgstr);
        }
    }

    /// <summary>
    /// 退货 POST
    /// </summary>
    /// <returns></returns>
    public override int Return_Detail(PayParameter payparm)
    {
        string url = this.Ini.ReadString("UNIONPAY", "url", "");
        string MerID = this.Ini.ReadString("UNIONPAY", "merId", "");
        string TermID = this.Ini.ReadString("UNIONPAY", "termId", "");
        string origOrderNo;
        string md5Key = this.Ini.ReadString("UNIONPAY", "md5key", "");
        string postion = this.Ini.ReadString("UNIONPAY", "position", "106.123456,43.123456");
        origOrderNo = this.NewPayOrderNo();
        // md5key is not included in this check, unlike in Pay_Detail, so an empty key is only
        // caught if the signing step rejects it.
        if (url == "" || MerID == "" || TermID == "")
        {
            Km_UnionPayMsgInfo Minfo = new Km_UnionPayMsgInfo(this.UnionPayParm, IniFileStr, this.str_name, this.str_ini, "", this.str_Desc);
            Minfo.ShowDialog();
            if (Minfo.ReTurn != "")
            {
                this.UnionPayParm.msg = Minfo.ReTurn;
                return -1;
            }
            url = this.Ini.ReadString("UNIONPAY", "url", "");
            MerID = this.Ini.ReadString("UNIONPAY", "merId", "");
            TermID = this.Ini.ReadString("UNIONPAY", "termId", "");
            md5Key = this.Ini.ReadString("UNIONPAY", "md5key", "");
        }

        // RetType is set before the dialog is opened, and the dialog receives UnionPayParm, which
        // is presumably where it reads this value from.
        this.UnionPayParm.RetType = "退货交易";
        Km_UnionRetMemoBankFormLZ retfrm = new Km_UnionRetMemoBankFormLZ(this.UnionPayParm);
        retfrm.ShowDialog();
        if (retfrm.Returns == "")
        {
            this.UnionPayParm.msg = "提示:取消银联退货交易";
            return -1;
        }
        string OrgSerialNo = retfrm.OrgSerialNo;
        string OrgAuthId = retfrm.OrgAuthId;
        string OrgReferNo = retfrm.OrgReferNo;

        // The refund and reverseQuery URLs do not include the version segment, unlike payment and
        // query.
        url = url.TrimEnd('/') + '/' + "refund";//退款地址
        Km_Log.WriteLog("退款 地址 ==> " + url);
        Dictionary<string, object> reFund = new Dictionary<string, object>();
        reFund.Add("merId", MerID);
        reFund.Add("termId", TermID);
        reFund.Add("merOrderNo", origOrderNo);
        reFund.Add("refundAmt", (this.UnionPayParm.SaleMoney * 100).ToString());
        if (!string.IsNullOrEmpty(OrgSerialNo))
        {
            reFund.Add("oldMerOrderNo", OrgSerialNo);
        }

        // OrgReferNo controls whether the original bank order number is sent, but the value sent
        // as oldBankOrderNo is OrgAuthId. The payment type names from the dialog are mapped to the
        // gateway codes WEIX, ZFBA and UPAY, and any other value is passed through unchanged.
        if (!string.IsNullOrEmpty(OrgReferNo))
        {
            reFund.Add("oldBankOrderNo", OrgAuthId);
            if (OrgReferNo == "WeiXIN") OrgReferNo = "WEIX";
            if (OrgReferNo == "AlipayClient") OrgReferNo = "ZFBA";
            if (OrgReferNo == "UnionPay") OrgReferNo = "UPAY";
            reFund.Add("oldPayType", OrgReferNo);
        }

        reFund.Add("clientIp", Client_ip);

        string sign = talmenex.Helper.Md5Helper.CreateSignMd5(reFund, md5Key, "merKey");
        Km_Log.WriteLog("退款 签名：" + sign);
        reFund.Add("sign", sign);
        string json_Params = Json.ToJson(reFund);
        Km_Log.WriteLog("退款 传入参数：" + json_Params);
        Dictionary<string, object> headers = new Dictionary<string, object>();

        try
        {
            string result_UnionPay = "";
            if (!talmenex.Helper.CommonHelper.HttpExtByC("POST", url, "application/json", 20000, headers, json_Params, out result_UnionPay))
            {
                return this.CheckOrderOverTime(origOrderNo, "退款/RETURN", "交易发生错误，请手工确认交易结果！");
            }
            Km_Log.WriteLog("退款 银行返回=====>：" + result_UnionPay);
            JObject jo_result = JsonConvert.DeserializeObject<JObject>(result_UnionPay);
            string netCode = jo_result["netCode"].ToString();
            string netMsg = jo_result["netMsg"].ToString();

            if (netCode != "1000")
            {
                this.UnionPayParm.msg = "退款失败：" + netCode + ";错误描述：" + netMsg;
                Km_Log.WriteLog(this.UnionPayParm.msg);
                return -1;
            }

            string respCode = jo_result["respCode"].ToString();
            string respMsg = jo_result["respMsg"].ToString();
            switch (respCode)
            {
                case "000000":
                    // For a UPAY refund, the receipt comes from oldPayVounum. Otherwise it comes
                    // from refundOrderNo.
                    string CardNo_new = (jo_result["oldPayType"]?.ToString() == "UPAY") ? (jo_result["oldPayVounum"]?.ToString()) : (jo_result["refundOrderNo"]?.ToString());
                    this.UnionPayParm.msg = "退款成功";
                    this.UnionPayParm.CardNo = CardNo_new;
                    Km_Log.WriteLog(" 退款成功！银⾏订单编号: " + CardNo_new);
                    return 1;
                case "888888":
                case "999999":  //等待银联查询
                    // The refund order number, not the original payment's, is saved so that
                    // Return_Search queries the refund.
                    payparm.PayType = NumPayType.Return;
                    payparm.OrderNo = origOrderNo;
                    return 0;
                default:
                    this.UnionPayParm.msg = "退款失败：业务返回码" + respCode + ";业务错误描述：" + respMsg;
                    return -1;
            }
        }
        catch (Exception ex)
        {
            Km_Log.WriteLog("退款 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
            string msgstr = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + origOrderNo;
            payparm.PayType = NumPayType.Return;
            return this.CheckOrderOverTime(origOrderNo, payparm, msgstr);
        }
    }


    /// <summary>
    /// 退货查询 GET
    /// </summary>
    /// <returns></returns>
    public override int Return_Search(PayParameter payparm)
    {
        string url = this.Ini.ReadString("UNIONPAY", "url", "");
        string MerID = this.Ini.ReadString("UNIONPAY", "merId", "");
        string TermID = this.Ini.ReadString("UNIONPAY", "termId", "");
        string md5Key = this.Ini.ReadString("UNIONPAY", "md5key", "");
        string postion = this.Ini.ReadString("UNIONPAY", "position", "106.123456,43.123456");
        // No version segment is used here, so this path matches the refund endpoint's layout.
        url = url.TrimEnd('/') + '/' + "reverseQuery";//订单退货查询地址

        Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 地址 ==> " + url);
        Dictionary<string, object> p =
            new Dictionary<string, object>()
            {
                {"merId",MerID }//商户号
                ,{"termId",TermID}//终端号
                ,{ "oldMerOrderNo",payparm.OrderNo}//商户订单编号
                ,{ "clientIp",Client_ip}//Ip地址
            };
        string sign = talmenex.Helper.Md5Helper.CreateSignMd5(p, md5Key, "merKey");

        Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 签名：" + sign);
        p.Add("sign", sign);
        string json_Params = Json.ToJson(p);
        Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 传入参数：" + json_Params);
        Dictionary<string, object> headers = new Dictionary<string, object>();

        try
        {
            string result_UnionPay = "";
            if (!talmenex.Helper.CommonHelper.HttpExtByC("POST", url, "application/json", 20000, headers, json_Params, out result_UnionPay))
            {
                return CheckOrderOverTime(payparm.OrderNo, "退款/RETURN", "交易发生错误，请手工确认交易结果！");
            }
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 银行返回=====>：" + result_UnionPay);
            JObject jo_result = JsonConvert.DeserializeObject<JObject>(result_UnionPay);
            string netCode = jo_result["netCode"].ToString();
            string netMsg = jo_result["netMsg"].ToString();

            // A failed query says nothing of the original order: it stays unknown and is queried again.
            if (netCode != "1000")
            {
                this.UnionPayParm.msg = "退款失败：" + netCode + ";错误描述：" + netMsg;
                Km_Log.WriteLog(this.UnionPayParm.msg);
                return 0;
            }

            // Only oldRespCode, the state of the refund being queried, decides the result. The
            // outer respCode is not checked.
            string oldRespCode = jo_result["oldRespCode"].ToString();
            string oldRespMsg = jo_result["oldRespMsg"].ToString();
            switch (oldRespCode)
            {
                case "000000":
                    string CardNo_new = (jo_result["oldPayType"]?.ToString() == "UPAY") ? (jo_result["oldPayVounum"]?.ToString()) : (jo_result["oldRefundOrderNo"]?.ToString());
                    this.UnionPayParm.msg = "退款成功";
                    this.UnionPayParm.CardNo = CardNo_new;
                    Km_Log.WriteLog(" 退款成功！银⾏订单编号: " + CardNo_new);
                    return 1;
                case "888888":
                case "999999"://等待银联查询
                    return 0;
                default:
                    this.UnionPayParm.msg = "退款失败：业务返回码" + oldRespCode + ";业务错误描述：" + oldRespMsg;
                    return -1;
            }
        }

        catch (Exception ex)
        {
            Km_Log.WriteLog("第" + payparm.TryCount.ToString() + "次退款查询 返回数据异常:" + ex.Message.ToString() + ";走人工确认");
            string msgstr = "银联交易结果获取异常，请人工确认交易结果!\n" + ex.Message + "\n银联交易凭证号：" + payparm.OrderNo;
            payparm.PayType = NumPayType.Return;
            return CheckOrderOverTime(payparm.OrderNo, payparm, msgstr);
        }
    }
}
#endregion
}
