/*
 * Sends scan-to-pay payments, refunds and status queries to a payment gateway at fixed addresses,
 * whose host part can be replaced from the ini file. Pay_Detail and Return_Detail start with
 * CheckUserSetting, which loads four required settings. When no device id is stored yet, it
 * registers one through BindDevice and saves it, so later calls reuse that terminal. Every request
 * goes through SendHttpRequest, which signs the parameters with RSA2 in CreateSign and posts them
 * with the channel source. Results use 1 for success, 0 for still open and -1 for failure, with
 * operator text in UnionPayParm.msg.
 */
using Vallanor.Common;
using talmenex.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;


namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPayhlm : Km_UnionPayClass
    {
        public static string UnionType = "HLM:汇来米支付接口5*Km_UnionPayhlm";
        private string IniFileStr = Application.StartupPath + "\\kmjxc.ini";
        private string source_num = "";
        private string cust_id = "";
        private string sign_key = "";
        private string device_id = "";
        private string shop_id = "";

        /// <summary>
        /// SendHttpRequest may swap the part of each address before /api/ for hlm_url. The
        /// device-binding address uses a different host from the three payment addresses.
        /// </summary>
        const string url_pay = "https://mcspp.cloudpnr.com/api/mcsproxypay/v1/bizscan/";  //付款
        const string url_paySearch = "https://mcspp.cloudpnr.com/api/mcsproxypay/v1/query/";  //查单
        const string url_return = "https://mcspp.cloudpnr.com/api/mcsproxypay/v1/refund/";  //退款
        const string url_bind = "https://mcspm.cloudpnr.com/api/mcsproxy/v1/device/bind/";  //注册设备


        public Km_UnionPayhlm()
            : base()
        {
            // Parallel arrays passed together to the settings dialog; index i pairs a label, an
            // ini key and a hint. The device id entry may stay empty because CheckUserSetting
            // registers one.
            str_name = new string[] { "渠道来源", "商户号", "绑定门店ID", "设备ID", "签名密钥" };
            str_ini = new string[] { "hlm_sourcenum", "hlm_custid", "hlm_shopid", "hlm_deviceid", "hlm_signkey" };
            str_Desc = new string[] { "请填写支付方提供的渠道来源值source_num", "请填写支付方提供的商户号值cust_id", "请填写支付方提供的门店ID（shop_id）用于设备绑定", "请填写设备ID（可以不填写，不填则自动生成注册终端）", "请填写支付方提供的签名密钥" };

            funType = "5";
        }

        #region 扫码支付 Pay_Detail
        /// <summary>
        /// Checks settings, which may register the terminal, reads the customer's code, generates a
        /// new order number, then posts to the payment address. The amount is sent in main currency
        /// units with two decimals, and an operator id is always sent.
        /// </summary>
        public override int Pay_Detail(PayParameter payparm)
        {
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }  
            var frm = new Km_UnionPayAll.Km_UnionPaywayInfo("N");
            frm.ShowDialog();
            string authCode = frm.Returns.Trim();
            if (authCode == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }
            string kh_orderid = NewPayOrderNo(0); //生成新的订单号
            string oper_user_id = UnionPayParm.OperNo; //操作员编号必传
            // An empty OperNo is replaced by a fixed fallback value so that oper_user_id is never
            // sent empty.
            if (string.IsNullOrEmpty(oper_user_id))
            {
                oper_user_id = "9001"; //如果用户号为空，临时传9001
            }
            //获取付款方式
            UnionPayParm.PayMemo = GetPayWay(authCode);

            //设置支付请求参数
            Dictionary<string, string> dic_data = new Dictionary<string, string>();
            dic_data.Add("api_version", "20");
            dic_data.Add("cust_id", cust_id);
            dic_data.Add("order_id", kh_orderid);
            dic_data.Add("oper_user_id", oper_user_id);
            dic_data.Add("device_id", this.device_id);
            // Formatted with two decimals in main currency units, so a SaleMoney of 12.5 is sent
            // as "12.50".
            dic_data.Add("trans_amt", UnionPayParm.SaleMoney.ToString("0.00")); //金额（元）只允许传入小数点前9位，小数点后两位，如0.01或1234567.01
            dic_data.Add("auth_code", authCode);
            dic_data.Add("goods_desc", "单号:" + kh_orderid);
            dic_data.Add("ip_addr", Client_ip); //IP地址
            // The order number is stored before sending, so that after a 0 result Pay_Search can
            // query it as order_id.
            payparm.OrderNo = kh_orderid;
            payparm.PayType = NumPayType.Pay;

            string result;
            // Only a transport failure containing PC_ERR_TIMEOUT returns 0 for polling; any other
            // failure is final.
            if (!SendHttpRequest(url_pay, dic_data, out result))
            {
                if (result.Contains("PC_ERR_TIMEOUT"))
                {
                    return 0; //支付状态不确定，需发起查询接口，到确定交易状态成功或失败为止
                }
                else
                {
                    UnionPayParm.msg = "支付请求异常:" + result;
                    return -1;
                }
            }

            //返回数据处理
            JObject jObject = (JObject)JsonConvert.DeserializeObject(result);
            //成功返回000000
            string resp_code = jObject["resp_code"].ToString();
            // resp_code alone decides the outcome. 000000 is success with data.party_order_id kept
            // in CardNo, 000001 is still processing and returns 0, and anything else fails with
            // resp_desc.
            if (resp_code == "000000")
            {
                // data is parsed again from its text, which works whether it arrives as a nested
                // object or as a JSON string.
                jObject = (JObject)JsonConvert.DeserializeObject(jObject["data"].ToString());      //data节点里面的
                UnionPayParm.msg = "交易成功";
                UnionPayParm.CardNo = jObject["party_order_id"].ToString();
                Km_Log.WriteLog("Pay_Detail 交易成功！", "", null);
                return 1; //交易成功，0：交易中，需确认结果，继续调查询接口；-1：交易失败
            }
            else if (resp_code == "000001")
            {
                return 0;
            }
            else
            {
                UnionPayParm.msg = "交易失败" + jObject["resp_desc"]?.ToString();
                Km_Log.WriteLog("Pay_Detail 交易失败！" + UnionPayParm.msg, "", null);
                return -1;
            }
        }
        #endregion 扫码支付 Pay_Detail


        #region 扫码查单 Pay_Search
        /// <summary>
        /// Queries payment order payparm.OrderNo with order_type P, using the cust_id and device_id
        /// left by Pay_Detail's CheckUserSetting call on this instance. A transport failure returns
        /// 0 so polling continues.
        /// </summary>
        public override int Pay_Search(PayParameter payparm)
        {
            Dictionary<string, string> dic_data = new Dictionary<string, string>();
            dic_data.Add("cust_id", cust_id);//商户号
            dic_data.Add("device_id", device_id);
            dic_data.Add("order_type", "P");//交易类型 P支付订单 R退款订单
            dic_data.Add("order_id", payparm.OrderNo);//商户订单号
            string result;
            if (!SendHttpRequest(url_paySearch, dic_data, out result))
            {
                return 0;
            }
            //返回数据处理
            JObject jObject = (JObject)JsonConvert.DeserializeObject(result);
            //成功返回000000
            string resp_code = jObject["resp_code"].ToString();
            if (resp_code == "000000")
            {
                jObject = (JObject)JsonConvert.DeserializeObject(jObject["data"].ToString());      //data节点里面的
                string trans_stat = jObject["trans_stat"].ToString();          //订单状态 初始化I 支付成功S  处理中P  支付失败F
                // trans_stat S succeeds and F fails. Every other value, including the initial and
                // processing states, returns 0 so the caller keeps polling.
                if (trans_stat == "S")
                {
                    UnionPayParm.msg = "交易成功";
                    UnionPayParm.CardNo = jObject["party_order_id"].ToString();
                    Km_Log.WriteLog("Pay_Search 交易成功！", "", null);
                    return 1; //交易成功，0：交易中，需确认结果，继续调查询接口；-1：交易失败
                }
                else if (trans_stat == "F")
                {
                    UnionPayParm.msg = "交易失败";
                    Km_Log.WriteLog("Pay_Search 交易失败！状态为支付失败", "", null);
                    return -1;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                // A non-000000 resp_code on a query is a final failure, not a reason to poll
                // again.
                UnionPayParm.msg = "交易失败" + jObject["resp_desc"]?.ToString();
                Km_Log.WriteLog("Pay_Search 交易失败！" + UnionPayParm.msg, "", null);
                return -1;
            }
        }
        #endregion 扫码查单 Pay_Search


        #region 扫码退款 Return_Detail
        //退款；出现“系统异常”需要查单时，一直调用查单接口；其他正常返回处理
        public override int Return_Detail(PayParameter payparm)
        {            
            // The dialog input is sent as party_order_id, identifying the payment being refunded,
            // and the full SaleMoney is refunded. A new order number is made for the refund
            // itself.
            if (!CheckUserSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }
            var frm = new Km_UnionPayAll.Km_UnionPaywayInfo("N");
            frm.ShowDialog();
            string transOrder = frm.Returns.Trim();
            if (transOrder == "")
            {
                UnionPayParm.msg = "取消退货操作！";
                return -1;
            }
            string kh_orderid = NewPayOrderNo(0); //生成新的订单号
            string oper_user_id = UnionPayParm.OperNo; //操作员编号必传
            if (string.IsNullOrEmpty(oper_user_id))
            {
                oper_user_id = "9001"; //如果用户号为空，临时传9001
            }
            Dictionary<string, string> dic_data = new Dictionary<string, string>();
            dic_data.Add("api_version", "20");
            dic_data.Add("cust_id", cust_id);
            dic_data.Add("order_id", kh_orderid);
            dic_data.Add("party_order_id", transOrder);
            dic_data.Add("device_id", device_id);
            dic_data.Add("oper_user_id", oper_user_id);
            dic_data.Add("refund_amt", UnionPayParm.SaleMoney.ToString("0.00"));//金额（元）只允许传入小数点前9位，小数点后两位，如0.01或1234567.01
            dic_data.Add("ip_addr", Client_ip); //IP地址

            // OrderNo becomes the refund order number, which Return_Search later sends as
            // order_id.
            payparm.OrderNo = kh_orderid;
            payparm.PayType = NumPayType.Return;
            string result;
            if (!SendHttpRequest(url_return, dic_data, out result))
            {
                if (result.Contains("PC_ERR_TIMEOUT"))
                {
                    return 0; //支付状态不确定，需发起查询接口，到确定交易状态成功或失败为止
                }
                else
                {
                    UnionPayParm.msg = "退款请求异常:" + result;
                    return -1;
                }
            }
            //返回数据处理
            JObject jObject = (JObject)JsonConvert.DeserializeObject(result);
            //成功返回000000
            string resp_code = jObject["resp_code"].ToString();
            // Uses the same mapping as Pay_Detail: 000000 succeeds, 000001 returns 0 for polling,
            // and any other code fails.
            if (resp_code == "000000")
            {
                jObject = (JObject)JsonConvert.DeserializeObject(jObject["data"].ToString());      //data节点里面的
                UnionPayParm.msg = "退款成功";
                UnionPayParm.CardNo = jObject["party_order_id"].ToString();
                Km_Log.WriteLog("Return_Detail 退款成功！", "", null);
                return 1; //交易成功，0：交易中，需确认结果，继续调查询接口；-1：交易失败
            }
            else if (resp_code == "000001")
            {
                return 0;
            }
            else
            {
                UnionPayParm.msg = "退款失败" + jObject["resp_desc"]?.ToString();
                Km_Log.WriteLog("Return_Detail 交易失败！" + UnionPayParm.msg, "", null);
                return -1;
            }
        }
        #endregion 扫码退款 Return_Detail


        #region 扫码退款查单 Return_Search
        /// <summary>
        /// Queries with order_type R, using order_id from payparm.OrderNo and party_order_id from
        /// payparm.ext1. Transport failure and any state other than S or F return 0.
        /// </summary>
        public override int Return_Search(PayParameter payparm)
        {
            Dictionary<string, string> dic_data = new Dictionary<string, string>();
            dic_data.Add("cust_id", cust_id);
            dic_data.Add("device_id", device_id);
            dic_data.Add("order_type", "R");//交易类型 P支付订单 R退款订单
            dic_data.Add("order_id", payparm.OrderNo);//商户订单号
            dic_data.Add("party_order_id", payparm.ext1);//原交易订单号
            string result;
            if (!SendHttpRequest(url_paySearch, dic_data, out result))
            {
                return 0;
            }
            //返回数据处理
            JObject jObject = (JObject)JsonConvert.DeserializeObject(result);
            //成功返回000000
            string resp_code = jObject["resp_code"].ToString();
            if (resp_code == "000000")
            {
                jObject = (JObject)JsonConvert.DeserializeObject(jObject["data"].ToString());      //data节点里面的
                string trans_stat = jObject["trans_stat"].ToString();          //订单状态 成功S  失败F  其他为处理中
                if (trans_stat == "S")
                {
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = jObject["party_order_id"].ToString();
                    Km_Log.WriteLog("Return_Search 交易成功！", "", null);
                    return 1; //交易成功，0：交易中，需确认结果，继续调查询接口；-1：交易失败
                }
                else if (trans_stat == "F")
                {
                    UnionPayParm.msg = "退款失败";
                    Km_Log.WriteLog("Return_Search 交易失败！状态为退款失败", "", null);
                    return -1;
                }
                else return 0;
            }
            else
            {
                UnionPayParm.msg = "退款失败" + jObject["resp_desc"]?.ToString();
                Km_Log.WriteLog("Return_Search 交易失败！" + UnionPayParm.msg, "", null);
                return -1;
            }
        }
        #endregion 扫码退款查单 Return_Search



        #region HTTP请求处理

        /// <summary>
        /// http请求接口处理
        /// </summary>
        /// <param name="url"></param>
        /// <param name="dic_data"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        private bool SendHttpRequest(string url, Dictionary<string, string> dic_data, out string result)
        {
            // With hlm_url set to a host H, a payment posts to H followed by
            // /api/mcsproxypay/v1/bizscan/. With the key unset, the constant's own text before
            // /api/ is kept. The ini file is read on each request, so a changed hlm_url applies
            // immediately.
            int api = url.IndexOf("/api/");
            url = new Km_IniFile(IniFileStr).ReadString("UNIONPAY", "hlm_url", url.Substring(0, api)) + url.Substring(api); //接口域名（默认上面的域名）
            // The signature covers a key-sorted copy of the parameters, while data carries them as
            // a JSON string in the order they were added.
            string sign = CreateSign(dic_data);
            Dictionary<string, object> dic_2 = new Dictionary<string, object>();
            dic_2.Add("data", Json.ToJson(dic_data));
            dic_2.Add("sign", sign);
            dic_2.Add("sign_type", "RSA2");//签名方式
            // source_num must already be loaded by CheckUserSetting, since this method does not
            // read it itself.
            dic_2.Add("source_num", source_num); //渠道来源
            return CommonHelper.HttpByC("POST", url, "application/json", 20000, Json.ToJson(dic_2), out result);
        }

        /// <summary>
        /// 生成签名数据
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        private string CreateSign(Dictionary<string, string> dic)
        {
            //ASII排序
            dic = dic.OrderBy(o => o.Key).ToDictionary(o => o.Key, p => p.Value);
            // Serializes the key-sorted copy to JSON and signs that text with sign_key through
            // RSAHelperB.CreateSignRSA2.
            return RSAHelperB.CreateSignRSA2(sign_key, Json.ToJson(dic));
        }
        #endregion HTTP请求处理


        #region 检查用户配置是否完整
        /// <summary>
        /// 检查用户配置设置
        /// </summary>
        private bool CheckUserSetting()
        {
            // Reloads the settings on each call. source_num, shop_id, cust_id and sign_key are
            // required; if any is empty, the settings dialog opens and false is returned, and the
            // operation is not retried.
            Km_IniFile IniUnionpay = new Km_IniFile(IniFileStr);
            source_num = IniUnionpay.ReadString("UNIONPAY", "hlm_sourcenum", "");
            cust_id = IniUnionpay.ReadString("UNIONPAY", "hlm_custid", "");
            sign_key = IniUnionpay.ReadString("UNIONPAY", "hlm_signkey", "");
            shop_id = IniUnionpay.ReadString("UNIONPAY", "hlm_shopid", "");

            //没有配置完成
            if ((string.IsNullOrEmpty(source_num)) || (string.IsNullOrEmpty(shop_id)) || (string.IsNullOrEmpty(cust_id)) || (string.IsNullOrEmpty(sign_key)))
            {
                var frm = new Km_UnionPayAll.Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                frm.ShowDialog();
                return false;
            }

            //获取终端ID，如果终端为空，首先要新注册获取终端id,这里终端编号是唯一的 方便以后查单等
            device_id = IniUnionpay.ReadString("UNIONPAY", "hlm_deviceid", "");
            if (string.IsNullOrEmpty(device_id))
            {
                string RetMsg;
                //需要先绑定获取设备id
                if (!BindDevice(out RetMsg))
                {
                    // On failure the reason is written to the log and false is returned, so the
                    // caller shows its general configure-and-retry message.
                    Km_Log.WriteLog("注册终端失败:" + RetMsg, "", null);
                    return false;
                }
                // The returned id is written back to hlm_deviceid, so later runs read the stored
                // id and skip registration.
                IniUnionpay.WriteString("UNIONPAY", "hlm_deviceid", RetMsg);
                device_id = RetMsg;
            }
            return true;
        }

        /// <summary>
        /// 终端注册
        /// </summary>
        /// <param name="Msg"></param>
        /// <returns></returns>
        private bool BindDevice(out string Msg)
        {
            // Msg carries either the new device id or the failure text. A random 10-character id
            // is proposed, but on success the id reported in the response data is what gets
            // returned.
            Msg = RandomStr(10); //自动生成终端号

            Dictionary<string, string> dic_data = new Dictionary<string, string>();
            dic_data.Add("device_id", Msg);//设备id
            dic_data.Add("device_name", "科脉收银终端"); //可以自己命明
            dic_data.Add("shop_id", shop_id); //设备绑定的门店ID


            string result;
            if (!SendHttpRequest(url_bind, dic_data, out result))
            {
                // The transport failure text is returned as Msg so the caller can log it.
                Msg = result;
                return false;
            }
            //返回数据处理
            JObject jObject = (JObject)JsonConvert.DeserializeObject(result);
            //成功返回000000
            string resp_code = jObject["resp_code"].ToString();
            if (resp_code == "000000")
            {
                jObject = (JObject)JsonConvert.DeserializeObject(jObject["data"].ToString());      //data节点里面的
                Msg = jObject["device_id"].ToString();
                return true;
            }
            else
            {
                // resp_desc is returned as the error text.
                Msg = jObject["resp_desc"].ToString();
                return false;
            }
        }

        #endregion 检查用户配置是否完整

    }
}
