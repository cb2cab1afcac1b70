  /*
   * Runs sale, sale-query, refund and refund-query transactions against a payment gateway that
   * takes RSA-encrypted JSON. Pay_Detail and Return_Detail first call CheckUserSetting, which
   * loads the merchant settings from the INI file into instance fields. They then read a code
   * through a dialog, build a request dictionary and pass it to SendHttpRequest. SendHttpRequest
   * encrypts the request, posts it and decrypts the reply. Every public method maps the reply to 1
   * for success, 0 for still pending, -1 for failure, and the search methods also return 2 on a
   * reported network timeout. The search methods never reload settings, so they depend on a detail
   * call having run first on the same instance.
   */
  using System;
  using System.Collections.Generic;
  using System.Windows.Forms;
  using talmenex.Helper;
  using Newtonsoft.Json.Linq;
  using Newtonsoft.Json;

namespace talmenex.Km_UnionPayAll
{
  #region 银联码支付外带 (Km_UnionPayyd5)
  /// <summary>
  /// 银联码支付外带 (Km_UnionPayyd5)
  /// </summary>
  public class Km_UnionPayyd5 : Km_UnionPayClass
  {
      /// <summary>
      /// 银联码支付外带 (Km_UnionPayyd5)
      /// </summary>
      public Km_UnionPayyd5()
      {
          // The three arrays run in parallel: label, INI key and input hint at the same index
          // describe one setting. They are handed together to the settings dialog, so they must
          // keep the same length and order.
          str_name = new string[] { "接口地址", "商户号", "终端号", "加密公钥", "经纬度" };
          str_ini = new string[] { "yd5_Url", "yd5_merId", "yd5_termId", "yd5_pubkey", "yd5_Position" };
          str_Desc = new string[] { "请输入支付方提供的接口调用地址，如：https://cloud.bankofchina.com/tj/fpos8088/tran", "请输入支付方提供的商户号", "请输入支付方提供的终端号", "请输入支付方提供的RSA加密公钥", "自动获取的当地经纬度，如获取失败请手工填写当地经纬度,格式：经度,维度" };
          funType = "5";
          this.AcceptFlag = false;
      }

      /// <summary>
      /// Settings file shared with the rest of the program; every key used here lives in its
      /// UNIONPAY section.
      /// </summary>
      private readonly string IniFileStr = Application.StartupPath + "\\kmjxc.ini";
      string MerId = "";
      string TermId = "";
      string Md5Key = "";
      string PubKey = "";
      /// <summary>
      /// Default endpoint, used until CheckUserSetting overwrites it from the INI file.
      /// </summary>
      string urlMain = "https://cloud.bankofchina.com/tj/fpos8088/tran";
      string Position = "";


      /// <summary>
      /// Reloads every field from the INI file on each call. A missing URL is replaced by the
      /// default and written back. A missing position is looked up from Client_ip and saved only
      /// when the lookup returns exactly two parts, joined as "first,second". Returns true only
      /// when merchant id, terminal id, public key and position are all present.
      /// </summary>
      private bool CheckUserSetting()
      {
          Vallanor.Common.Km_IniFile Ini = new Vallanor.Common.Km_IniFile(this.IniFileStr);
          MerId = Ini.ReadString("UNIONPAY", "yd5_merId", "");
          TermId = Ini.ReadString("UNIONPAY", "yd5_termId", "");
          Md5Key = Ini.ReadString("UNIONPAY", "yd5_md5key", "");
          PubKey = Ini.ReadString("UNIONPAY", "yd5_pubkey", "");
          urlMain = Ini.ReadString("UNIONPAY", "yd5_Url", "");
          Position = Ini.ReadString("UNIONPAY", "yd5_Position", "");
          if (urlMain == "")
          {
              urlMain = "https://cloud.bankofchina.com/tj/fpos8088/tran";
              Ini.WriteString("UNIONPAY", "yd5_Url", urlMain);
          }
          if (Position == "")
          {
              List<string> p_strLatLon = CommonHelper.GetLatLon(Client_ip);
              if (p_strLatLon != null && p_strLatLon.Count == 2)
              {
                  Position = p_strLatLon[0] + ',' + p_strLatLon[1];
                  Ini.WriteString("UNIONPAY", "yd5_Position", Position);
              }
          }
          // The settings dialog opens when any required value is still empty. The method returns
          // false even after the user fills it in, so the caller aborts and the user has to start
          // the transaction again.
          if (string.IsNullOrEmpty(MerId) || string.IsNullOrEmpty(TermId) || string.IsNullOrEmpty(PubKey) || string.IsNullOrEmpty(Position))
          {
              String[] ay_name = str_name;
              String[] ay_ini = str_ini;
              Km_UnionPayMsgInfo pos = new Km_UnionPayMsgInfo(this.UnionPayParm, IniFileStr, ay_name, ay_ini, "", str_Desc);
              pos.ShowDialog();
              return false;
          }
          return true;
      }

