/*
 * Drives a second scan-to-pay gateway whose JSON requests are signed with MD5withRSA using a
 * private key kept in kmjxc.ini. Pay_Detail and Return_Detail first call CheckSetting, which loads
 * the settings into instance fields. They then build a service request, store its request number
 * and type in payparm, and send it through DoPost, which signs and posts it. Pay_Search and
 * Return_Search post queries using those fields and payparm.OrderNo. Each method returns 1 on
 * success, -1 on failure with UnionPayParm.msg set, and 0 when the post fails or the gateway
 * reports R or I.
 */
using talmenex.Helper;
using static talmenex.Km_UnionCommon;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;


namespace talmenex.Km_UnionPayAll
{
    public class Km_Unionpayhyzf : Km_UnionPayClass
    {
        public static string UnionType = "HYZF:鸿蕴支付接口5*Km_Unionpayhyzf";

        public Km_Unionpayhyzf()
        {
            // These are parallel arrays handed to the settings dialog, so index i in each
            // describes the same setting. The str_ini keys are exactly the keys CheckSetting
            // reads.
            str_name = new string[] { "接口地址", "商户号", "代理机构编号", "支付标识号", "签名密钥" };
            str_ini = new string[] { "hyzf_url", "hyzf_partnerId", "hyzf_instId", "hyzf_instCode", "hyzf_key" };
            str_Desc = new string[] { "请填写支付接口域名，如http://pay.fyinformation.cn", "请填写支付方提供的商户号", "请填写支付方提供的代理机构编号", "请填写支付方提供的支付标识号(如:SWFTPAY)", "请填写支付方提供的签名密钥" };
            funType = "5";
        }
        /// <summary>
        /// These fields are assigned only in CheckSetting. The search methods read them without
        /// calling it, so they depend on an earlier Pay_Detail or Return_Detail on the same
        /// instance having loaded them.
        /// </summary>
        private string urlBase = "";
        private string partnerId = "";
        private string instId = "";
        /// <summary>
        /// Holds the Base64 text of the private key, which CreateSign decodes on every request.
        /// </summary>
        private string rsaKey = "";
        private string instCode = "";

        private readonly string IniFileStr = System.Windows.Forms.Application.StartupPath + "\\kmjxc.ini";

        /// <summary>
        /// Returns true only when all five settings are non-empty. A blank URL or payment code gets
        /// a default that is written back to the ini, so only the partner, agency and key settings
        /// can force the dialog. The method returns false even after the dialog closes, so the
        /// operator must retry. For example, an empty ini gets both defaults saved, finds partnerId
        /// empty, shows the dialog and returns false.
        /// </summary>
        private bool CheckSetting()
        {
            Vallanor.Common.Km_IniFile ini = new Vallanor.Common.Km_IniFile(IniFileStr);
            urlBase = ini.ReadString("UNIONPAY", "hyzf_url", "");
            partnerId = ini.ReadString("UNIONPAY", "hyzf_partnerId", "");
            instId = ini.ReadString("UNIONPAY", "hyzf_instId", "");
            instCode = ini.ReadString("UNIONPAY", "hyzf_instCode", "");
            rsaKey = ini.ReadString("UNIONPAY", "hyzf_key", "");

            if (urlBase == "")
            {
                urlBase = "http://pay.fyinformation.cn";
                ini.WriteString("UNIONPAY", "hyzf_url", urlBase);
            }
            if (instCode == "")
            {
                instCode = "SWFTPAY";
                ini.WriteString("UNIONPAY", "hyzf_instCode", instCode);
            }
            if (string.IsNullOrEmpty(urlBase) || string.IsNullOrEmpty(partnerId) || string.IsNullOrEmpty(instId) || string.IsNullOrEmpty(instCode) || string.IsNullOrEmpty(rsaKey))  //初始没有配置参数的时候
            {
                Km_UnionPayMsgInfo km_unionpaymsg = new Km_UnionPayMsgInfo(UnionPayParm, IniFileStr, str_name, str_ini, "", str_Desc);
                km_unionpaymsg.ShowDialog();
                return false;
            }
            return true;
        }


