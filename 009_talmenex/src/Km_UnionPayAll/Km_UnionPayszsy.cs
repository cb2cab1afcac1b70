/*
 * Runs barcode payment, payment query and refund against one HTTP JSON payment service, as a
 * subclass of Km_UnionPayClass. Pay_Detail and Return_Detail first load the merchant number,
 * terminal id, signing key and optional host from the UNIONPAY section of the ini file. They then
 * ask the user for a code, build a request dictionary, sign it with CreateSign and POST it as
 * JSON. Pay_Detail stores its trace number and time on the PayParameter, which lets Pay_Search ask
 * about the same payment later. Each operation returns 1 for success, 0 for a timeout or
 * result_code "03", and -1 for failure, and most paths leave a message in UnionPayParm.msg.
 */
using Vallanor.Common;
using talmenex.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;

namespace talmenex.Km_UnionPayAll
{
    public class Km_UnionPayszsy : Km_UnionPayClass
    {
        /// <summary>
        /// Default service root. CheckUserSetting replaces it with the szsy_url ini value when that
        /// value is present.
        /// </summary>
        private string url_host = "http://pmmw.sunnypass.cn";

        /// <summary>
        /// Expression-bodied, so the URL is rebuilt from url_host on every read and picks up a host
        /// loaded later by CheckUserSetting.
        /// </summary>
        private string url_pay => url_host + "/api/pay/100/barcodepay";

        private string url_paySearch => url_host + "/api/pay/100/query";

        private string url_return => url_host + "/api/pay/100/refund";

        /// <summary>
        /// Settings file in the application's startup folder. CheckUserSetting reads it, and the
        /// configuration dialog receives its path.
        /// </summary>
        private readonly string IniFileStr = System.Windows.Forms.Application.StartupPath + "\\kmjxc.ini";

        /// <summary>
        /// These three values are filled only by CheckUserSetting and stay empty on an instance
        /// where no settings were loaded yet.
        /// </summary>
        private string merchant_no = "";

        private string terminal_id = "";

        /// <summary>
        /// Secret appended to the signing string in CreateSign. It is never added to a request
        /// dictionary as a field of its own.
        /// </summary>
        private string md5key = "";

        public Km_UnionPayszsy()
        {
            // The three arrays are parallel: entry i of str_name is the label, entry i of str_ini
            // the ini key and entry i of str_Desc the prompt for the same setting. The
            // configuration dialog receives all three together.
            this.str_name = new string[]
            {
                "商户号",
                "终端号",
                "商户密钥"
            };
            this.str_ini = new string[]
            {
                "szsy_merchantno",
                "szsy_terminalid",
                "szsy_key"
            };
            this.str_Desc = new string[]
            {
                "请输入支付方提供的商户号",
                "请输入支付方提供的终端号",
                "请输入支付方提供的密钥"
            };
            this.funType = "5";
        }

        private bool CheckUserSetting()
        {
            Km_IniFile km_IniFile = new Km_IniFile(this.IniFileStr);
            // All four settings are read again on every call, so edits to the ini file apply to
            // the next payment or refund.
            this.merchant_no = km_IniFile.ReadString("UNIONPAY", "szsy_merchantno", "");
            this.terminal_id = km_IniFile.ReadString("UNIONPAY", "szsy_terminalid", "");
            this.md5key = km_IniFile.ReadString("UNIONPAY", "szsy_key", "");
            // The current host is the fallback, so with no szsy_url entry the default stays in
            // place.
            this.url_host = km_IniFile.ReadString("UNIONPAY", "szsy_url", this.url_host);
            bool result;
            if (string.IsNullOrEmpty(this.merchant_no) || string.IsNullOrEmpty(this.terminal_id) || string.IsNullOrEmpty(this.md5key))
            {
                // A missing credential opens the configuration dialog modally. The method still
                // returns false after the dialog closes, so the caller aborts and the operation
                // has to be started again.
                Km_UnionPayMsgInfo km_UnionPayMsgInfo = new Km_UnionPayMsgInfo(this.UnionPayParm, this.IniFileStr, this.str_name, this.str_ini, "", this.str_Desc);
                km_UnionPayMsgInfo.ShowDialog();
                result = false;
            }
            else
            {
                result = true;
            }
            return result;
        }