      /// <summary>
      /// 消费
      /// </summary>
      /// <returns></returns>
      public override int Pay_Detail(PayParameter payparm)
      {
          // Loads MerId, TermId, PubKey, Position and urlMain into the fields that SendHttpRequest
          // and the search methods read later.
          if (!CheckUserSetting())
          {
              this.UnionPayParm.msg = "请在接口配置完成后重试";
              return -1;
          }

          // The dialog returns the scanned payment code; the value is trimmed, and an empty result
          // counts as a cancel.
          Km_UnionPaywayInfo Kpway = new Km_UnionPaywayInfo("N");
          Kpway.ShowDialog();
          string authno = Kpway.Returns.Trim();
          if (authno == "")
          {
              this.UnionPayParm.msg = "取消扫码消费操作！";
              return -1;
          }

          this.UnionPayParm.PayMemo = GetPayWay(authno);
          // A fresh order number identifies this sale. It is stored in payparm before sending, so
          // Pay_Search can query the same order even if the reply is lost.
          string OrderNo = this.NewPayOrderNo();
          Dictionary<string, string> dictDatas = new Dictionary<string, string>();
          dictDatas.Add("merId", MerId);
          dictDatas.Add("termId", TermId);
          // The amount goes out in hundredths of the unit, so a sale of 12.34 is sent as 1234
          // (formatted by ToString).
          dictDatas.Add("tranAmt", (this.UnionPayParm.SaleMoney * 100).ToString());
          dictDatas.Add("merOrderNo", OrderNo);
          dictDatas.Add("authCode", authno);
          dictDatas.Add("position", Position);
          dictDatas.Add("clientIp", Client_ip);
          dictDatas.Add("deviceType", "10");
          payparm.OrderNo = OrderNo;
          payparm.PayType = NumPayType.Pay;
          string strResult;
          // When the transport fails, strResult holds the helper's error text instead of a reply.
          // A timeout marker in it gives 0 so the order gets queried later instead of being
          // treated as failed.
          if (!SendHttpRequest(this.urlMain, "RSA_CONSUMPTION_PAYMENT_V200", Json.ToJson(dictDatas), out strResult))
          {
              if (strResult.Contains("PC_ERR_TIMEOUT")) return 0;//等待银联查询
              this.UnionPayParm.msg = "支付失败" + strResult;
              Km_Log.WriteLog("Pay_Detail 支付失败！ " + this.UnionPayParm.msg);
              return -1;
          }

          JObject joResult = JsonConvert.DeserializeObject<JObject>(strResult);
          // netCode reports the transport-level outcome; only "1000" lets the business code in
          // respCode be examined.
          if (joResult["netCode"].ToString() != "1000")
          {
              this.UnionPayParm.msg = "支付失败" + joResult["netMsg"].ToString();
              Km_Log.WriteLog("Pay_Detail 支付失败！ " + this.UnionPayParm.msg);
              return -1;
          }

          string respCode = joResult["respCode"].ToString();
          switch (respCode)
          {
              case "000000":
                  this.UnionPayParm.msg = "支付成功";
                  // On success the gateway's echoed merOrderNo is stored as the card number.
                  this.UnionPayParm.CardNo = joResult["merOrderNo"].ToString();
                  Km_Log.WriteLog("Pay_Detail 支付成功！");
                  return 1;
              // Both codes mean the outcome is not final yet; 0 hands the order to the query path.
              case "888888":
              case "999999":
                  return 0;//等待银联查询
          }
          this.UnionPayParm.msg = "支付失败" + joResult["respMsg"]?.ToString();
          Km_Log.WriteLog("Pay_Detail 支付失败！ " + this.UnionPayParm.msg);
          return -1;
      }