        public override int Pay_Detail(PayParameter payparm)
        {
            if (!CheckSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后再试！";
                return -1;
            }

            string authCode = "";
            // A code already captured in km_payfun.UnionParm.AuthCode is used as it is. Only when
            // that is empty does the scan dialog ask the cashier, and the answer is trimmed.
            if (!string.IsNullOrEmpty(km_payfun.UnionParm.AuthCode))
            {
                authCode = km_payfun.UnionParm.AuthCode;
            }
            else
            {
                Km_UnionPaywayInfo unionwayinfo = new Km_UnionPaywayInfo("N");
                unionwayinfo.ShowDialog();
                authCode = unionwayinfo.Returns.Trim();
            }
            if (authCode == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }
            //请求数据
            string orderNo = NewPayOrderNo(0);
            List<Dictionary<string, object>> goodslist = new List<Dictionary<string, object>>();
            // When item data is present, ItemNo, ItemName, SaleQty and SalePrice are
            // comma-separated lists matched by position. For example, ItemNo "A,B", SaleQty "2,1"
            // and SalePrice "3.5,10" give two goods: count 2 at 3.5 and count 1 at 10. The other
            // lists need at least as many entries as ItemNo, and quantities and prices must parse,
            // or the exception propagates out of this method.
            if (UnionPayParm.ItemNo != "")
            {
                string[] itemno = UnionPayParm.ItemNo.Split(',');
                string[] itemname = UnionPayParm.ItemName.Split(',');
                string[] qty = UnionPayParm.SaleQty.Split(',');
                string[] saleprice = UnionPayParm.SalePrice.Split(',');
                for (int i = 0; i < itemno.Length; i++)
                {
                    Dictionary<string, object> goods = new Dictionary<string, object>()
                    {
                        {"count",Convert.ToInt32(qty[i])},
                        {"goods_code",itemno[i]},
                        {"goods_name",itemname[i]},
                        {"goods_price",double.Parse( saleprice[i])},
                    };
                    goodslist.Add(goods);
                }
            }
            else
            {
                // Without item data, a single placeholder good carries the whole SaleMoney with
                // count 1.
                Dictionary<string, object> goods = new Dictionary<string, object>()
                    {
                        {"count",1},
                        {"goods_code","999999999"},
                        {"goods_name","标准商品"},
                        {"goods_price", UnionPayParm.SaleMoney},
                    };
                goodslist.Add(goods);
            }
            // CreateSign sorts the keys ordinally before signing, so the order in which they are
            // written here does not affect the signature.
            Dictionary<string, object> data = new Dictionary<string, object>()
            {
                {"service","unified_pay"},
                 {"version","1.0"},
                {"partner_id",partnerId},
                {"_input_charset","UTF-8"},
                {"sign_type", "RSA" },
                {"request_no",orderNo },
                { "auth_code",authCode},
                {"amount",UnionPayParm.SaleMoney.ToString() },
                {"instcode",instCode},
                {"inst_id",instId},
                {"body","单号:"+orderNo},
                { "goods",goodslist}
            };
            // The order number and type are stored before posting. Even a failed post, which
            // returns 0, leaves payparm ready for Pay_Search to query this request_no.
            payparm.OrderNo = orderNo;
            payparm.PayType = NumPayType.Pay;
            string result;
            // A false from DoPost means the HTTP call did not complete and the outcome is unknown.
            // Returning 0 asks the caller to poll rather than fail the sale.
            if (!DoPost(urlBase + "/api/fy/gateway/unifiedPayment/createPay", data, out result))
            {
                return 0;
            }
            JObject obj = JsonConvert.DeserializeObject<JObject>(result);
            // The envelope's success field must read "true" in any letter case. A missing field
            // counts as failure.
            if (obj["success"] == null || obj["success"].ToString().ToLower() != "true")
            {
                UnionPayParm.msg = ("支付失败！" + obj["msg"]?.ToString());
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
            if (obj["data"]["payStatus"] != null)
            {
                string payStatus = obj["data"]["payStatus"].ToString();
                if (payStatus == "S" && obj["data"]["result"].ToString().ToLower() == "true")
                {
                    UnionPayParm.CardNo = (obj["data"]["tradeNo"].ToString());
                    UnionPayParm.msg = ("支付成功！");
                    return 1;
                }
                else if (payStatus == "R" || payStatus == "I")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = ("支付失败！");
                    if (obj["data"]["errorMessage"] != null)
                    {
                        UnionPayParm.msg += obj["data"]["errorMessage"].ToString();
                    }
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = ("支付失败！" + obj["data"]["resultMessage"]?.ToString()); //接口返回成功，，但是支付失败的情况
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
        }

        public override int Pay_Search(PayParameter payparm)
        {
            // Queries by the request_no that Pay_Detail stored in payparm.OrderNo. A fresh
            // dictionary is built on every call because DoPost adds sign to the one it receives.
            Dictionary<string, object> data = new Dictionary<string, object>()
            {
                {"service","unified_pay_query"},
                 {"version","1.0"},
                {"partner_id",partnerId},
                {"_input_charset","UTF-8"},
                {"sign_type", "RSA" },
                {"request_no",payparm.OrderNo },
            };
            string result;
            if (!DoPost(urlBase + "/api/fy/gateway/query/payResult", data, out result))
            {
                return 0;
            }
            JObject obj = JsonConvert.DeserializeObject<JObject>(result);
            if (obj["success"] == null || obj["success"].ToString().ToLower() != "true")
            {
                UnionPayParm.msg = ("支付失败！" + obj["msg"].ToString());
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
            if (obj["data"]["payStatus"] != null)
            {
                string payStatus = obj["data"]["payStatus"].ToString();
                if (payStatus == "S" && obj["data"]["result"].ToString().ToLower() == "true")
                {
                    UnionPayParm.CardNo = (obj["data"]["tradeNo"].ToString());
                    UnionPayParm.msg = ("支付成功！");
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return 1;
                }
                else if (payStatus == "R" || payStatus == "I")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = ("支付失败！");
                    if (obj["data"]["errorMessage"] != null)
                    {
                        UnionPayParm.msg += obj["data"]["errorMessage"].ToString();
                    }
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = ("支付失败！" + obj["data"]["resultMessage"]?.ToString());
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
        }

        public override int Return_Detail(PayParameter payparm)
        {
            if (!CheckSetting())
            {
                UnionPayParm.msg = "请在接口配置完成后再试！";
                return -1;
            }
            // Mode "N" here asks for the original order's trade number, which is sent as
            // orig_outer_trade_no. refund_amount is the current SaleMoney.
            Km_UnionPaywayInfo unionwayinfo = new Km_UnionPaywayInfo("N");
            unionwayinfo.ShowDialog();
            string Returns = unionwayinfo.Returns.Trim();
            if (Returns == "")
            {
                UnionPayParm.msg = "取消退款操作！";
                return -1;
            }
            //请求数据
            string orderNo = NewPayOrderNo(0);
            Dictionary<string, object> data = new Dictionary<string, object>()
            {
                {"service","unified_refund_pay"},
                 {"version","1.0"},
                {"partner_id",partnerId},
                {"_input_charset","UTF-8"},
                {"sign_type", "RSA" },
                {"request_no",orderNo },
                {"refund_amount", UnionPayParm.SaleMoney.ToString()},
                {"orig_outer_trade_no",Returns }
            };
            // The new orderNo is the refund's own request_no. It is stored with PayType Return so
            // that Return_Search can look the refund up.
            payparm.OrderNo = orderNo;
            payparm.PayType = NumPayType.Return;
            string result;
            if (!DoPost(urlBase + "/api/fy/gateway/unifiedPayment/refund", data, out result))
            {
                return 0;
            }
            JObject obj = JsonConvert.DeserializeObject<JObject>(result);
            if (obj["success"] == null || obj["success"].ToString().ToLower() != "true")
            {
                UnionPayParm.msg = ("退款失败！" + obj["msg"].ToString());
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
            if (obj["data"]["payStatus"] != null)
            {
                string payStatus = obj["data"]["payStatus"].ToString();
                if (payStatus == "S" && obj["data"]["result"].ToString().ToLower() == "true")
                {
                    // On success CardNo gets the local refund request number, not a number issued
                    // by the gateway.
                    UnionPayParm.CardNo = payparm.OrderNo;
                    UnionPayParm.msg = ("退款成功！");
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return 1;
                }
                else if (payStatus == "R" || payStatus == "I")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = ("退款失败！" + obj["data"]["errorMessage"]?.ToString());
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = ("退款失败！" + obj["data"]["resultMessage"]?.ToString());
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
        }

        public override int Return_Search(PayParameter payparm)
        {
            // The refund query identifies the refund by refun_request_no, which is set to the
            // request_no Return_Detail stored in payparm.OrderNo.
            Dictionary<string, object> data = new Dictionary<string, object>()
            {
                {"service","unified_refpay_query"},
                 {"version","1.0"},
                {"partner_id",partnerId},
                {"_input_charset","UTF-8"},
                {"sign_type", "RSA" },
                {"refun_request_no",payparm.OrderNo }
            };
            string result;
            if (!DoPost(urlBase + "/api/fy/gateway/query/refunPayResult", data, out result))
            {
                return 0;
            }
            JObject obj = JsonConvert.DeserializeObject<JObject>(result);
            if (obj["success"] == null || obj["success"].ToString().ToLower() != "true")
            {
                UnionPayParm.msg = ("退款失败！" + obj["msg"].ToString());
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
            if (obj["data"]["payStatus"] != null)
            {
                string payStatus = obj["data"]["payStatus"].ToString();
                if (payStatus == "S" && obj["data"]["result"].ToString().ToLower() == "true")
                {
                    UnionPayParm.CardNo = payparm.OrderNo;
                    UnionPayParm.msg = ("退款成功！");
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return 1;
                }
                else if (payStatus == "R" || payStatus == "I")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = ("退款失败！" + obj["data"]["errorMessage"]?.ToString());
                    Km_Log.WriteLog(UnionPayParm.msg);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = ("支付失败！" + obj["data"]["resultMessage"]?.ToString()); //接口返回成功，，但是支付失败的情况
                Km_Log.WriteLog(UnionPayParm.msg);
                return -1;
            }
        }

        /// <summary>
        /// DoPost signs first and then adds the signature, so sign is never part of its own input.
        /// It modifies the caller's dictionary, so passing the same dictionary twice makes
        /// Dictionary.Add throw on the duplicate sign key. It returns true only when HttpByC
        /// reports success, and the response body comes back in result.
        /// </summary>
        private bool DoPost(string url, Dictionary<string, object> dic, out string result)
        {
            var sign = CreateSign(dic);
            dic.Add("sign", sign);
            if (!CommonHelper.HttpByC("POST", url, "application/json", 20000, Json.ToJson(dic), out result))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// 生成签名
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        private string CreateSign(IDictionary parameter)
        {
            try
            {
                StringBuilder stringBuilder = new StringBuilder();
                ArrayList arrayList = new ArrayList(parameter.Keys);
                arrayList.Sort(StringComparer.Ordinal);
                foreach (string str in arrayList)
                {
                    string value = "";
                    // The goods list is the only non-string value, so it is serialized to JSON
                    // text before being joined.
                    if (str == "goods")
                    {
                        value = Json.ToJson(parameter[str]);
                    }
                    else
                    {
                        // Every other value must already be a string. A non-string value makes
                        // this cast throw, and the whole signature comes back empty.
                        value = (string)parameter[str];
                    }
                    stringBuilder.Append(str + "=" + value.Trim() + "&");
                }
                // TrimEnd drops the separator left after the last pair.
                byte[] bytes = Encoding.UTF8.GetBytes(stringBuilder.ToString().TrimEnd('&'));
                ISigner signer = SignerUtilities.GetSigner("MD5withRSA");
                signer.Init(true, CreateKEY(rsaKey));
                signer.BlockUpdate(bytes, 0, bytes.Length);
                string sign = Convert.ToBase64String(signer.GenerateSignature());
                Km_Log.WriteLog("签名后:" + sign);
                return sign;
            }
            catch (Exception ex)
            {
                Km_Log.WriteLog("签名异常:" + ex.Message);
                return "";
            }
        }
        /// <summary>
        /// Decodes the Base64 key text and passes the DER bytes to BouncyCastle's
        /// PrivateKeyFactory. Invalid Base64 throws FormatException, which the catch in CreateSign
        /// turns into an empty signature.
        /// </summary>
        private static AsymmetricKeyParameter CreateKEY(string key)
        {
            return PrivateKeyFactory.CreateKey(Convert.FromBase64String(key));
        }
    }
}