        /// <summary>
        /// 苏州商银支付
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Detail(PayParameter payparm)
        {
            
            if (!this.CheckUserSetting())
            {
                this.UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }

            // The dialog puts the entered payment code in Returns. An empty string after trimming
            // counts as a cancel.
            Km_UnionPaywayInfo iinfo = new Km_UnionPaywayInfo("N");
            iinfo.ShowDialog();

            string wayno = iinfo.Returns.Trim();
            if (wayno == "")
            {
                UnionPayParm.msg = "取消扫码消费操作！";
                return -1;
            }
            
            // The memo records the payment way that GetPayWay derives from the entered code.
            this.UnionPayParm.PayMemo = this.GetPayWay(wayno);
            string orderNo = this.NewPayOrderNo(0);
            string terminalTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            // total_fee is the sale amount in hundredths: a SaleMoney of 12.34 becomes about
            // 1234.0, which Convert.ToInt32 rounds to the nearest integer, giving "1234".
            Dictionary<string, object> dictionary = new Dictionary<string, object>
            {
                {
                    "pay_ver",
                    "100"
                },
                {
                    "pay_type",
                    "000"
                },
                {
                    "service_id",
                    "010"
                },
                {
                    "merchant_no",
                    this.merchant_no
                },
                {
                    "terminal_id",
                    this.terminal_id
                },
                {
                    "terminal_trace",
                    orderNo
                },
                {
                    "terminal_time",
                    terminalTime
                },
                {
                    "auth_no",
                    wayno
                },
                {
                    "total_fee",
                    Convert.ToInt32(this.UnionPayParm.SaleMoney * 100.0).ToString()
                }
            };
            // The signature covers only the nine fields added so far. order_body and terminal_ip
            // are appended afterwards and are sent unsigned.
            dictionary.Add("key_sign", this.CreateSign(dictionary));
            dictionary.Add("order_body", "No" + orderNo);
            dictionary.Add("terminal_ip", this.Client_ip);
            // These are saved so a later Pay_Search can send the same trace number and time as
            // pay_trace and pay_time.
            payparm.OrderNo = orderNo;
            payparm.ext1 = terminalTime;
            payparm.PayType = NumPayType.Pay;
            string response;
            int result;
            // The request timeout is 20000 ms.
            if (!talmenex.Helper.CommonHelper.HttpByC("POST", url_pay, "application/json", 20000, Json.ToJson(dictionary), out response))
            {
                // A timeout returns 0 and leaves the message unchanged. Any other transport
                // failure sets an error message and returns -1.
                if (response.Contains("PC_ERR_TIMEOUT"))
                {
                    result = 0;
                }
                else
                {
                    this.UnionPayParm.msg = "支付请求异常:" + response;
                    result = -1;
                }
            }
            else
            {
                JObject reply = JsonConvert.DeserializeObject<JObject>(response);
                // return_code is checked before result_code. Any value other than "01" is treated
                // as a failed request, and return_msg is added to the message.
                if (reply["return_code"].ToString() != "01")
                {
                    this.UnionPayParm.msg = "支付失败" + reply["return_msg"].ToString();
                    Km_Log.WriteLog("Pay_Detail 支付失败！" + this.UnionPayParm.msg, "", null);
                    result = -1;
                }
                else
                {
                    // "01" means success, and the service's out_trade_no is kept in CardNo. "03"
                    // returns 0 without touching the message, and every other value is a failure.
                    string resultCode = reply["result_code"].ToString();
                    if (resultCode == "01")
                    {
                        this.UnionPayParm.msg = "支付成功";
                        this.UnionPayParm.CardNo = reply["out_trade_no"].ToString();
                        Km_Log.WriteLog("Pay_Detail 支付成功！", "", null);
                        result = 1;
                    }
                    else
                    {
                        if (resultCode == "03")
                        {
                            result = 0;
                        }
                        else
                        {
                            this.UnionPayParm.msg = "支付失败";
                            Km_Log.WriteLog("Pay_Detail 支付失败！ 支付状态值" + resultCode, "", null);
                            result = -1;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        ///  苏州商银支付查询
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Pay_Search(PayParameter payparm)
        {
            // This method does not call CheckUserSetting, so merchant_no, terminal_id, md5key and
            // url_host are whatever an earlier Pay_Detail or Return_Detail loaded on this
            // instance. Each query gets its own new terminal_trace and time, and out_trade_no is
            // sent empty.
            Dictionary<string, object> dictionary = new Dictionary<string, object>
            {
                {
                    "pay_ver",
                    "100"
                },
                {
                    "pay_type",
                    "000"
                },
                {
                    "service_id",
                    "020"
                },
                {
                    "merchant_no",
                    this.merchant_no
                },
                {
                    "terminal_id",
                    this.terminal_id
                },
                {
                    "terminal_trace",
                    this.NewPayOrderNo(0)
                },
                {
                    "terminal_time",
                    DateTime.Now.ToString("yyyyMMddHHmmss")
                },
                {
                    "out_trade_no",
                    ""
                }
            };
            // pay_trace and pay_time, the values Pay_Detail stored on payparm, are added after
            // signing and so are not part of key_sign.
            dictionary.Add("key_sign", this.CreateSign(dictionary));
            dictionary.Add("pay_trace", payparm.OrderNo);
            dictionary.Add("pay_time", payparm.ext1);
            string response;
            int result;
            // Unlike in Pay_Detail, every transport failure here returns 0, not only a timeout,
            // and no message is set.
            if (!talmenex.Helper.CommonHelper.HttpByC("POST", url_paySearch, "application/json", 20000, Json.ToJson(dictionary), out response))
            {
                result = 0;
            }
            else
            {
                JObject reply = JsonConvert.DeserializeObject<JObject>(response);
                if (reply["return_code"].ToString() != "01")
                {
                    this.UnionPayParm.msg = "支付失败" + reply["return_msg"].ToString();
                    Km_Log.WriteLog("Pay_Search 支付失败！" + this.UnionPayParm.msg, "", null);
                    result = -1;
                }
                else
                {
                    // Same result handling as Pay_Detail: "01" gives 1 and fills CardNo, "03"
                    // gives 0, and anything else gives -1.
                    string resultCode = reply["result_code"].ToString();
                    if (resultCode == "01")
                    {
                        this.UnionPayParm.msg = "支付成功";
                        this.UnionPayParm.CardNo = reply["out_trade_no"].ToString();
                        Km_Log.WriteLog("Pay_Search 支付成功！", "", null);
                        result = 1;
                    }
                    else
                    {
                        if (resultCode == "03")
                        {
                            result = 0;
                        }
                        else
                        {
                            this.UnionPayParm.msg = "支付失败";
                            Km_Log.WriteLog("Pay_Search 支付失败！ 支付状态值" + resultCode, "", null);
                            result = -1;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        ///  苏州商银退款
        /// </summary>
        /// <param name="payparm"></param>
        /// <returns></returns>
        public override int Return_Detail(PayParameter payparm)
        {
            
            if (!this.CheckUserSetting())
            {
                this.UnionPayParm.msg = "请在接口配置完成后重试";
                return -1;
            }

            // The code entered here is sent as out_trade_no, the same field name under which
            // Pay_Detail read the service's number into CardNo.
            Km_UnionPaywayInfo iinfo = new Km_UnionPaywayInfo("N");
            iinfo.ShowDialog();

            string wayno = iinfo.Returns.Trim();
            if (wayno == "")
            {
                UnionPayParm.msg = "取消退货操作！";
                return -1;
            }

            // refund_fee uses the same conversion as total_fee. It is taken from the current
            // SaleMoney, not from the stored payment.
            Dictionary<string, object> dictionary = new Dictionary<string, object>
            {
                {
                    "pay_ver",
                    "100"
                },
                {
                    "pay_type",
                    "000"
                },
                {
                    "service_id",
                    "030"
                },
                {
                     "merchant_no",
                    this.merchant_no
                },
                {
                    "terminal_id",
                    this.terminal_id
                },
                {
                    "terminal_trace",
                    this.NewPayOrderNo(0)
                },
                {
                    "terminal_time",
                    DateTime.Now.ToString("yyyyMMddHHmmss")
                },
                {
                    "refund_fee",
                    Convert.ToInt32(this.UnionPayParm.SaleMoney * 100.0).ToString()
                },
                {
                    "out_trade_no",wayno
                }
            };
            // The signature covers every field of this request, out_trade_no included.
            dictionary.Add("key_sign", this.CreateSign(dictionary));
            string response;
            int result;
            // Here any transport failure, a timeout included, returns -1 with the response text in
            // the message.
            if (!talmenex.Helper.CommonHelper.HttpByC("POST", url_return, "application/json", 20000, Json.ToJson(dictionary), out response))
            {
                this.UnionPayParm.msg = "退款请求异常:" + response;
                result = -1;
            }
            else
            {
                JObject reply = JsonConvert.DeserializeObject<JObject>(response);
                if (reply["return_code"].ToString() != "01")
                {
                    this.UnionPayParm.msg = "退款失败" + reply["return_msg"].ToString();
                    Km_Log.WriteLog("Return_Detail " + this.UnionPayParm.msg, "", null);
                    result = -1;
                }
                else
                {
                    // "01" gives 1, "03" gives 0 with the message left unchanged, and other values
                    // give -1.
                    string resultCode = reply["result_code"].ToString();
                    if (resultCode == "01")
                    {
                        this.UnionPayParm.msg = "退款成功";
                        this.UnionPayParm.CardNo = reply["out_trade_no"].ToString();
                        Km_Log.WriteLog("Pay_Detail 支付成功！", "", null);
                        result = 1;
                    }
                    else
                    {
                        if (resultCode == "03")
                        {
                            result = 0;
                        }
                        else
                        {
                            this.UnionPayParm.msg = "支付失败";
                            Km_Log.WriteLog("Pay_Detail 支付失败！ 支付状态值" + resultCode, "", null);
                            result = -1;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 生产签名
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        private string CreateSign(Dictionary<string, object> dic)
        {
            // Builds key=value& pairs in the dictionary's enumeration order and then appends
            // access_token=md5key with no trailing &. For example, a=1 and b=2 with key k give
            // "a=1&b=2&access_token=k". The UTF-8 MD5 of that string, lower-cased, is the result.
            StringBuilder stringBuilder = new StringBuilder();
            foreach (KeyValuePair<string, object> keyValuePair in dic)
            {
                stringBuilder.Append(string.Format("{0}={1}&", keyValuePair.Key, keyValuePair.Value));
            }
            stringBuilder.Append("access_token=" + this.md5key);
            // The log line drops the last keyLength characters, which are exactly the key, and
            // writes "***" in their place, so it ends "access_token=***". A null key counts as
            // length 0.
            int keyLength = this.md5key == null ? 0 : this.md5key.Length;
            Km_Log.WriteLog("待签名字符串" + stringBuilder.ToString(0, stringBuilder.Length - keyLength) + "***", "", null);
            string sign = MD5Util.GetMD5(stringBuilder.ToString(), "utf-8").ToLower();
            Km_Log.WriteLog("签名后" + sign, "", null);
            return sign;
        }

        /// <summary>
        /// Registration text for this interface. The part after "*" is this class's name.
        /// </summary>
        public static string UnionType = "SZSY:苏州商银富友接口5*Km_UnionPayszsy";
    }
}