      /// <summary>
      /// 查询
      /// </summary>
      /// <returns></returns>
      public override int Pay_Search(PayParameter payparm)
      {
          // Reuses the MerId, TermId, Position and PubKey loaded by the last Pay_Detail call on
          // this instance; it does not call CheckUserSetting itself.
          Dictionary<string, string> dictDatas = new Dictionary<string, string>();
          dictDatas.Add("merId", MerId);
          dictDatas.Add("termId", TermId);
          dictDatas.Add("oldMerOrderNo", payparm.OrderNo);
          dictDatas.Add("position", Position);
          dictDatas.Add("clientIp", Client_ip);
          string strResult;
          if (!SendHttpRequest(this.urlMain, "RSA_CONSUMPTION_QUERY_V200", Json.ToJson(dictDatas), out strResult))
          {
              // A failed request is not treated as a failed payment; returning 0 keeps the order
              // pending for another query.
              return 0;//等待银联查询
          }

          JObject joResult = JsonConvert.DeserializeObject<JObject>(strResult);
          string netCode = joResult["netCode"].ToString();
          // Only netCode "2000" together with the exact netMsg "网络超时" returns 2. Any other "2000"
          // reply falls through to the failure branch below.
          if (netCode == "2000")//网络超时
          {
              if (joResult["netMsg"]?.ToString() == "网络超时")
              {
                  return 2;
              }
          }
          if (netCode != "1000")
          {
              this.UnionPayParm.msg = "支付失败" + joResult["netMsg"].ToString();
              Km_Log.WriteLog("Pay_Search 支付失败！ " + this.UnionPayParm.msg);
              return -1;
          }
          // respCode says whether the query itself succeeded. The original payment's outcome is in
          // oldRespCode, which is checked only when the query returns "000000".
          string respCode = joResult["respCode"].ToString();
          switch (respCode)
          {
              case "000000":
                  string oldRespCode = joResult["oldRespCode"].ToString();
                  switch (oldRespCode)
                  {
                      case "000000":
                          this.UnionPayParm.msg = "支付成功";
                          this.UnionPayParm.CardNo = joResult["oldMerOrderNo"].ToString();
                          Km_Log.WriteLog("Pay_Search 支付成功！");
                          return 1;
                      case "888888":
                      case "999999":
                          return 0;//等待银联查询
                  }
                  // The query worked but the original payment was rejected, so the original
                  // transaction's message is reported.
                  this.UnionPayParm.msg = "支付失败" + joResult["oldRespMsg"]?.ToString();
                  Km_Log.WriteLog("Pay_Search 支付失败！ " + this.UnionPayParm.msg);
                  return -1;
              // The query itself is still unresolved, which is treated like a pending payment.
              case "888888":
              case "999999":
                  return 0;//等待银联查询
          }
          this.UnionPayParm.msg = "支付失败" + joResult["respMsg"]?.ToString();
          Km_Log.WriteLog("Pay_Search 支付失败！ " + this.UnionPayParm.msg);
          return -1;
      }

      /// <summary>
      /// 退款
      /// </summary>
      /// <returns></returns>
      public override int Return_Detail(PayParameter payparm)
      {
          // Same setup as the sale: the settings must load before any refund is sent.
          if (!CheckUserSetting())
          {
              this.UnionPayParm.msg = "请在接口配置完成后重试";
              return -1;
          }

          // Here the dialog's value is the merchant order number of the sale being refunded, not a
          // payment code.
          Km_UnionPaywayInfo Kpway = new Km_UnionPaywayInfo("N");
          Kpway.ShowDialog();
          string authno = Kpway.Returns.Trim();
          if (authno == "")
          {
              this.UnionPayParm.msg = "取消退货操作！";
              return -1;
          }

          // The refund gets its own new order number, which is saved to payparm for Return_Search.
          // The sale's number goes out separately as oldMerOrderNo.
          string OrderNo = this.NewPayOrderNo();
          Dictionary<string, string> dictDatas = new Dictionary<string, string>();
          dictDatas.Add("merId", MerId);
          dictDatas.Add("termId", TermId);
          dictDatas.Add("merOrderNo", OrderNo);
          dictDatas.Add("refundAmt", (this.UnionPayParm.SaleMoney * 100).ToString());
          dictDatas.Add("oldMerOrderNo", authno);
          dictDatas.Add("position", Position);
          dictDatas.Add("clientIp", Client_ip);
          payparm.OrderNo = OrderNo;
          payparm.PayType = NumPayType.Return;
          string strResult;
          if (!SendHttpRequest(this.urlMain, "RSA_CONSUMPTION_REFUND", Json.ToJson(dictDatas), out strResult))
          {
              // As with a sale, a transport timeout leaves the refund pending (0) instead of
              // failing it.
              if (strResult.Contains("PC_ERR_TIMEOUT")) return 0;//等待银联查询
              this.UnionPayParm.msg = "退款失败" + strResult;
              Km_Log.WriteLog("Return_Detail 退款失败！ " + this.UnionPayParm.msg);
              return -1;
          }

          JObject joResult = JsonConvert.DeserializeObject<JObject>(strResult);
          if (joResult["netCode"].ToString() != "1000")
          {
              this.UnionPayParm.msg = "退款失败" + joResult["netMsg"].ToString();
              Km_Log.WriteLog("Return_Detail 退款失败！ " + this.UnionPayParm.msg);
              return -1;
          }

          // The response codes are read the same way as in Pay_Detail, but a success stores the
          // refund's echoed merOrderNo.
          string respCode = joResult["respCode"].ToString();
          switch (respCode)
          {
              case "000000":
                  this.UnionPayParm.msg = "退款成功";
                  this.UnionPayParm.CardNo = joResult["merOrderNo"].ToString();
                  Km_Log.WriteLog("Return_Detail 退款成功！");
                  return 1;
              case "888888":
              case "999999":
                  return 0;//等待银联查询
          }
          this.UnionPayParm.msg = "退款失败" + joResult["respMsg"]?.ToString();
          Km_Log.WriteLog("Return_Detail 退款失败！ " + this.UnionPayParm.msg);
          return -1;
      }

