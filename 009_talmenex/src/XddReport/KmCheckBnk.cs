/*
 * Decides once per process whether the BNK check applies, by asking a remote service for the
 * customer's package and quota and keeping the outcome in a static flag shared by all instances.
 * GetCheckFlag returns the stored flag or runs CheckBnk to fill it. CheckBnk reads the customer
 * info reply, and when the counted BNK quota is used up and distributed quota is on, it hands over
 * to CheckBnkNew for a second request. The flag ends as 2 to skip the check, 1 when status or
 * quota allows, 0 when none remains, or -1 after a failed request.
 */
using System.Collections.Generic;
using talmenex.Helper;

namespace talmenex.XddReport
{
    //检验扫码取消接口
    public class KmCheckBnk
    {
        /// <summary>
        /// -1 means not yet known; because the field is static, one result serves every instance
        /// until the process ends.
        /// </summary>
        private static int CheckFlag = -1;
        //获取Bnk 标记
        public int GetCheckFlag(Km_UnionPayStrParm UnionParm)
        {
            // A result of -1 is never cached, so a failed request is tried again on the next call.
            if (CheckFlag != -1)
                return CheckFlag;
            CheckBnk(UnionParm);
            return CheckFlag;
        }

        public void CheckBnk(Km_UnionPayStrParm UnionParm)
        {
            //小灯灯收银机控制交易 不走此逻辑
            if(UnionParm.SourceWay == "XDDPAYCONTROL")
            {
                CheckFlag = 2;
                return;
            }
            KmXddCtrlAPI xddCtrlAPI = new KmXddCtrlAPI();
            //初始化错误
            if (xddCtrlAPI.InitXddInfo(UnionParm) != 1)
            {
                CheckFlag = 2;
                return ;
            }
            string suffixUrl = "/auth/getCustSN";
            string ResultStr = "";
            int nRtn = xddCtrlAPI.CtrlPost(suffixUrl, "", out ResultStr);
            if (nRtn != 0)
            {
                // Leaves the flag at -1 so the next GetCheckFlag call repeats the whole check.
                CheckFlag = -1;
                return;
            }
            Newtonsoft.Json.Linq.JObject dataJObject = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(ResultStr);
            //报错时，就不做取消检验
            if (dataJObject["code"] == null || dataJObject["code"].ToString() != "0")
            {
                CheckFlag = 2;
                return;
            }
            //校验套餐
            string prodStr = dataJObject["data"]["prodId"]?.ToString().ToLower();
            // Only the zy10 and adv10 packages, in any letter case, go on to the quota check; all
            // others get 2.
            if (string.IsNullOrEmpty(prodStr) || (prodStr != "zy10" && prodStr != "adv10"))
            {
                CheckFlag = 2;
                return;
            }

            //优先校验是否试用用户
            if (dataJObject["data"]["custStatus"].ToString() == "0")
            {
                // A custStatus of "0" yields 1 before any quota is looked at.
                CheckFlag = 1;
                return;
            }
            //试用用户校验额度，非试用跳转分布额度校验
            //判断BNK是否有可用额度
            string newAuthCountStr = dataJObject["data"]["newAuthCount"]?.ToString();
            //newAuthCount 中 不存在 BNK
            if (string.IsNullOrEmpty(newAuthCountStr) || !newAuthCountStr.Contains("BNK:"))
            {
                //是否开启 分布额度 新加配额， newAuthCount中BNK小于0，配额为0
                if (dataJObject["data"]["newMisAuth"].ToString() == "0")
                {
                    // With no BNK entry and distributed quota off, no quota is available.
                    CheckFlag = 0;
                    return;
                }
                //检查分步额度配额
                CheckBnkNew(UnionParm, xddCtrlAPI);
            }
            else
            {
                //循环校验账户型余额
                string[] newAuthCountArr = newAuthCountStr.Split(';');
                // newAuthCount holds semicolon-separated NAME:count entries; for "ABC:3;BNK:0;"
                // the split gives "ABC:3", "BNK:0" and a trailing empty string, which is skipped.
                foreach (string itemAuthNumCount in newAuthCountArr)
                {
                    if (itemAuthNumCount == "")
                        continue;
                    if (itemAuthNumCount.Contains("BNK:"))
                    {
                        // The number after the colon is the remaining count: "BNK:5" gives 5, so
                        // the flag is 1; "BNK:0" falls through to the distributed quota branch.
                        if(int.Parse(itemAuthNumCount.Split(':')[1]) > 0)
                        {
                            CheckFlag = 1;
                            return;
                        }
                        else
                        {
                            //是否开启 分布额度 新加配额， newAuthCount中BNK小于0，配额为0
                            if (dataJObject["data"]["newMisAuth"].ToString() == "0")
                            {
                                CheckFlag = 0;
                                return;
                            }
                            //检查分步额度配额
                            CheckBnkNew(UnionParm, xddCtrlAPI);
                            // Returns after the first BNK entry, so any later BNK entry is not
                            // read.
                            return;
                        }
                    }
                }
            }            
        }

        //检查分布额度
        private void CheckBnkNew(Km_UnionPayStrParm UnionParm, KmXddCtrlAPI ctrlAPI)
        {
            // Sent through the same initialised API object to the business-management endpoint,
            // asking for the BNK12 quota of this merchant and store.
            string suffixUrl = "/shop/api/app/commonSelectAuthRecord";
            string ResultStr = "";
            Dictionary<string, string> jsonBizParamDict = new Dictionary<string, string>()
            {
                { "merchantId",UnionParm.CustId},
                { "productCode",  "BNK12"},
                { "useObj", UnionParm.StoreCode}
            };
            int nRtn = ctrlAPI.BussMgrCtrlPost(suffixUrl, CommonHelper.ConvertJson(jsonBizParamDict), out ResultStr);
            if (nRtn != 0)
            {
                CheckFlag = -1;
                return;
            }
            Newtonsoft.Json.Linq.JObject dataJObject = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(ResultStr);
            //报错时，就不做取消检验
            if (dataJObject["code"] == null || dataJObject["code"].ToString() != "0")
            {
                CheckFlag = 2;
                return;
            }
            //配额校验--暂时写死BNK
            if (dataJObject["data"]["merchantAuthNumInfoList"] == null || dataJObject["data"]["merchantAuthNumInfoList"].ToString() == "")
            {
                CheckFlag = 0;
                return;
            }
            //可用配额大于0
            if(int.Parse(dataJObject["data"]["merchantAuthNumInfoList"][0]["authNum"].ToString()) > 0)
            {
                // Only the first list entry's authNum is read; a positive number gives 1,
                // otherwise the method ends with 0.
                CheckFlag = 1;
                return;
            }
            CheckFlag = 0;
        }
    }
}
