/*
 * Connects the checkout to an HTTP JSON payment gateway for four operations: sale, sale query,
 * refund and refund query. Each operation builds a dictionary from merchant settings, which
 * CheckUserSetting loads from kmjxc.ini into shared private fields. It posts the dictionary to a
 * path under BaseUrl with a 10-second timeout and maps the reply to 1 (success), 0 (pending or no
 * reply) or -1 (failure), putting the text in UnionPayParm.msg. Pay_Detail and Return_Detail save
 * a new client order number in payparm.OrderNo, and the query methods send it back as ClintNo. A
 * success reply only counts when Decrypt(AesData) equals its PacketTime.
 */
using Vallanor.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace talmenex.Km_UnionPayAll
{
    /// <summary>
    /// 晟太
    /// </summary>
    public class Km_UnionPayst1 : Km_UnionPayClass
    {
        /// <summary>
        /// The '5' here is the same value the constructor assigns to funType; the pieces are joined
        /// into one string at type initialisation.
        /// </summary>
        public static string UnionType = "ST1:晟太支付接口" + '5' + "*Km_UnionPayst1";

        public Km_UnionPayst1()
        {
            // These three arrays are parallel. Entry i of str_name is the label, str_ini the ini
            // key under UNIONPAY, and str_Desc the help text. CheckUserSetting reads the same five
            // keys, so adding a setting means extending all three arrays and that method.
            this.str_name = new string[] { "接口地址", "商户号", "门店编号", "POS机编号", "密钥" };
            this.str_ini = new string[] { "st1_url", "st1_MchId", "st1_StoreId", "st1_PosId", "st1_Key" };
            this.str_Desc = new string[] { "请填写支付方提供的接口地址，如:https://pay.shouqianyun.com:10020", "请填写支付方提供的商户号", "请填写支付方商户的门店编号(数字0-99)", "请填写POS机编号（数字0-999）",
            "请填写支付方提供的签名密钥" };
            this.funType = "5";
        }

        #region 参数
        /// <summary>
        /// Endpoint root. Each method appends a path such as "/STPayV2_Pay", so a trailing slash
        /// here would produce a double slash in the request URL.
        /// </summary>
        private string BaseUrl = "";
        /// <summary>
        /// 商户号。由银联或合作机构分配的商户号。
        /// </summary>
        private string MchId = "";
        /// <summary>
        /// 门店编号。由银联或合作机构分配的商户门店编号。范围是0至99的数字。
        /// </summary>
        private string StoreId = "";
        /// <summary>
        /// POS机编号。由银联或合作机构约定，用以区分同一门店下不同POS机。范围是0至999的数字。
        /// </summary>
        private string PosId = "";
        /// <summary>
        /// 签名密钥。由银联或合作机构提供。
        /// </summary>
        private string SignKey = "";
        #endregion

        #region 检测参数是否为空
        /// <summary>
        /// Rereads all five settings on every call, so edits to the ini file take effect on the
        /// next sale or refund without restarting.
        /// </summary>
        private bool CheckUserSetting()
        {
            string iniphth = Application.StartupPath + "\\kmjxc.ini";
            Km_IniFile ini = new Km_IniFile(iniphth);
            this.BaseUrl = ini.ReadString("UNIONPAY", "st1_url", "");
            this.MchId = ini.ReadString("UNIONPAY", "st1_MchId", "");
            this.StoreId = ini.ReadString("UNIONPAY", "st1_StoreId", "");
            this.PosId = ini.ReadString("UNIONPAY", "st1_PosId", "");
            this.SignKey = ini.ReadString("UNIONPAY", "st1_Key", "");

            //默认地址
            if (this.BaseUrl == "")
            {
                // Writes the default back to the ini so the configuration dialog shows it. Because
                // BaseUrl can no longer be empty after this, the check below in effect tests only
                // the other four values.
                this.BaseUrl = "https://pay.shouqianyun.com:10020";
                ini.WriteString("UNIONPAY", "st1_url", this.BaseUrl);
            }

            if (string.IsNullOrEmpty(BaseUrl) || string.IsNullOrEmpty(MchId) || string.IsNullOrEmpty(StoreId) || string.IsNullOrEmpty(PosId) || string.IsNullOrEmpty(SignKey))
            {
                Km_UnionPayMsgInfo msginfo = new Km_UnionPayMsgInfo(UnionPayParm, iniphth, str_name, str_ini, "", str_Desc);
                // The dialog is modal. The method still returns false after the user fills it in,
                // so the current operation aborts and the operator has to start it again.
                msginfo.ShowDialog();
                UnionPayParm.msg = "请在接口配置完成后重试";
                return false;
            }
            return true;
        }
        #endregion

        #region 消费下单
        /// <summary>
        /// 消费下单
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Detail(PayParameter payparm)
        {
            // Settings must be loaded here, before the fields below are used. On failure
            // UnionPayParm.msg already holds the retry message.
            if (CheckUserSetting() == false)
            {
                return -1;
            }

            //获取付款码
            talmenex.Km_UnionPayAll.Km_UnionPaywayInfo payinfo = new Km_UnionPayAll.Km_UnionPaywayInfo("N");
            payinfo.ShowDialog();
            // An empty or whitespace-only entry is treated as the operator cancelling the sale.
            string auth_code = payinfo.Returns.Trim();

            if (auth_code == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }
            UnionPayParm.PayMemo = GetPayWay(auth_code);

            string out_trade_no = NewPayOrderNo(0);

            Dictionary<string, object> dic = new System.Collections.Generic.Dictionary<string, object>();
            dic.Add("MchId", MchId);
            // StoreId and PosId are sent as JSON numbers. int.Parse throws FormatException if the
            // ini holds non-numeric text, for example "A1".
            dic.Add("StoreId", int.Parse(StoreId));
            dic.Add("PosId", int.Parse(PosId));
            dic.Add("OperId", GetOperId(UnionPayParm.OperNo));
            dic.Add("ProductName", "科脉收银软件");
            // For a sale, AesData carries the encrypted payment code itself rather than a
            // timestamp.
            dic.Add("AesData", Encrypt(auth_code));
            dic.Add("Amount", UnionPayParm.SaleMoney);
            // The same generated number is used as both the client order number and the order
            // title.
            dic.Add("ClintNo", out_trade_no);
            dic.Add("OrderTitle", out_trade_no);
            dic.Add("ClientIp", Client_ip);
            //组装商品
            if (UnionPayParm.ItemNo != "")
            {
                List<Dictionary<string, string>> goods_detail = new List<Dictionary<string, string>>();
                // The four comma-separated lists are read in parallel by index. For example,
                // ItemNo "A1,B2", ItemName "Tea,Milk", SaleQty "1,2" and SalePrice "3.5,4" give
                // two goods entries. A list with fewer entries than ItemNo throws
                // IndexOutOfRangeException.
                string[] arritem_no = UnionPayParm.ItemNo.Split(',');
                string[] arritem_name = UnionPayParm.ItemName.Split(',');
                string[] arrSaleQty = UnionPayParm.SaleQty.Split(',');
                string[] arrSalePrice = UnionPayParm.SalePrice.Split(',');
                for (int i = 0; i < arritem_no.Length; i++)
                {
                    Dictionary<string, string> d_item = new Dictionary<string, string>();
                    d_item.Add("goods_id", arritem_no[i]);
                    d_item.Add("goods_name", arritem_name[i]);
                    d_item.Add("quantity", arrSaleQty[i]);
                    d_item.Add("price", arrSalePrice[i]);
                    goods_detail.Add(d_item);
                }
                dic.Add("goods_detail", goods_detail);
            }

            // Set before the POST so that, if the result is 0, a later Pay_Search can ask about
            // the same ClintNo.
            payparm.OrderNo = out_trade_no;
            payparm.PayType = NumPayType.Pay;

            string jsonResult = "";
            // A false result from the HTTP call returns 0 rather than -1. The outcome is unknown,
            // and the caller can follow up with a query instead of treating the sale as failed.
            bool ss = talmenex.Helper.CommonHelper.HttpByC("POST", BaseUrl + "/STPayV2_Pay", "application/json", 10000, Json.ToJson(dic), out jsonResult);
            if (ss == false)
            {
                return 0;
            }
            JObject jsonObj = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(jsonResult);
            // Code is compared as lowercased text, so a JSON boolean true (printed "True") and the
            // string "true" both pass.
            if (jsonObj["Code"].ToString().ToLower() == "true")
            {
                // OrderStatus "0" means paid, "1" means still in progress (returns 0), and any
                // other value is a failure. A paid reply is accepted only after its AesData
                // decrypts to exactly its PacketTime, which ties the reply to the configured key.
                if (jsonObj["OrderStatus"].ToString() == "0")
                {
                    //验证签名
                    if (Decrypt(jsonObj["AesData"].ToString()) != jsonObj["PacketTime"].ToString())
                    {
                        UnionPayParm.msg = "签名验证失败，请检查参数配置";
                        Vallanor.Common.Km_Log.WriteLog("Pay_Detail 支付失败！ " + UnionPayParm.msg);
                        return -1;
                    }
                    UnionPayParm.msg = "支付成功";
                    // The gateway's TradeOrder is kept in CardNo. Return_Detail later sends the
                    // scanned trade number in its TradeOrder field.
                    UnionPayParm.CardNo = jsonObj["TradeOrder"].ToString();
                    Vallanor.Common.Km_Log.WriteLog("Pay_Detail 支付成功！");
                    return 1;
                }
                else if (jsonObj["OrderStatus"].ToString() == "1")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "支付失败:" + jsonObj["ResultMsg"]?.ToString();
                    Vallanor.Common.Km_Log.WriteLog("Pay_Detail 支付失败！ " + UnionPayParm.msg);
                    return -1;
                }
            }
            else
            {
                // When Code is not true, the reason comes from "Msg" rather than "ResultMsg".
                UnionPayParm.msg = "支付失败:" + jsonObj["Msg"].ToString();
                Vallanor.Common.Km_Log.WriteLog("Pay_Detail 支付失败！ " + UnionPayParm.msg);
                return -1;
            }
        }
        #endregion

        #region 消费查询
        /// <summary>
        /// 消费查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Search(PayParameter payparm)
        {
            // Local time formatted to 19 characters, for example "2000-01-31 08:05:09". The
            // encrypted copy in AesData lets the gateway check the key.
            string packetTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            Dictionary<string, object> dic = new System.Collections.Generic.Dictionary<string, object>();
            dic.Add("MchId", MchId);
            dic.Add("StoreId", int.Parse(StoreId));
            dic.Add("PosId", int.Parse(PosId));
            dic.Add("OperId", GetOperId(UnionPayParm.OperNo));
            // This is the number Pay_Detail stored in payparm.OrderNo before it posted the sale.
            dic.Add("ClintNo", payparm.OrderNo);
            dic.Add("Amount", UnionPayParm.SaleMoney);
            dic.Add("PacketTime", packetTime);
            dic.Add("AesData", Encrypt(packetTime));

            string jsonResult = "";
            bool ss = talmenex.Helper.CommonHelper.HttpByC("POST", BaseUrl + "/STPayV2_Query", "application/json", 10000, Json.ToJson(dic), out jsonResult);
            if (ss == false)
            {
                return 0;
            }
            JObject jsonObj = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(jsonResult);
            if (jsonObj["Code"].ToString().ToLower() == "true")
            {
                if (jsonObj["OrderStatus"].ToString() == "0")
                {
                    //验证签名
                    if (Decrypt(jsonObj["AesData"].ToString()) != jsonObj["PacketTime"].ToString())
                    {
                        UnionPayParm.msg = "签名验证失败，请检查参数配置";
                        Vallanor.Common.Km_Log.WriteLog("Pay_Search 支付失败！ " + UnionPayParm.msg);
                        return -1;
                    }
                    UnionPayParm.msg = "支付成功";
                    Vallanor.Common.Km_Log.WriteLog("Pay_Search 支付成功！");
                    UnionPayParm.CardNo = jsonObj["TradeOrder"].ToString();
                    return 1;
                }
                else if (jsonObj["OrderStatus"].ToString() == "1")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "支付失败" + jsonObj["ResultMsg"]?.ToString();
                    Vallanor.Common.Km_Log.WriteLog("Pay_Search 支付失败！ " + UnionPayParm.msg);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "支付失败" + jsonObj["Msg"].ToString();
                Vallanor.Common.Km_Log.WriteLog("Pay_Search 支付失败！ " + UnionPayParm.msg);
                return -1;
            }
        }
        #endregion

        #region 退款操作
        /// <summary>
        /// 退款操作
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Detail(PayParameter payparm)
        {
            // Settings are loaded first, just as in Pay_Detail.
            if (CheckUserSetting() == false)
            {
                return -1;
            }

            //获取付款码
            talmenex.Km_UnionPayAll.Km_UnionPaywayInfo payinfo = new Km_UnionPayAll.Km_UnionPaywayInfo("N");
            payinfo.ShowDialog();
            // The value scanned here is the original trade number, sent below as TradeOrder, not a
            // customer payment code.
            string auth_code = payinfo.Returns.Trim();

            if (auth_code == "")
            {
                UnionPayParm.msg = "取消退款操作！";
                return -1;
            }

            string packetTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // The refund gets its own new client order number, which is stored in payparm.OrderNo
            // for Return_Search.
            string out_trade_no = NewPayOrderNo(0);

            Dictionary<string, object> dic = new System.Collections.Generic.Dictionary<string, object>();
            dic.Add("MchId", MchId);
            dic.Add("StoreId", int.Parse(StoreId));
            dic.Add("PosId", int.Parse(PosId));
            dic.Add("OperId", GetOperId(UnionPayParm.OperNo));
            dic.Add("ClientIp", Client_ip);
            dic.Add("TradeOrder", auth_code);
            // The refund amount is UnionPayParm.SaleMoney as it stands, so a partial refund
            // depends on the caller setting that value.
            dic.Add("RefuntAmount", UnionPayParm.SaleMoney);
            dic.Add("PacketTime", packetTime);
            dic.Add("AesData", Encrypt(packetTime));
            dic.Add("ClintNo", out_trade_no);

            payparm.OrderNo = out_trade_no;
            payparm.PayType = NumPayType.Return;

            string jsonResult = "";
            bool ss = talmenex.Helper.CommonHelper.HttpByC("POST", BaseUrl + "/STPayV2_Refund", "application/json", 10000, Json.ToJson(dic), out jsonResult);
            if (ss == false)
            {
                return 0;
            }
            JObject jsonObj = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(jsonResult);
            if (jsonObj["Code"].ToString().ToLower() == "true")
            {
                // RefundStatus uses the same mapping as OrderStatus: "0" done, "1" pending (0),
                // anything else -1. On success, CardNo receives the gateway's RefundNo.
                if (jsonObj["RefundStatus"].ToString() == "0")
                {
                    if (Decrypt(jsonObj["AesData"].ToString()) != jsonObj["PacketTime"].ToString())
                    {
                        UnionPayParm.msg = "签名验证失败，请检查参数配置";
                        Vallanor.Common.Km_Log.WriteLog("Return_Detail 支付失败！ " + UnionPayParm.msg);
                        return -1;
                    }
                    UnionPayParm.msg = "退款成功";
                    UnionPayParm.CardNo = jsonObj["RefundNo"].ToString();
                    Vallanor.Common.Km_Log.WriteLog("Return_Detail 退款成功！");
                    return 1;
                }
                else if (jsonObj["RefundStatus"].ToString() == "1")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "支付失败" + jsonObj["ResultMsg"]?.ToString();
                    Vallanor.Common.Km_Log.WriteLog("Return_Detail 支付失败！ " + UnionPayParm.msg);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "支付失败" + jsonObj["Msg"].ToString();
                Vallanor.Common.Km_Log.WriteLog("Return_Detail 支付失败！ " + UnionPayParm.msg);
                return -1;
            }
        }
        #endregion

        #region 退款查询
        /// <summary>
        /// 退款查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Search(PayParameter payparm)
        {
            string packetTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            Dictionary<string, object> dic = new System.Collections.Generic.Dictionary<string, object>();
            dic.Add("MchId", MchId);
            dic.Add("StoreId", int.Parse(StoreId));
            dic.Add("PosId", int.Parse(PosId));
            dic.Add("OperId", GetOperId(UnionPayParm.OperNo));
            // Queries by the refund's own client number, not by the original trade number.
            dic.Add("ClintNo", payparm.OrderNo);
            dic.Add("Amount", UnionPayParm.SaleMoney);
            dic.Add("PacketTime", packetTime);
            dic.Add("AesData", Encrypt(packetTime));

            string jsonResult = "";
            bool ss = talmenex.Helper.CommonHelper.HttpByC("POST", BaseUrl + "/STPayV2_RefundQuery", "application/json", 10000, Json.ToJson(dic), out jsonResult);
            if (ss == false)
            {
                return 0;
            }
            JObject jsonObj = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(jsonResult);
            if (jsonObj["Code"].ToString().ToLower() == "true")
            {
                if (jsonObj["RefundStatus"].ToString() == "0")
                {
                    if (Decrypt(jsonObj["AesData"].ToString()) != jsonObj["PacketTime"].ToString())
                    {
                        UnionPayParm.msg = "签名验证失败，请检查参数配置";
                        Vallanor.Common.Km_Log.WriteLog("Return_Detail 支付失败！ " + UnionPayParm.msg);
                        return -1;
                    }
                    UnionPayParm.msg = "退款成功";
                    Vallanor.Common.Km_Log.WriteLog("Return_Search 退款成功！");
                    UnionPayParm.CardNo = jsonObj["RefundNo"].ToString();
                    return 1;
                }
                else if (jsonObj["RefundStatus"].ToString() == "1")
                {
                    return 0;
                }
                else
                {
                    UnionPayParm.msg = "退款失败" + jsonObj["ResultMsg"]?.ToString();
                    Vallanor.Common.Km_Log.WriteLog("Return_Search 退款失败！ " + UnionPayParm.msg);
                    return -1;
                }
            }
            else
            {
                UnionPayParm.msg = "退款失败" + jsonObj["Msg"].ToString();
                Vallanor.Common.Km_Log.WriteLog("Return_Search 退款失败！ " + UnionPayParm.msg);
                return -1;
            }
        }
        #endregion

        #region 公共

        /// <summary>
        /// 操作人编号最大为10位有效数字
        /// </summary>
        /// <param name="operNo"></param>
        /// <returns></returns>
        private string GetOperId(string operNo)
        {
            // A null or empty operator number becomes the fixed "9001". Any other value passes
            // through unchanged, for example "0012" stays "0012", with no length check.
            if (String.IsNullOrEmpty(operNo))
            {
                return "9001";
            }
            return operNo;
        }

        /// <summary>
        /// 加密
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private string Encrypt(string str)
        {
            //对密钥md5
            string md5Str = GenerateMD5(SignKey.Substring(0, 4));
            //向量 和 密钥
            string iv = "lyst1234567890ly";
            // The key is the 32-character lowercase hex MD5 of the first four characters of
            // SignKey, which gives 32 UTF-8 bytes and so a 256-bit key. A SignKey shorter than
            // four characters makes Substring throw ArgumentOutOfRangeException.
            byte[] key = Encoding.UTF8.GetBytes(md5Str);
            byte[] bintext = Encoding.UTF8.GetBytes(str);

            // The cipher uses ECB with PKCS7 padding over 16-byte blocks. A 19-character timestamp
            // becomes 19 bytes, is padded to 32 bytes, and encodes to 44 Base64 characters.
            RijndaelManaged rijndaelManaged = new RijndaelManaged()
            {
                Key = key,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7,
                IV = Encoding.UTF8.GetBytes(iv)
            };
            ICryptoTransform cTransform = rijndaelManaged.CreateEncryptor();
            byte[] encrypted = cTransform.TransformFinalBlock(bintext, 0, bintext.Length);
            return Convert.ToBase64String(encrypted, 0, encrypted.Length);
        }

        /// <summary>
        /// 解密
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        private string Decrypt(string str)
        {
            //对密钥md5
            string md5Str = GenerateMD5(SignKey.Substring(0, 4));
            //向量 和 密钥
            string iv = "lyst1234567890ly";
            byte[] key = Encoding.UTF8.GetBytes(md5Str);
            // Invalid Base64 throws FormatException here. Neither this exception nor a padding
            // CryptographicException from the wrong key is caught in the operations above, so it
            // propagates out of them instead of producing -1.
            byte[] bintext = Convert.FromBase64String(str);

            // These settings must match Encrypt exactly; a change to mode, padding or key
            // derivation has to be made in both.
            RijndaelManaged rijndaelManaged = new RijndaelManaged()
            {
                Key = key,
                Mode = CipherMode.ECB,
                Padding = PaddingMode.PKCS7,
                IV = Encoding.UTF8.GetBytes(iv)
            };
            ICryptoTransform cTransform = rijndaelManaged.CreateDecryptor();
            byte[] decryData = cTransform.TransformFinalBlock(bintext, 0, bintext.Length);
            return Encoding.UTF8.GetString(decryData);
        }

        /// <summary>
        /// MD5
        /// </summary>
        /// <param name="txt"></param>
        /// <returns></returns>
        private string GenerateMD5(string txt)
        {
            using (MD5 mi = MD5.Create())
            {
                // Encoding.Default is the system ANSI code page on .NET Framework. ASCII keys hash
                // the same as under UTF-8, but non-ASCII characters may not.
                byte[] buffer = Encoding.Default.GetBytes(txt);
                //开始加密
                byte[] newBuffer = mi.ComputeHash(buffer);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < newBuffer.Length; i++)
                {
                    // "x2" yields two lowercase hex digits per byte, so the 16-byte hash becomes
                    // 32 characters. Uppercase digits would produce a different AES key.
                    sb.Append(newBuffer[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        #endregion
    }
}