      /// <summary>
      /// 退款查询
      /// </summary>
      /// <returns></returns>
      public override int Return_Search(PayParameter payparm)
      {
          // Queries the refund saved in payparm.OrderNo by Return_Detail and, like Pay_Search,
          // uses the fields loaded by that earlier call.
          Dictionary<string, string> dictDatas = new Dictionary<string, string>();
          dictDatas.Add("merId", MerId);
          dictDatas.Add("termId", TermId);
          dictDatas.Add("oldMerOrderNo", payparm.OrderNo);
          dictDatas.Add("position", Position);
          dictDatas.Add("clientIp", Client_ip);
          string strResult;
          // Refund status has its own TranType; the endpoint and encryption match the other calls.
          if (!SendHttpRequest(this.urlMain, "RSA_CONSUMPTION_REVERSE_QUERY", Json.ToJson(dictDatas), out strResult))
          {
              return 0;//等待银联查询
          }

          JObject joResult = JsonConvert.DeserializeObject<JObject>(strResult);
          string netCode = joResult["netCode"].ToString();
          // A timeout is reported as 2 only when the message matches exactly; otherwise a
          // non-"1000" code is a failure.
          if (netCode == "2000")//网络超时
          {
              if (joResult["netMsg"]?.ToString() == "网络超时")
              {
                  return 2;
              }
          }
          if (netCode != "1000")
          {
              this.UnionPayParm.msg = "退款失败" + joResult["netMsg"].ToString();
              Km_Log.WriteLog("Return_Search 退款失败！ " + this.UnionPayParm.msg);
              return -1;
          }
          string respCode = joResult["respCode"].ToString();
          switch (respCode)
          {
              case "000000":
                  // As in Pay_Search, oldRespCode carries the refund's own outcome once the query
                  // has succeeded.
                  string oldRespCode = joResult["oldRespCode"].ToString();
                  switch (oldRespCode)
                  {
                      case "000000":
                          this.UnionPayParm.msg = "退款成功";
                          this.UnionPayParm.CardNo = joResult["oldMerOrderNo"].ToString();
                          Km_Log.WriteLog("Return_Search 退款成功！");
                          return 1;
                      case "888888":
                      case "999999":
                          return 0;//等待银联查询
                  }
                  this.UnionPayParm.msg = "退款失败" + joResult["oldRespMsg"]?.ToString();
                  Km_Log.WriteLog("Return_Search 退款失败！ " + this.UnionPayParm.msg);
                  return -1;
              // Covers a refund query that has not been resolved yet.
              case "888888":
              case "999999":
                  return 0;//等待银联查询
          }
          this.UnionPayParm.msg = "退款失败" + joResult["respMsg"]?.ToString();
          Km_Log.WriteLog("Return_Search 退款失败！ " + this.UnionPayParm.msg);
          return -1;
      }

      /// <summary>
      /// Shared transport for all four transactions. It logs the plain JSON, encrypts it with
      /// PubKey, sends the merchant id and transaction type as extra headers, and posts the
      /// encrypted text. Returns the helper's success flag unchanged; on failure, result holds the
      /// helper's output for the caller to inspect.
      /// </summary>
      private bool SendHttpRequest(string urlMain, string trantype, string json, out string result)
      {
          Km_Log.WriteLog("请求报文:" + json);
          string eninfo = new RSAHelperA().ResEncryptData(json, PubKey);
          Dictionary<string, object> para_myheader = new Dictionary<string, object>();//额外请求头参数
          // The body is encrypted, so the gateway reads the merchant and the operation from these
          // headers.
          para_myheader.Add("MerchantId", MerId);
          para_myheader.Add("TranType", trantype);
          bool b_flg = CommonHelper.HttpExtByC("POST", urlMain, "", 20000, para_myheader, eninfo, out result);
          // A reply that contains a literal "netCode" field is taken as already plain JSON and
          // passed through. Any other successful reply is taken as encrypted and is decrypted with
          // the same public key.
          if (b_flg && !result.Contains("\"netCode\""))
          {
              result = new RSAHelperC().DecryptByPublicKey(result, PubKey);
              Km_Log.WriteLog("返回报文:" + result);
          }
          return b_flg;
      }

      /// <summary>
      /// 获取银行名字；
      /// </summary>
      public static string UnionType = "YD5:仿智能POS公⽹API接口5*Km_UnionPayyd5";
  }
  #endregion
}
