/*
 * Checks a remote upgrade service for a newer package of this component and, when one is offered,
 * downloads it, unzips it and copies it over the application directory, backing up each replaced
 * file. UploadVersionInfo guards against re-entry with UpLoadFlag, raises ForceUpdating for the
 * whole check, and calls UpdateOnline, which either asks the server through GetScaelAIVersion and
 * SendRequest or uses a response it is given, then runs DownSdk and CoverFile. Each request is a
 * dictionary envelope signed by GetSign and posted as JSON. The endpoint and salt come from the
 * iot_environment ini value, and iot_url can override the endpoint. GetVersionInfo, GetDownTool
 * and _UpdateOnline reuse the same envelope for other app ids and for fetching and running an
 * external updater.
 */
using Km_CalculateWeightScale.AIScale20;
using Km_CalculateWeightScale.Entity;
using Km_CalculateWeightScale.Common;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace Km_CalculateWeightScale.IOT
{
    public class IOT_Job
    {
        /// <summary>
        /// Set while a check is running, so a second call returns at once instead of starting a
        /// parallel download and copy.
        /// </summary>
        private static bool UpLoadFlag; //上传标记 
        /// <summary>
        /// Public and true for the whole of UploadVersionInfo, whether or not an upgrade is found,
        /// so other code can tell that files under the startup path may be being replaced.
        /// </summary>
        public static bool ForceUpdating;//强制升级中
        /// <summary>
        /// 检查上传版本信息
        /// </summary>
        public static void UploadVersionInfo()
        {
            // A call that arrives while a check is in progress returns silently and logs nothing.
            if (UpLoadFlag) return; //进行中
            UpLoadFlag = true;
            //检测版本升级
            string Msg;
            // Both flags are set before the try and reset on both the success path and the
            // exception path, so a failed check never leaves them stuck at true.
            ForceUpdating = true;
            try
            {
                // Passing null makes UpdateOnline query the server itself and act only on forced
                // upgrades; Msg carries the outcome text into the log line.
                UpdateOnline(null, out Msg);
                ForceUpdating = false;
                UpLoadFlag = false;
                LoggerAI.LogInfo("自动升级检查:" + Msg);
            }
            catch (Exception e)
            {
                // Exceptions that reach this catch come from code outside DownSdk's own catch,
                // such as parsing the server reply in SendRequest.
                LoggerAI.LogError($"版本检查发生异常:{e.Message}");
                ForceUpdating = false;
                UpLoadFlag = false;
            }

        }
        /// <summary>
        /// 更新在线
        /// </summary>
        /// <param name="iot"></param>
        /// <param name="Msg"></param>
        /// <returns></returns>
        public static bool UpdateOnline(IOTResponse iot, out string Msg)
        {
            Msg = "";
            // There are two modes. With null, the server is queried and the package is installed
            // only when both Result and ForceUpdate are true. With a caller-supplied response,
            // only Result is checked, so a non-forced upgrade is installed as well.
            if (iot == null)
            {
                // When no HTTP helper is available, HaveHttpHelper's message becomes the returned
                // Msg and nothing is queried.
                if (!XddApiHelper.HaveHttpHelper(out Msg)) return false;
                iot = GetScaelAIVersion();
                if (!iot.Result || !iot.ForceUpdate)
                {
                    Msg = "未检测到需要自动升级的版本......";
                    return false;
                }
            }
            else
            {
                if (!iot.Result)
                {
                    Msg = iot.Desc;
                    return false;
                }
            }
            // The package is unpacked over the startup directory. On failure, the Msg that DownSdk
            // wrote is returned unchanged.
            if (DownSdk(new SDKDownParm
            {
                DownUrl = iot.DownUrl,
                DownDir = Application.StartupPath
            }, out Msg))
            {
                // On success, DownSdk's empty Msg is replaced with a text that includes the
                // server's version string.
                Msg = $"升级成功{iot.Ver}";
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// 检查是否一个完整版本
        /// </summary>
        /// <returns></returns>
        private static bool IsCompleteVersion()
        {
            var peesinlist = GetCurrentFileList();
            foreach (var m in peesinlist)
            {
                string fillpath = Path.Combine(Application.StartupPath, m.FilePath);
                if (!File.Exists(fillpath))
                {
                    LoggerAI.LogDetail($"缺少文件: {fillpath} 程序包不完整");
                    return false;
                }
                FileVersionInfo peinfo = FileVersionInfo.GetVersionInfo(fillpath);
                // The Version constructor throws if FileVersion is null or not a dotted numeric
                // string, and nothing here catches that.
                Version t = new Version(peinfo.FileVersion);
                Version t2 = new Version(m.FVersion);
                if (t < t2)
                {
                    LoggerAI.LogDetail($"文件{fillpath} 文件版本低于定义的{m.FVersion}");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// 构建
        /// </summary>
        /// <returns></returns>
        private static List<FileAndVersion> GetCurrentFileList()
        {
            // Each path is relative to the startup directory and is paired with its minimum
            // accepted file version.
            return new List<FileAndVersion>
            {
                new FileAndVersion
                {
                    FilePath = @"UnionDLL\Lib_Common.dll",
                    FVersion = "1.0.0.0"
                }, //泪珠DLL
                new FileAndVersion
                {
                    FilePath = @"ScaleAIFile\WmAceKG-x86.dll",
                    FVersion = "6.0.1.5"
                },
                //顺丰DLL
                new FileAndVersion
                {
                    FilePath = @"ScaleAIFileSF\SFScalePlugin.exe",
                    FVersion = "3.5.1.550"
                },
                new FileAndVersion
                {
                    FilePath = @"YoYoSDK\yutooaisdk.exe",
                    FVersion = "4.2.3.0"
                }
            };
        }

        /// <summary>
        /// 获取最新版本
        /// </summary>
        public static IOTResponse GetScaelAIVersion()
        {
            // The same adapter string is sent twice, as mac inside reqData and as localMac in the
            // envelope.
            string mac = CommonHelper.GetNetAdapterInfo();
            // The version reported to the server is this fixed string, not a value read from any
            // file.
            var cur_ver = "2.1.1.2";
            // This dictionary is nested under reqData. GetSign skips reqData, so none of these
            // fields are covered by the signature.
            Dictionary<string, object> versionParameter = new Dictionary<string, object>
            {
                //产品标识
                { "appId", "SCALEAI20" },
                //操作员标识，一般 9001
                { "clerkId", "9001" },
                //MAC地址
                { "mac", mac },
                //设备类型 2 WINDOWS
                { "osType", "2" }, //WIN10 填写2
                //当前版本号
                { "version", cur_ver }
            };
            // Apart from reqData, GetSign casts every envelope value to string, so each of these
            // values must be a string or null, otherwise signing throws.
            Dictionary<string, object> jsonParameter = new Dictionary<string, object>
            {
                //通讯时间戳
                {"timestamp", CommonHelper.ConvertDateTimeInt(DateTime.Now, false)},
                //终端类型
                {"terminalType", "SCALEAI20"},
                //通信设备标识 POS机是POS机号
                {"deviceId", Km_WmAceSetting.Ym_poscode},
                //终端机MAC地址
                {"localMac", mac},
                //通信设备序列号
                {"sn", Km_WmAceSetting.Ym_snno},
                //SDKToken
                {"terminalId", ""},
                //业务请求
                { "reqData", versionParameter }
            };
            return SendRequest(jsonParameter);
        }
        /// <summary>
        /// 版本查询消息发送
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        private static IOTResponse SendRequest(Dictionary<string, object> dic)
        {

            // Every early return hands back this object with Result false; only the upgrade branch
            // sets it to true.
            IOTResponse resval = new IOTResponse
            {
                ForceUpdate = false,
                Result = false
            };

            string url = "https://iot-api.prod.example/api/queryUpgradeVersion";
            //秘钥
            string salt = "YOUR_IOT_SALT_PROD";
            // A value of 1 or 2 switches both the URL and the salt; 0 and any other value keep the
            // first pair.
            int env = Km_WmAceSetting.ReadIni_Int("AIScale", "iot_environment", 0);
            if (env == 1)
            {
                url = "https://iot-api.test.example/api/queryUpgradeVersion";
                salt = "YOUR_IOT_SALT_TEST";
            }
            else if (env == 2)
            {
                url = "https://iot-api.dev.example/api/queryUpgradeVersion";
                salt = "YOUR_IOT_SALT_DEV";
            }
            // The iot_url ini value replaces only the URL, so the salt still follows
            // iot_environment.
            url = Km_WmAceSetting.ReadIni_String("AIScale", "iot_url", url);
            // The signature is computed before the sign key exists. The caller's dictionary is
            // changed, and because Add throws on a duplicate key, the same dictionary cannot be
            // sent twice.
            string sign = GetSign(dic, salt);
            dic.Add("sign", sign);
            string jsonStr = CommonHelper.ConvertJson(dic);

            // The call has a 30-second timeout; on failure, result holds the error text, which is
            // logged and placed in Desc.
            if (!XddApiHelper.HttpByC("POST", url, "application/json", 30000, jsonStr, out string result))
            {
                LoggerAI.LogDetail($"版本信息获取异常:{result}");
                resval.Result = false;
                resval.Desc = $"版本信息获取异常:{result}";
                LoggerAI.LogError(resval.Desc);
                return resval;
            }

            // A reply without a code field makes the indexer return null and ToString throw; the
            // exception propagates to the caller.
            JObject jobj = JsonConvert.DeserializeObject<JObject>(result);
            string code = jobj["code"].ToString();
            if (code == "0")
            {
                JObject data = JsonConvert.DeserializeObject<JObject>(jobj["data"].ToString());
                // The flag is compared as lowercased text, so JSON true and "True" both match. A
                // missing needUpgrade gives null and counts as no upgrade.
                if (data["needUpgrade"]?.ToString().ToLower() == "true")
                {
                    // The remark field is either a plain description or a list like
                    // "desc|id1|id2". Contains checks every segment, the first one included. For
                    // example, "fix|1001|1002" with MerId "1002" gives Desc "fix", while MerId
                    // "2000" or an empty MerId returns no update.
                    string dmsg = data["remark"].ToString();
                    if (!string.IsNullOrEmpty(dmsg))
                    {
                        //新增扫码枪泪珠升级检查
                        string[] arrmerId = dmsg.Split('|');
                        if (arrmerId.Length > 1)
                        {
                            if (Km_WmAceSetting.MerId != "" && arrmerId.Contains(Km_WmAceSetting.MerId))
                                resval.Desc = arrmerId[0];
                            else
                            {
                                resval.Desc = "无版本更新";
                                resval.Result = false;
                                return resval;
                            }
                        }
                        else
                            resval.Desc = arrmerId[0];
                    }
                    // fullUrl and version must be present in the reply or ToString throws; an
                    // empty remark leaves Desc null but still offers the upgrade.
                    resval.DownUrl = data["fullUrl"].ToString();
                    resval.Ver = data["version"].ToString();
                    resval.Result = true;
                    // Only the exact text "1" marks the upgrade as forced; any other value leaves
                    // ForceUpdate false.
                    if (data["forceUpdate"].ToString() == "1")
                        resval.ForceUpdate = true;
                    return resval;
                }
                else
                {
                    resval.Desc = "无版本更新";
                    resval.Result = false;
                    return resval;
                }
            }
            // These server codes give the same no-update result as needUpgrade false, and unlike
            // other codes they are not logged as errors.
            if (code == "290005")
            {
                resval.Desc = "无版本更新";
                resval.Result = false; //已经是最新版本了
                return resval;
            }
            if (code == "290004" || code == "290003")
            {
                resval.Desc = "无版本更新";
                resval.Result = false; //已经是最新版本了
                return resval;
            }
            // Any other code is treated as a failed request, and the server's msg field is logged;
            // a missing msg field throws here.
            resval.Result = false;
            resval.Desc = "升级检查请求异常:" + jobj["msg"].ToString();
            LoggerAI.LogError(resval.Desc);
            return resval;
        }
        #region // 签名计算
        /// <summary>
        /// 根据指定的秘钥生成签名。
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="salt"></param>
        /// <returns></returns>
        public static string GetSign(IDictionary parameter, string salt)
        {
            // The signature is computed in four steps: join the string fields as key=value pairs
            // in key order, Base64-encode the UTF-8 bytes, keep at most 128 characters, then
            // append the trimmed salt and hash the result. For example, {b:"2", a:"1"} gives
            // "a=1&b=2" before encoding.
            StringBuilder stringA = new StringBuilder();
            ArrayList keys = new ArrayList(parameter.Keys);
            // An ordinal sort compares raw character codes, so uppercase letters sort before
            // lowercase ones and culture plays no part.
            keys.Sort(StringComparer.Ordinal);
            foreach (string k in keys)
            {
                if ("reqData".Equals(k) || "sign".Equals(k)) continue;
                // A non-string value throws InvalidCastException; a null value appends as "key=".
                string v = (string)parameter[k];
                stringA.Append(k + "=" + v + "&");
            }
            // This strips only the final separator; an empty dictionary yields an empty string,
            // whose Base64 form is also empty.
            string result = stringA.ToString().TrimEnd('&');
            byte[] byets = Encoding.UTF8.GetBytes(result);
            string b64tr = Convert.ToBase64String(byets, 0, byets.Length);
            // Base64 output longer than 128 characters is cut to its first 128, so long payloads
            // share a prefix-only signature input.
            if (b64tr.Length > 128)
            {
                b64tr = b64tr.Substring(0, 128);
            }
            // These two steps remove the first two and the last two characters of the salt; a salt
            // shorter than four characters makes Substring throw.
            salt = salt.Substring(2, salt.Length - 2);
            salt = salt.Substring(0, salt.Length - 2);

            return GetMD5(b64tr + salt);
        }
        #endregion
        /// <summary>
        /// MD5加密字符串
        /// </summary>
        /// <param name="encypStr">需要加密的字符串</param>
        /// <returns>返回加密后的字符串</returns>
        public static string GetMD5(string encypStr)
        {
            // The string is hashed as UTF-8 bytes; the GB2312 branch runs only if the UTF-8
            // conversion throws.
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] hashVal;
            try
            {
                hashVal = Encoding.UTF8.GetBytes(encypStr);
            }
            catch (Exception)
            {
                hashVal = Encoding.GetEncoding("GB2312").GetBytes(encypStr);
            }
            // BitConverter gives pairs like "AB-CD"; removing the dashes and lowercasing yields 32
            // lowercase hex characters.
            return BitConverter.ToString(md5.ComputeHash(hashVal)).Replace("-", "").ToLower();
        }
        /// <summary>
        /// 下载SDK
        /// </summary>
        /// <param name="val"></param>
        /// <param name="Msg"></param>
        /// <returns></returns>
        public static bool DownSdk(SDKDownParm val, out string Msg)
        {
            Msg = "";
            try
            {
                // The temp folder is emptied and recreated on every run, so files left over from
                // an earlier package are never copied forward.
                string tmppath = Path.Combine(Application.StartupPath, "SCALEAITEMPDOWN");
                FileHelper.ClearDir(tmppath);
                FileHelper.GetDir(tmppath);
                string zipFile = Path.Combine(tmppath, "TEMP.zip");
                FileHelper.DeleteFile(zipFile);
                // A return code of 0 means success; any other code is reported in Msg and stops
                // the upgrade before anything is touched.
                int create = XddApiHelper.Download(val.DownUrl, zipFile);
                if (create == 0)
                {
                    //进行解压
                    create = XddApiHelper.Unzip(zipFile, tmppath + "\\");
                    if (create == 0)
                    {
                        // The zip is deleted before copying, so the archive itself is not copied
                        // into the target along with the extracted tree.
                        FileHelper.DeleteFile(zipFile);
                        // The whole extracted tree, including subfolders, is laid over DownDir.
                        if (!CoverFile(tmppath, val.DownDir))
                        {
                            Msg = "复制SDK发生异常";
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else
                    {
                        Msg = "SDK文件解压失败,返回码:" + create.ToString();
                        return false;
                    }
                }
                else
                {
                    Msg = "SDK文件下载失败，返回码:" + create.ToString();
                    return false;
                }

            }
            catch (Exception ex)
            {
                Msg = "下载SDK出现异常:" + ex.Message;
                return false;
            }
        }
        /// <summary>
        /// 替换文件 
        /// </summary>
        /// <param name="pathSource">源目录</param>
        /// <param name="pathTarget">目标路径</param>
        /// <param name="FirstTar">传参文件（用于递归备份）</param>
        /// <returns>true表示复制成功，false失败</returns>
        private static bool CoverFile(string pathSource, string pathTarget, string FirstTar = "")
        {
            try
            {
                // The backup root is a sibling folder named after the target root. Recursive calls
                // map their relative path under it. For example, with a root of C:\App and a
                // current target of C:\App\x64, relPath is "\x64" and the backup folder is
                // C:\App_bak_AI\x64.
                string pathTargetBak = pathTarget + "_bak_AI";//备份文件
                if (FirstTar != "")
                {
                    string relPath = pathTarget.Substring(FirstTar.Length, pathTarget.Length - FirstTar.Length);
                    pathTargetBak = FirstTar + "_bak_AI" + relPath;
                }
                else
                {
                    FirstTar = pathTarget;
                    // The backup root is wiped only on the top-level call, so it holds only the
                    // files replaced by the most recent update.
                    FileHelper.ClearDir(pathTargetBak);
                }
                FileHelper.GetDir(pathTargetBak);
                FileHelper.GetDir(pathTarget);
                DirectoryInfo dir = new DirectoryInfo(pathSource);
                FileInfo[] fileList = dir.GetFiles();
                foreach (FileInfo f in fileList)
                {
                    string tmpname = f.Name;
                    string targetFile = pathTarget + "\\" + tmpname;
                    string targetBakFile = pathTargetBak + "\\" + tmpname;
                    string fsSourceFile = pathSource + "\\" + tmpname;
                    //先备份 ，因为可能锁死覆盖不行，所以先移动，再复制
                    bool fsRes = true;
                    if (File.Exists(targetFile))
                    {
                        // Moving replaces any older backup of the same file. If the move fails,
                        // the method returns false; files already copied stay in place and are not
                        // rolled back.
                        fsRes = WinAPI.MoveFileEx(targetFile, targetBakFile, WinAPI.MoveFileFlags.MOVEFILE_REPLACE_EXISTING);
                    }
                    if (fsRes)
                    {
                        File.Copy(fsSourceFile, targetFile, true); //覆盖之前复制过去
                    }
                    else
                    {
                        LoggerAI.LogError($"文件{targetFile}更新异常");
                        return false;
                    }
                }
                // Subfolders are processed after the files at this level, and FirstTar is passed
                // down so backups mirror the folder structure; the first failing subfolder ends
                // the whole copy.
                foreach (string dirs in Directory.GetDirectories(pathSource))
                {
                    string tsd = Path.GetFileName(dirs);
                    string ssd = Path.Combine(pathTarget, tsd); //对应的目标路
                    if (!CoverFile(dirs, ssd, FirstTar)) return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, such as a File.Copy failure, is logged and turned into false
                // instead of being thrown.
                LoggerAI.LogError($"复制文件发生异常：" + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// 获取升级包地址
        /// </summary>
        /// <param name="verStr"></param>
        /// <param name="downUrl"></param>
        /// <returns></returns>
        public static bool GetVersionInfo(string verStr, out string downUrl)
        {
            // This uses the same envelope as GetScaelAIVersion but sends a different app id and
            // the caller's version. On success, the download address is taken from remark, not
            // fullUrl.
            downUrl = "";
            string mac = CommonHelper.GetNetAdapterInfo();
            Dictionary<string, object> versionParameter = new Dictionary<string, object>
            {
                {"appId", "SCALEAI20SDK"},
                {"clerkId", "9001"},
                {"mac", mac},
                {"osType", "2"},
                {"version", verStr}
            };
            var jsonParameter = new Dictionary<string, object>
            {
                { "timestamp", CommonHelper.ConvertDateTimeInt(DateTime.Now, false) },
                {"terminalType", "SCALEAI20SDK"},
                {"deviceId", Km_WmAceSetting.Ym_poscode},
                {"localMac", mac},
                {"sn", Km_WmAceSetting.Ym_snno},
                {"terminalId", ""},
                { "reqData", versionParameter }
            };
            string url = "https://iot-api.prod.example/api/queryUpgradeVersion";
            //秘钥
            string salt = "YOUR_IOT_SALT_PROD";
            int env = Km_WmAceSetting.ReadIni_Int("AIScale", "iot_environment", 0);
            if (env == 1)
            {
                url = "https://iot-api.test.example/api/queryUpgradeVersion";
                salt = "YOUR_IOT_SALT_TEST";
            }
            else if (env == 2)
            {
                url = "https://iot-api.dev.example/api/queryUpgradeVersion";
                salt = "YOUR_IOT_SALT_DEV";
            }
            url = Km_WmAceSetting.ReadIni_String("AIScale", "iot_url", url);
            // The signature is built the same way as in SendRequest, but the MerId filtering on
            // remark does not apply here.
            string sign = GetSign(jsonParameter, salt);
            jsonParameter.Add("sign", sign);
            string jsonStr = CommonHelper.ConvertJson(jsonParameter);
            if (!XddApiHelper.HttpByC("POST", url, "application/json", 30000, jsonStr, out string result))
            {
                // On failure, downUrl carries an error message rather than an address, so callers
                // must check the return value first.
                downUrl = $"获取下载链接异常:{result}";
                return false;
            }

            JObject jobj = JsonConvert.DeserializeObject<JObject>(result);
            string code = jobj["code"].ToString();
            if (code == "0")
            {
                JObject data = JsonConvert.DeserializeObject<JObject>(jobj["data"].ToString());
                if (data["needUpgrade"]?.ToString().ToLower() == "true")
                {
                    downUrl = data["remark"].ToString();
                    return true;
                }
                else
                {
                    downUrl = "下载链接不存在，请联系系统管理员";
                    return false;
                }
            }
            else
            {
                downUrl = "下载链接不存在，请联系系统管理员";
                return false;
            }

        }

        /// <summary>
        /// 获取当前的升级工具并保存到本地
        /// </summary>
        /// <param name="Msg"></param>
        /// <returns></returns>
        private static bool GetDownTool(out string Msg)
        {
            Msg = "";
            try
            {
                string exePath = Path.Combine(Application.StartupPath, "kmupdatecom");
                FileHelper.GetDir(exePath);
                //文件存放目录
                string toolPath = Path.Combine(exePath, "km_updatecom.exe");
                string localVer = "0.0.0.0";
                if (File.Exists(toolPath))
                {
                    //获取文件版本信息
                    FileVersionInfo info = FileVersionInfo.GetVersionInfo(toolPath);
                    localVer = info.FileVersion;
                }
                var productType = "kmuniontool";
                //IOT迭代组件升级标识
                string mac = CommonHelper.GetNetAdapterInfo();
                var cur_ver = localVer;
                Dictionary<string, object> versionParameter = new Dictionary<string, object>
                {
                    { "appId", productType }, //产品标识
                    { "clerkId", "9001" }, //操作员标识，一般 9001
                    { "mac", mac }, //MAC地址
                    { "osType", "2" }, //设备类型 2 WINDOWS
                    { "version", cur_ver } //当前版本号
                };
                Dictionary<string, object> iotparameter = new Dictionary<string, object>
                {
                    {"timestamp", CommonHelper.ConvertDateTimeInt(DateTime.Now, false)}, //通讯时间戳
                    {"terminalType", "PC-UNIONPAY"}, //终端类型
                    {"deviceId", "888888"}, //通信设备标识
                    {"localMac", mac}, //终端机MAC地址
                    {"sn", mac}, //通信设备序列号
                    {"terminalId", ""}, //SDKToken
                    { "reqData", versionParameter } //业务请求
                };
                // SendRequest is reused, so the environment and URL selection and the remark
                // handling apply. deviceId is fixed and sn repeats the adapter string.
                var rest = SendRequest(iotparameter);
                // When no newer tool is offered, this still succeeds as long as a previously
                // downloaded copy exists on disk.
                if (!rest.Result)
                {
                    if (!File.Exists(toolPath))
                    {
                        Msg = "没有可获取的升级工具，无法进行在线升级";
                        return false;
                    }
                }
                else
                {
                    string toolZPath = Path.Combine(exePath, "km_updatecom.zip");
                    FileHelper.DeleteFile(toolZPath);
                    var res = XddApiHelper.Download(rest.DownUrl, toolZPath);
                    if (res == 0)
                    {
                        // The tool archive is unzipped into the tool folder, over the existing
                        // copy.
                        res = XddApiHelper.Unzip(toolZPath, exePath + "\\");
                        if (res == 0)
                        {
                            FileHelper.DeleteFile(toolZPath);
                        }
                        else
                        {
                            Msg = "升级工具解压失败,返回码:" + res.ToString();
                            return false;
                        }
                    }
                    else
                    {
                        Msg = "升级工具下载失败，返回码:" + res.ToString();
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Msg = "获取升级工具发生异常" + e.Message;
                return false;
            }
        }
        /// <summary>
        /// 更新在线
        /// </summary>
        /// <param name="iot"></param>
        /// <param name="Msg"></param>
        /// <returns></returns>
        private static bool _UpdateOnline(IOTResponse iot, out string Msg)
        {
            // Unlike UpdateOnline, this path requires only Result and not ForceUpdate, and the
            // upgrade is done by an external process instead of DownSdk.
            Msg = "";
            if (iot == null)
            {
                if (!XddApiHelper.HaveHttpHelper(out Msg)) return false;
                iot = GetScaelAIVersion();
            }
            if (!iot.Result)
            {
                Msg = iot.Desc;
                return false;
            }
            //获取当前的升级工具并保存到本地
            if (!GetDownTool(out Msg)) return false;

            //当升级时杀掉升级器
            try
            {
                KillUpdateProc();
                //传入参数
                ProcessStartInfo pro = new ProcessStartInfo
                {
                    FileName = Path.Combine(Application.StartupPath, "kmupdatecom", "km_updatecom.exe"),
                    UseShellExecute = false,
                    WorkingDirectory = Path.Combine(Application.StartupPath, "kmupdatecom"),
                    Arguments = "ScaleAI20",
                    CreateNoWindow = false
                };
                Process process = new Process { StartInfo = pro };
                if (!process.Start())
                {
                    Msg = "启动升级进程失败";
                    return false;
                }
                // The caller blocks until the updater exits. Exceptions while killing, starting or
                // waiting are ignored, and the method still returns true.
                process.WaitForExit();
            }
            catch (Exception)
            {
            }
            return true;
        }


        /// <summary>
        /// 关闭进程
        /// </summary>
        private static void KillUpdateProc()
        {
            try
            {
                // Process names are matched without the .exe extension. Each match is killed and
                // awaited in turn, and the first exception aborts the loop and is logged.
                Process[] currentUpdateProc = Process.GetProcessesByName("kmupdatecom");
                if (currentUpdateProc.Length > 0)
                {
                    foreach (Process item in currentUpdateProc)
                    {
                        item.Kill();
                        item.WaitForExit();
                        item.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                LoggerAI.LogError("关闭正在运行的进程发生异常:" + ex.Message);
            }
        }
    }
}
