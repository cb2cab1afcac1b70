/*
 * Adapts a third-party recognition SDK, reached through one static AiHttp client, to the scale
 * program's IAiJob contract. It covers starting and initializing the engine, activation, product
 * sync, matching at weighing time, feedback marks, study-data export and import, and product image
 * lookup and download. Init must succeed before matching is useful: the static InitFlag records
 * its progress and every instance shares it, while error texts are kept per instance through
 * SetErrMsg and read back by ConvertMsgByCode. Item identifiers sent to the SDK are the barcode
 * when Km_WmAceSetting.MATCHBAR is 1 and the item number otherwise, and the reverse mapping in
 * image matching depends on that same choice.
 */
using Km_CalculateWeightScale.Common;
using Km_CalculateWeightScale.Entity;
using Lib_Common.Control;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using YoYo.YuTooAiSDK;
using YoYo.YuTooAiSDK.Model;

namespace Km_CalculateWeightScale.AIScale20.AIFactory
{
    /// <summary>
    /// 由图算法
    /// </summary>
    public class AiJob_Yoyo : IAiJob
    {
        /// <summary>
        /// Holds the latest message for each error code, kept per instance. SetErrMsg overwrites it
        /// and ConvertMsgByCode reads it, so the text must be asked for on the same instance that
        /// returned the code.
        /// </summary>
        private Dictionary<int, string> DicErrMsg = new Dictionary<int, string>();
        const string VendorCode = "YOUR_VENDOR_CODE";
        const string VendorKey = "YOUR_VENDOR_KEY";
        const string SdkDir = "YoYoSDK";
        /// <summary>
        /// One SDK client for the whole type, built when the type is first used. LogPrint is static
        /// so it can be handed to the logger here. Because the client is static, Init, UnInit and
        /// every other call on any instance drive the same engine.
        /// </summary>
        static readonly AiHttp sdk = new AiHttp(new AiLogger.Print(LogPrint));
        /// <summary>
        /// Init state shared by every instance: -2 not started or released, -1 start in progress, 0
        /// ready, -8002, -8003 or -8004 last start failed. MachingItem and BindPos only refuse while it is
        /// -2 or -1, so after a failed start they still call the engine.
        /// </summary>
        private static int InitFlag = -2;

        /// <summary>
        /// Returns 0 once the engine is started and initialized. It returns -8002 when the SDK
        /// folder is missing or Run fails, -8003 after the fourth failed Init reply, and -8004 when
        /// anything else throws. A repeat call after success returns 0 at once, but only after the
        /// folder check.
        /// </summary>
        public override int Init()
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(Path.Combine(Application.StartupPath, SdkDir));
                // This check runs before the InitFlag test, so a missing SDK folder makes even an
                // already initialized engine report -8002 on the next Init.
                if (!di.Exists)
                {
                    string errMsg = "由由算法SDK文件夹["+ SdkDir + "]不存在，请在慧眼AI设置中下载算法SDK";
                    SetErrMsg(-8002, errMsg);
                    LoggerAI.LogInfo(errMsg);
                    return -8002;
                }
                if (InitFlag == 0)
                {
                    LoggerAI.LogInfo("已经初始化成功，此次忽略...");
                    return 0;
                }
                // Marking start-up as in progress makes BindPos and MachingItem refuse while Sleep
                // below lets other UI events run.
                InitFlag = -1;
                // Run is given the relative path ./YoYoSDK, which is resolved against the current
                // directory, so the directory is set to the application folder first.
                Directory.SetCurrentDirectory(Application.StartupPath);
                LoggerAI.LogDetail("由图AI识别进程启动···");

                //启动算法
                PublicReply startup = sdk.Run(VendorCode, VendorKey, new AiHttp.GetPluDataFunc(GetPluData), "./" + SdkDir);
                // A null or non-Ok reply from Run leaves InitFlag at -8002. GetPluData, handed to
                // Run above, supplies an empty non-demo product list.
                if (startup == null || startup.Code != ReplyCodeType.Ok)
                {
                    string errMsg = "启动SDK失败:" + (startup == null ? "空结果" : startup.Msg);
                    SetErrMsg(-8002, errMsg);
                    LoggerAI.LogInfo(errMsg);
                    InitFlag = -8002;
                    return -8002;
                }

                #region 初始化算法
                LoggerAI.LogDetail("由图AI服务初始化...");
                // Up to four attempts with a two-second pause after each failure. Only the fourth
                // failure records error -8003, and then Init stops and reports that error.
                // An attempt that throws also pauses, and if the fourth one throws, the loop ends
                // with no error recorded.
                for (int cnt = 0; cnt < 4; cnt++)
                {
                    try
                    {
                        PublicReply ret_init = sdk.AiClient.Init();
                        if (ret_init == null || ret_init.Code != YoYo.YuTooAiSDK.Model.ReplyCodeType.Ok)
                        {
                            //启动失败
                            if (cnt <3)
                            {
                                LoggerAI.LogInfo("初始化SDK失败:" + (ret_init == null ? "空结果" : ret_init.Msg));
                                //初始化失败
                                LoggerAI.LogInfo("尝试重新初始化");
                                Sleep(2);
                                continue;

                            }
                            //启动失败
                            string errMsg = "初始化SDK失败:" + (ret_init == null ? "空结果" : ret_init.Msg);
                            SetErrMsg(-8003, errMsg);
                            LoggerAI.LogInfo(errMsg);
                            InitFlag = -8003;
                            return -8003;
                        }
                        // An Ok reply ends the retries. A success on the fourth try comes after
                        // three two-second pauses, so about six seconds after the first attempt.
                        break;

                    }
                    catch (Exception ex)
                    {
                        LoggerAI.LogInfo("初始化SDK异常:" + ex.Message);
                        //初始化失败
                        LoggerAI.LogInfo("尝试重新初始化");
                        Sleep(2);

                    }
                }

                #endregion


                //获取设备活锁状态
                GetDeviceInfoReply ret_info = sdk.AiClient.GetDeviceInfo();
                // Device information is optional: a null or failed reply is ignored and Init still
                // succeeds. On success the CdKey is stored in Km_WmAceSetting.Ym_snno as well as
                // logged.
                if (ret_info != null && ret_info.Status?.Code == ReplyCodeType.Ok)
                {
                    Km_WmAceSetting.Ym_snno = ret_info.ActivateInfo.CdKey;
                    //产品激活码 
                    LoggerAI.LogInfo("激活码:" + ret_info.ActivateInfo.CdKey);
                    //门店名称 
                    LoggerAI.LogInfo("门店名称:" + ret_info.ActivateInfo.ShopInfo.Name);
                    //门店联系人 
                    LoggerAI.LogInfo("门店联系人:" + ret_info.ActivateInfo.ShopInfo.Contact);
                    //门店联系电话 
                    LoggerAI.LogInfo("门店联系电话:" + ret_info.ActivateInfo.ShopInfo.Phone);
                }
                // Only this path sets InitFlag to 0, which Init's early return and the guards in
                // BindPos and MachingItem test.
                InitFlag = 0;
                return 0;
            }
            catch (Exception ex)
            {
                // Errors thrown by steps outside the retry loop land here, such as the directory
                // change, Run or GetDeviceInfo. This path records -8004 but writes no log entry.
                string errMsg = "初始化异常:" + ex.Message;
                SetErrMsg(-8004, errMsg);
                InitFlag = -8004;
                return -8004;
            }
        }

        /// <summary>
        /// Waits _time seconds while pumping the Windows message queue, so the window keeps
        /// responding during retries. Other UI handlers can run during that time, which is why
        /// InitFlag is set to -1 beforehand. Sleep(2) spins on DateTime.Now for about two seconds.
        /// </summary>
        private void Sleep(int _time)
        {
            DateTime dt = DateTime.Now;
            while ((DateTime.Now - dt).TotalSeconds < _time)
            {
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Activates the engine with the given CdKey and blank shop details and returns 0 or -8001.
        /// It refuses with -99999 only while InitFlag is -1; with -2 or a failed start it still
        /// calls the SDK.
        /// </summary>
        public override int BindPos(string str_snno = "")
        {
            if (InitFlag == -1)
            {
                SetErrMsg(-99999, "正在初始化");
                return -99999;

            }

            LoggerAI.LogInfo("由图 激活:" + str_snno);
            PublicReply ret = sdk.AiClient.Activate(new ActivateRequest
            {
                ActivateInfo = new ActivateInfo
                {
                    CdKey = str_snno,
                    ShopInfo = new ShopBaseInfo
                    {
                        Name = "",
                        Contact = "",
                        Phone = "",
                    }
                },
            });


            if (ret == null || ret.Code != ReplyCodeType.Ok)
            {
                string errMsg = "激活失败:" + (ret == null ? "空结果" : ret.Msg);
                SetErrMsg(-8001, errMsg);
                LoggerAI.LogInfo(errMsg);
                return -8001;
            }
            return 0;
        }

        /// <summary>
        /// Clears learned data by syncing the fixed demo list from GetPluDataDemo, marked IsDemo,
        /// rather than calling a delete method. A null or non-Ok reply gives -8007.
        /// </summary>
        public override int Clear()
        {
            LoggerAI.LogInfo("由图 删除学习数据");
            PublicReply ret = sdk.AiClient.PluSync(GetPluDataDemo());
            if (ret == null || ret.Code != ReplyCodeType.Ok)
            {
                string errMsg = "删除失败:" + (ret == null ? "空结果" : ret.Msg);
                SetErrMsg(-8007, errMsg);
                LoggerAI.LogInfo(errMsg);
                return -8007;
            }
            return 0;
        }
        /// <summary>
        /// Builds the list used by Clear: two entries, codes 001 and 002, both unlocked and on
        /// sale. The empty list set in the initializer is replaced at once.
        /// </summary>
        private PluSyncRequest GetPluDataDemo()
        {
            PluSyncRequest temp = new PluSyncRequest
            {
                IsDemo = true,
                PluList = new List<PluStatusInfo>()
            };

            temp.PluList = new List<PluStatusInfo>() {
                new PluStatusInfo{
                    Plu = new PluInfo{
                        Code = "001",
                        Name = "示例数据1"
                    },
                    IsLock = false,
                    IsSale = true
                },
                new PluStatusInfo{
                    Plu = new PluInfo{
                        Code = "002",
                        Name = "示例数据2"
                    },
                    IsLock = false,
                    IsSale = true
                }
            };

            return temp;
        }

        /// <summary>
        /// Does nothing and reports success, so single items are never removed from the engine
        /// through this method.
        /// </summary>
        public override int DelItem(LocalItemInfo info)
        {
            return 0;
        }

        /// <summary>
        /// Fetches the study data, asks the user for a folder and writes the text there. Each
        /// failure returns -8005 with its message stored, including a null reply, empty data and a
        /// cancelled dialog. path stays empty on every failure that happens before a folder is
        /// chosen.
        /// </summary>
        public override int Export(out string path)
        {
            path = "";
            try
            {
                GetStudyDataReply ret = sdk.AiClient.GetStudyData();
                if (ret == null || ret.Status == null)
                {
                    string errMsg = "获取学习数据失败，空结果";
                    SetErrMsg(-8005, errMsg);
                    LoggerAI.LogInfo(errMsg);
                    return -8005;
                }
                if (ret.Status.Code != ReplyCodeType.Ok)
                {
                    string errMsg = ret.Status.Msg;
                    SetErrMsg(-8005, errMsg);
                    LoggerAI.LogInfo(errMsg);
                    return -8005;
                }
                if (string.IsNullOrEmpty(ret.StudyData))
                {
                    string errMsg = "学习数据为空";
                    SetErrMsg(-8005, errMsg);
                    LoggerAI.LogInfo(errMsg);
                    return -8005;
                }

                FolderBrowserDialog fb = new FolderBrowserDialog { Description = "请选择保存路径" };
                if (fb.ShowDialog() != DialogResult.OK || string.IsNullOrEmpty(fb.SelectedPath))
                {
                    string errMsg = "未选择导出数据存储路径";
                    SetErrMsg(-8005, errMsg);
                    LoggerAI.LogInfo(errMsg);
                    return -8005;
                }

                // The file is named after StudyDataMd5 when one is supplied, as <md5>.zip in the
                // chosen folder, and otherwise studydata.data. Import accepts only a 32-character
                // file name, so a file named studydata.data fails its check because studydata has
                // 9 characters.
                path = fb.SelectedPath + "\\studydata.data";

                if (!string.IsNullOrEmpty(ret.StudyDataMd5))
                {
                    path = fb.SelectedPath + "\\" + ret.StudyDataMd5 + ".zip";
                }
                //写入文件
                using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write))
                {
                    // The text is written as UTF-8 bytes, matching Import, which decodes the file
                    // with UTF-8.
                    byte[] data = Encoding.UTF8.GetBytes(ret.StudyData);
                    fs.Write(data, 0, data.Length);
                    fs.Flush();
                }
                return 0;
            }
            catch (Exception ex)
            {
                string errMsg = ex.Message;
                SetErrMsg(-8005, errMsg);
                LoggerAI.LogInfo(errMsg);
                return -8005;
            }
        }

        /// <summary>
        /// Loads a study-data file and sends it in Cover mode, using the file name without its
        /// extension as the MD5. Every failure returns -8006, including a thrown exception.
        /// </summary>
        public override int Import(string path)
        {
            try
            {
                //简单判断一下
                string studyMd5 = Path.GetFileNameWithoutExtension(path);
                //md5 32位;
                if (string.IsNullOrEmpty(studyMd5) || studyMd5.Length != 32)
                {
                    // Only the length is checked, so any 32-character name passes, such as the one
                    // Export writes from StudyDataMd5. The name is not compared with the file's
                    // content here.
                    string errMsg = "学习数据MD5不合法";
                    SetErrMsg(-8006, errMsg);
                    LoggerAI.LogInfo(errMsg);
                    return -8006;
                }
                SetStudyDataRequest param = new SetStudyDataRequest
                {
                    Mode = YoYo.YuTooAiSDK.Model.SetStudyModeType.Cover,
                    StudyDataMd5 = studyMd5
                };
                using (FileStream fs = new FileStream(path, FileMode.Open))
                {
                    byte[] buff = new byte[fs.Length];
                    // The file is read with a single Read call. If that call returns fewer bytes
                    // than the file length, the import stops with -8006 and does not read further.
                    if (fs.Read(buff, 0, (int)fs.Length) != fs.Length)
                    {
                        string errMsg = "读取学习数据失败";
                        SetErrMsg(-8006, errMsg);
                        LoggerAI.LogInfo(errMsg);
                        return -8006;
                    }
                    param.StudyData = Encoding.UTF8.GetString(buff);
                }

                PublicReply ret = sdk.AiClient.SetStudyData(param);
                if (ret.Code != ReplyCodeType.Ok)
                {
                    string errMsg = ret.Msg;
                    SetErrMsg(-8006, errMsg);
                    LoggerAI.LogInfo(errMsg);
                    return -8006;
                }
                return 0;
            }
            catch (Exception ex)
            {
                string errMsg = "导入异常" + ex.Message;
                SetErrMsg(-8006, errMsg);
                LoggerAI.LogInfo(errMsg);
                return -8006;
            }
        }

        /// <summary>
        /// Runs one recognition for the current scale reading and fills rsp. It refuses before
        /// calling the SDK while InitFlag is -1 or -2. After the call, a null or non-Ok reply gives
        /// -7001 and an exception gives -7002.
        /// </summary>
        public override int MachingItem(ref Km_MatchRsp rsp)
        {
            if (InitFlag == -1)
            {
                rsp.RetMsg = "算法初始化中，请稍后再试。";
                SetErrMsg(-7001, rsp.RetMsg);
                return InitFlag;
            }
            if (InitFlag == -2)
            {
                rsp.RetMsg = "算法未初始化，请检查算法文件是否完整";
                rsp.RetCode = -7001;
                SetErrMsg(rsp.RetCode, rsp.RetMsg);
                return rsp.RetCode;
            }

            try
            {
                // The Stable text must parse as a boolean. "True" gives WeightStatusType.Stable,
                // while "1" or a missing value gives Unstable.
                bool stable = ConvertToBool(Km_ScaleCommon.km_scalefun.ScaleParm?.Stable?.Trim());
                // The weight text is multiplied by 1000 and rounded to an integer: "0.35" becomes
                // 350, and a missing or unparseable value becomes 0.
                int weight = (int)Math.Round(ConvertToDouble(Km_ScaleCommon.km_scalefun.ScaleParm?.Weight) * 1000);
                LoggerAI.LogDetail($"开始识别:重量{weight}  稳重{stable}");
                // MaxNum is taken from Km_WmAceSetting.MatchCnt, and MatchType is always Forced.
                AiMatchingRequest param = new AiMatchingRequest
                {
                    MaxNum = Km_WmAceSetting.MatchCnt,
                    MatchType = MatchingType.Forced,
                    Weight = weight,
                    Stable = stable == true ? WeightStatusType.Stable : WeightStatusType.Unstable
                };
                AiMatchingReply ret = sdk.AiClient.AiMatching(param);
                if (ret == null || ret.Status == null)
                {
                    rsp.RetCode = -7001;
                    rsp.RetMsg = "识别返回空结果";
                    LoggerAI.LogInfo(rsp.RetMsg);
                    return -7001;
                }
                if (ret.Status.Code != ReplyCodeType.Ok)
                {
                    rsp.RetCode = -7001;
                    rsp.RetMsg = $"识别异常：{ret.Status.Code} {ret.Status.Msg}";
                    LoggerAI.LogInfo(rsp.RetMsg);
                    return -7001;
                }
                rsp.RetCode = 0;
                rsp.RetMsg = "成功";
                // The identify id is kept as text in MatchingId. FeedBack parses it back with
                // long.Parse, so it must reach FeedBack unchanged.
                rsp.MatchingId = ret.IdentifyID.ToString();
                rsp.Data = new List<Km_MatchDetail>();
                LoggerAI.LogDetail($"识别成功 识别ID->{ret.IdentifyID} 重试机制->第{ret.MatchIndex}次 结果数->{ret.PluList.Count}");
                // Only each candidate's Code is copied into rsp.Data, in the order the engine
                // returned them. That code is the barcode or the item number, depending on
                // MATCHBAR.
                foreach (var detail in ret.PluList)
                {
                    rsp.Data.Add(new Km_MatchDetail { ProductCode = detail.Code });
                }
                return 0;
            }
            catch (Exception ex)
            {
                rsp.RetCode = -7002;
                rsp.RetMsg = "识别异常：" + ex.Message;
                LoggerAI.LogInfo(rsp.RetMsg);
                return -7002;
            }
        }

        /// <summary>
        /// Marks which item was chosen for the match in rsp, sending MarkType.Feedback with the
        /// identify id from MachingItem. An empty or non-numeric MatchingId makes long.Parse throw,
        /// which returns -7002, as a null or non-Ok reply does.
        /// </summary>
        public override int FeedBack(LocalItemInfo info, Km_MatchRsp rsp)
        {
            try

            {
                string itemCode = "";
                // The code follows the same MATCHBAR rule as the sync and image methods, so the
                // mark names the product by the identifier the sync lists use.
                if (Km_WmAceSetting.MATCHBAR == 1)
                {
                    itemCode = info.BAR.ToString();
                    LoggerAI.LogDetail("标记" + itemCode);
                }
                else
                {
                    itemCode = info.ItemNo;
                }
                AiMarkRequest param = new AiMarkRequest
                {
                    IdentifyID = long.Parse(rsp.MatchingId),
                    MarkType = MarkType.Feedback,
                    Plu = new PluInfo
                    {
                        Code = itemCode,
                        Name = info.ItemName
                    },
                    PluSaleInfo = new PluSaleInfo
                    {
                        Sales = 20,
                        PriceUnit = PriceUnitType.PerKg,
                        Price = 100,
                        SalePrice = 80,
                        Amount = 1600,
                        BarCode = info.ItemSubno
                    }

                };
                // The sale details in the request are fixed numbers, the same for every item. Only
                // BarCode comes from the item, taken from ItemSubno.
                PublicReply ret = sdk.AiClient.AiMark(param);
                if (ret == null)
                {
                    string errMsg = "标记返回空结果";
                    SetErrMsg(-7002, errMsg);
                    LoggerAI.LogInfo(errMsg);
                    return -7002;
                }
                if (ret.Code != ReplyCodeType.Ok)
                {
                    string errMsg = "标记失败:" + ret.Msg;
                    SetErrMsg(-7002, errMsg);
                    LoggerAI.LogInfo(errMsg);
                    return -7002;
                }
                return 0;
            }
            catch (Exception ex)
            {
                string errMsg = "标记异常:" + ex.Message;
                SetErrMsg(-7002, errMsg);
                LoggerAI.LogInfo(errMsg);
                return -7002;
            }
        }

        /// <summary>
        /// Works like FeedBack but for a manual choice: the identify id arrives as sessionid and
        /// the mark type is Manual. Failure messages are stored under -7003.
        /// </summary>
        public override int FeedBack_Hand(string sessionid, LocalItemInfo info)
        {
            try
            {
                string itemCode = "";
                if (Km_WmAceSetting.MATCHBAR == 1)
                {
                    itemCode = info.BAR.ToString();
                    LoggerAI.LogDetail("标记" + itemCode);
                }
                else
                {
                    itemCode = info.ItemNo;
                }
                AiMarkRequest param = new AiMarkRequest
                {
                    IdentifyID = long.Parse(sessionid),
                    MarkType = MarkType.Manual,
                    Plu = new PluInfo
                    {
                        Code = itemCode,
                        Name = info.ItemName
                    },
                    PluSaleInfo = new PluSaleInfo
                    {
                        Sales = 20,
                        PriceUnit = PriceUnitType.PerKg,
                        Price = 100,
                        SalePrice = 80,
                        Amount = 1600,
                        BarCode = info.ItemSubno
                    }

                };
                PublicReply ret = sdk.AiClient.AiMark(param);
                if (ret == null)
                {
                    string errMsg = "人工标记返回空结果";
                    SetErrMsg(-7003, errMsg);
                    LoggerAI.LogInfo(errMsg);
                    return -7002;
                }
                if (ret.Code != ReplyCodeType.Ok)
                {
                    string errMsg = "人工标记失败:" + ret.Msg;
                    SetErrMsg(-7003, errMsg);
                    LoggerAI.LogInfo(errMsg);
                    return -7003;
                }
                return 0;
            }
            catch (Exception ex)
            {
                string errMsg = "人工标记异常:" + ex.Message;
                SetErrMsg(-7003, errMsg);
                LoggerAI.LogInfo(errMsg);
                return -7003;
            }
        }

        /// <summary>
        /// Asks the SDK to open its recognition-area window. Every path returns true. A null reply,
        /// a non-Ok reply or an exception is logged and shown to the user from the finally block,
        /// which runs after the return value is fixed.
        /// </summary>
        public override bool OpenCameraAreaOut()
        {
            string errMsg = "";
            try
            {
                LoggerAI.LogInfo("打开识别区域配置窗口...");
                PublicReply ret = sdk.AiClient.ShowCameraAreaView();
                if (ret == null)
                {
                    errMsg = "打开识别区域调整窗口失败，返回为空";
                    return true;
                }
                if (ret.Code != YoYo.YuTooAiSDK.Model.ReplyCodeType.Ok)
                {
                    errMsg = "打开识别区域调整窗口失败，" + ret.Msg;
                    return true;
                }
                LoggerAI.LogInfo("打开识别区域配置窗口 成功");
                return true;
            }
            catch (Exception ex)
            {
                errMsg = "打开识别区域调整窗口异常，" + ex.Message;
                return true;
            }
            finally
            {
                // errMsg stays empty only on the success path, so the alert appears just for
                // failures.
                if (errMsg != "")
                {
                    LoggerAI.LogInfo(errMsg);
                    MessageBoxEx.ShowAlert(errMsg, null);
                }
            }
        }

        /// <summary>
        /// Copies the current camera image bytes into pic. pic stays null on any failure, and a
        /// null Status throws and is caught, so every failure returns -6001.
        /// </summary>
        public override int GetBitmap(out byte[] pic)
        {
            pic = null;
            try
            {
                GetCameraStreamReply ret = sdk.AiClient.GetCameraImage();
                if (ret == null)
                {
                    string errMsg = "获取秤盘图片失败 空结果";
                    SetErrMsg(-6001, errMsg);
                    LoggerAI.LogInfo(errMsg);
                    return -6001;
                }
                if (ret.Status.Code != YoYo.YuTooAiSDK.Model.ReplyCodeType.Ok)
                {
                    string errMsg = "获取秤盘图片失败 描述:" + ret.Status.Msg;
                    SetErrMsg(-6001, errMsg);
                    LoggerAI.LogInfo(errMsg);
                    return -6001;
                }
                pic = ret.ImgData;
                return 0;
            }
            catch (Exception ex)
            {
                string errMsg = "获取秤盘图片失败 异常:" + ex.Message;
                SetErrMsg(-6001, errMsg);
                LoggerAI.LogInfo(errMsg);
                return -6001;
            }
        }

        /// <summary>
        /// The ref values come back unchanged and the result is always 0.
        /// </summary>
        public override int GetCameraPoint(ref int x, ref int y, ref int width, ref int height)
        {
            return 0;

        }

        /// <summary>
        /// Ignores the given area and returns 0.
        /// </summary>
        public override int SaveCameraPoint(int x, int y, int width, int height)
        {
            return 0;
        }

        /// <summary>
        /// Camera selection is ignored and reported as success.
        /// </summary>
        public override int SetCamera(int num = 0)
        {
            return 0;
        }

        /// <summary>
        /// Makes no SDK call: it only shows the notice and returns 0. The caller can forget the
        /// stored code locally, while the engine's activation is left as it was.
        /// </summary>
        public override int UnBindPos(string str_snno)
        {
            MessageBoxEx.ShowAlert("由图算法无法在本地解绑，本操作仅在本机解除记忆激活码，以便您能进行切换算法等操作。实际解绑激活码请您联系由图厂商进行操作。", null);
            return 0;
        }

        /// <summary>
        /// InitFlag is reset before the SDK call, so MachingItem refuses and Init goes through the
        /// full start again even if this release call fails. Every outcome returns 0.
        /// </summary>
        public override int UnInit()
        {
            InitFlag = -2;
            try
            {
                LoggerAI.LogDetail("识别服务释放......");
                PublicReply ret = sdk.AiClient.UnInit();
                if (ret == null)
                {
                    LoggerAI.LogInfo("识别服务释放  返回空结果......");
                    return 0;
                }
                if (ret.Code != YoYo.YuTooAiSDK.Model.ReplyCodeType.Ok)
                {
                    LoggerAI.LogInfo("识别服务释放 失败  " + ret.Msg);
                    return 0;
                }
                LoggerAI.LogDetail("识别服务释放 成功......");
                return 0;
            }
            catch (Exception ex)
            {
                LoggerAI.LogError("识别服务释放 异常  " + ex.Message);
                return 0;
            }
        }

        #region 下载图片

        /// <summary>
        /// 匹配本地商品数据
        /// </summary>
        /// <returns></returns>
        private PluSyncRequest GetPluData()
        {
            // This overload is the callback given to sdk.Run in Init. It always returns a non-demo
            // request with no products.
            PluSyncRequest info = new PluSyncRequest
            {
                IsDemo = false,
                PluList = new List<PluStatusInfo>()
            };
            return info;
        }

        /// <summary>
        /// Builds the sync request for SysnItem, one unlocked, on-sale entry per item, and a null
        /// list gives an empty request. With MATCHBAR 1, an item number missing from ERPItems
        /// yields a null Code that is still added, unlike GetBatchMatchImages, which skips such
        /// items.
        /// </summary>
        private PluSyncRequest GetPluData(List<ItemImaPath> items)
        {
            PluSyncRequest info = new PluSyncRequest
            {
                IsDemo = false,
                PluList = new List<PluStatusInfo>()
            };
            if (items != null)
            {
                foreach (var item in items)
                {
                    string itemCode = item.Itemno;
                    if (Km_WmAceSetting.MATCHBAR == 1)
                    {
                        var localItem = Km_WmAceSetting.ERPItems.Find(x => x.ItemNo == itemCode);
                        itemCode = localItem?.BAR.ToString();
                    }
                    //新增匹配
                    info.PluList.Add(new PluStatusInfo
                    {
                        Plu = new PluInfo
                        {
                            Code = itemCode,
                            Name = item.ItemName
                        },
                        IsLock = false,
                        IsSale = true,
                    });
                }
            }
            return info;
        }

        /// <summary>
        /// Sends the full product list through PluSync. A null reply returns -8007, and a non-Ok
        /// reply or an exception returns -8008.
        /// </summary>
        public override int SysnItem(List<ItemImaPath> items)
        {
            try
            {
                PluSyncRequest param = GetPluData(items);
                PublicReply ret = sdk.AiClient.PluSync(param);
                if (ret == null)
                {
                    string errMsg = "同步失败:" + (ret == null ? "空结果" : ret.Msg);
                    SetErrMsg(-8007, errMsg);
                    LoggerAI.LogInfo(errMsg);
                    return -8007;
                }
                if (ret == null || ret.Code != ReplyCodeType.Ok)
                {
                    string errMsg = "同步失败:" + (ret == null ? "空结果" : ret.Msg);
                    SetErrMsg(-8008, errMsg);
                    LoggerAI.LogInfo(errMsg);
                    return -8008;
                }
                return 0;
            }
            catch (Exception ex)
            {
                string errMsg = ex.Message;
                SetErrMsg(-8008, errMsg);
                LoggerAI.LogInfo(errMsg);
                return -8008;
            }
        }


        /// <summary>
        /// 批量匹配商品图片URL
        /// 
        /// 调用时机: 商品散量数据发生变
        /// Km_WmAceSetting.ERPItemsPath 保存相关数据
        /// </summary>
        /// <returns></returns>
        public override int GetBatchMatchImages()
        {
            // Only items with MatchMode 0 and no local ImaPath are looked up. Items whose code
            // resolves to empty are left out of the request.
            List<PluInfo> Plus = new List<PluInfo>();
            foreach (var item in Km_WmAceSetting.ERPItemsPath)
            {
                //只匹配本地的
                if (item.MatchMode == 0 && string.IsNullOrEmpty(item.ImaPath))
                {
                    string itemCode = item.Itemno;
                    if (Km_WmAceSetting.MATCHBAR == 1)
                    {
                        var localItem = Km_WmAceSetting.ERPItems.Find(x => x.ItemNo == itemCode);
                        itemCode = localItem?.BAR.ToString();
                    }
                    if (!string.IsNullOrEmpty(itemCode))
                    {
                        Plus.Add(new PluInfo
                        {
                            Name = item.ItemName,
                            Code = itemCode,
                        });
                    }
                }
            }
            PluMatchRequest matchData = new PluMatchRequest
            {
                PluList = Plus
            };
            // One PluMatch call covers the whole list. Results are written back into the shared
            // ERPItemsPath entries as ImageUrl, for DownImag_new to download later.
            PluMatchReply ret = sdk.AiClient.PluMatch(matchData);
            LoggerAI.LogDetail(ret.ToJson());
            if (ret == null || ret.Status.Code != ReplyCodeType.Ok)
            {
                string errMsg = "下载配图失败:" + (ret == null ? "空结果" : ret.Status.Msg);
                SetErrMsg(-8009, errMsg);
                LoggerAI.LogInfo(errMsg);
                return -8009;
            }
            if (ret.ResultList == null)
            {
                return 0;
            }
            foreach (var item in ret.ResultList)
            {
                //暂时只取第一张
                if (item.IconList != null && item.IconList.Count > 0)
                {
                    ItemImaPath imagePath = null;
                    // The result code is mapped back to an item number by the rule used to build
                    // the request. With MATCHBAR 1 it is parsed as an int barcode and looked up in
                    // ERPItems first: code 12345 finds the item whose BAR is 12345, and then that
                    // item's ERPItemsPath entry.
                    if (Km_WmAceSetting.MATCHBAR == 1)
                    {
                        //使用条码，需要通过条码获取itemNo
                        var itemRef = Km_WmAceSetting.ERPItems.Find(x => x.BAR == int.Parse(item.PluStatusInfo.Plu.Code));
                        imagePath = Km_WmAceSetting.ERPItemsPath.Find(x => x.Itemno == itemRef.ItemNo);
                    }
                    else
                    {
                        //请使用商品编码
                        imagePath = Km_WmAceSetting.ERPItemsPath.Find(x => x.Itemno == item.PluStatusInfo.Plu.Code);
                    }
                    if (imagePath != null)
                    {
                        // Only the first icon URL is kept. Results without icons, or without a
                        // matching entry, leave ImageUrl untouched.
                        imagePath.ImageUrl = item.IconList[0];
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Downloads the URL that GetBatchMatchImages stored for the item code and returns the
        /// relative path through ImagPath. With no entry or no stored URL it returns 0 with
        /// ImagPath empty, so callers must check the path, not the result code.
        /// </summary>
        public override int DownImag_new(string code, string name, ref string ImagPath)
        {
            ImagPath = "";
            //与第三方不同 这里无法保存在本地 下载图片用URL匹配的图片导出
            var item = Km_WmAceSetting.ERPItemsPath.Find(x => x.Itemno == code);
            if (item == null)
            {
                return 0;
            }
            if (string.IsNullOrEmpty(item.ImageUrl))
            {
                return 0;
            }
            // For Itemno "1001 " and a URL ending in /a.png, this gives wmdigitImages\1001.png,
            // placed under ScaleAIFile in the startup folder.
            ImagPath = "wmdigitImages\\" + item.Itemno.Trim() + Path.GetExtension(item.ImageUrl);
            string pathimag = Path.Combine(Application.StartupPath, "ScaleAIFile", ImagPath);
            // The old file is removed before downloading. If the download then fails, no file
            // exists at the path returned in ImagPath.
            if (File.Exists(pathimag))
            {
                FileHelper.DeleteFile(pathimag);
            }
            GetImageByUrl(item.ImageUrl, pathimag);
            // Clearing ImageUrl means each stored URL is downloaded once. A repeat call for the
            // same code returns an empty path until GetBatchMatchImages runs again.
            item.ImageUrl = "";
            return 0;
        }
        /// <summary>
        /// Returns true after the download, and false after logging any exception. The callers in
        /// this class ignore the result.
        /// </summary>
        private bool GetImageByUrl(string ImageUrl, string targetPath)
        {
            try
            {
                WebClient myWebClient = new WebClient();
                Stream stream = myWebClient.OpenRead(ImageUrl);
                stream.Close();
                myWebClient.Dispose();
                myWebClient.DownloadFile(ImageUrl, targetPath);
                return true;
            }
            catch (Exception ex)
            {
                LoggerAI.LogError($"GetImageByUrl 异常链接{ImageUrl}  原因{ex.Message}");
                return false;
            }


        }

        /// <summary>
        /// 下载版本支持一个相应返回多个图片
        /// </summary>
        /// <param name="code"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public override DownImageMultiResponse DownImageMulti(string code, string name)
        {
            // Matches one local item and downloads all its icons. The first goes to wmdigitImages,
            // with the relative path in rsp.Path; the rest go to ScaleAIFile\TempImageAI, with
            // full paths in rsp.OtherUrl. Match failures set RetCode -8010 and return at once.
            DownImageMultiResponse rsp = new DownImageMultiResponse();
            //与第三方不同 这里无法保存在本地 下载图片用URL匹配的图片导出
            LocalItemInfo item = Km_WmAceSetting.ERPItems.Find(x => x.ItemNo == code);

            // The request code follows the MATCHBAR rule used by the sync methods, and only the
            // first result of the reply is used.
            PluInfo plu = new PluInfo()
            {
                Name = item.ItemName,
                Code = Km_WmAceSetting.MATCHBAR == 1 ? item.BAR.ToString() : item.ItemNo
            };
            YoYo.YuTooAiSDK.Model.PluMatchRequest param = new YoYo.YuTooAiSDK.Model.PluMatchRequest
            {
                PluList = new List<PluInfo>() {
                    plu  }
            };

            YoYo.YuTooAiSDK.Model.PluMatchReply ret = sdk.AiClient.PluMatch(param);

            if (ret == null || ret.Status.Code != ReplyCodeType.Ok)
            {
                rsp.RetCode = -8010;
                rsp.RetMsg = "匹配商品图片失败:" + (ret == null ? "空结果" : ret.Status.Msg);
                return rsp;
            }
            if (ret.ResultList == null || ret.ResultList.Count == 0)
            {
                rsp.RetCode = -8010;
                rsp.RetMsg = "无匹配的商品图片";
                return rsp;
            }
            YoYo.YuTooAiSDK.Model.PluMatchInfo ref_data = ret.ResultList[0];
            if (ref_data.IconList == null || ref_data.IconList.Count == 0)
            {
                rsp.RetCode = -8010; 
                rsp.RetMsg="无匹配的商品图片";
                return rsp;
            }

            string _ImagPath = "wmdigitImages\\" + item.ItemNo.Trim() + Path.GetExtension(ref_data.IconList[0]);

            string pathimag = Path.Combine(Application.StartupPath, "ScaleAIFile", _ImagPath);
            if (File.Exists(pathimag))
            {
                FileHelper.DeleteFile(pathimag);
            }
            GetImageByUrl(ref_data.IconList[0], pathimag);
            rsp.Path = _ImagPath;
            //返回多张图片
            if (ref_data.IconList.Count > 1)
            {

                FileHelper.GetDir(Path.Combine(Application.StartupPath, "ScaleAIFile", "TempImageAI"));
                rsp.OtherUrl = new List<string>();
                // Icons from index 1 onward get numbered names: with three icons and item 1001,
                // these are 1001Other1 and 1001Other2, each with its URL's extension. Each path is
                // added to OtherUrl whether or not its download succeeded.
                for (int _i = 1; _i < ref_data.IconList.Count; _i++)
                {
                    pathimag = Path.Combine(Application.StartupPath, "ScaleAIFile", "TempImageAI", item.ItemNo.Trim() + "Other" + _i.ToString() + Path.GetExtension(ref_data.IconList[_i]));
                    GetImageByUrl(ref_data.IconList[_i], pathimag);
                    rsp.OtherUrl.Add(pathimag);


                }
            }

            rsp.RetCode = 0;
            return rsp;

        }


        /// <summary>
        /// Single-image form of DownImageMulti: it sends the same request and downloads only the
        /// first icon. Failures are stored under -8011, and the relative path is returned in
        /// ImagPath.
        /// </summary>
        public override int DownImag(string code, string name, ref string ImagPath)
        {
            ImagPath = "";
            //与第三方不同 这里无法保存在本地 下载图片用URL匹配的图片导出
            LocalItemInfo item = Km_WmAceSetting.ERPItems.Find(x => x.ItemNo == code);

            PluInfo plu = new PluInfo()
            {
                Name = item.ItemName,
                Code = Km_WmAceSetting.MATCHBAR == 1 ? item.BAR.ToString() : item.ItemNo
            };
            YoYo.YuTooAiSDK.Model.PluMatchRequest param = new YoYo.YuTooAiSDK.Model.PluMatchRequest
            {
                PluList = new List<PluInfo>() {
                    plu  }
            };

            YoYo.YuTooAiSDK.Model.PluMatchReply ret = sdk.AiClient.PluMatch(param);

            if (ret == null || ret.Status.Code != ReplyCodeType.Ok)
            {
                SetErrMsg(-8011, "匹配商品图片失败:" + (ret == null ? "空结果" : ret.Status.Msg));
                return -8011;
            }
            if (ret.ResultList == null || ret.ResultList.Count == 0)
            {
                SetErrMsg(-8011, "无匹配的商品图片");
                return -8011;
            }
            YoYo.YuTooAiSDK.Model.PluMatchInfo ref_data = ret.ResultList[0];
            if (ref_data.IconList == null || ref_data.IconList.Count == 0)
            {
                SetErrMsg(-8011, "无匹配的商品图片");
                return -8011;
            }
            string Path1 = "wmdigitImages\\" + item.ItemNo.Trim() + Path.GetExtension(ref_data.IconList[0]);
            string pathimag = Path.Combine(Application.StartupPath, "ScaleAIFile", Path1);
            if (File.Exists(pathimag))
            {
                FileHelper.DeleteFile(pathimag);
            }
            GetImageByUrl(ref_data.IconList[0], pathimag);
            ImagPath = Path1;
            return 0;
        }
        #endregion

        /// <summary>
        /// Reports the SDK download URL and the folder it belongs in. When GetVersionInfo fails,
        /// the out string is passed on as ErrMsg, with URL and folder left empty.
        /// </summary>
        public override SDKDownParm GetDownParm()
        {
            if (!IOT.IOT_Job.GetVersionInfo("1.0.0.3", out string downUrl))
            {
                return new Entity.SDKDownParm
                {
                    DownUrl = "",
                    DownDir = "",
                    ErrMsg = downUrl,
                };
            }
            return new Entity.SDKDownParm
            {
                DownUrl = downUrl,
                DownDir = System.IO.Path.Combine(Application.StartupPath, SdkDir)
            };
        }

        /// <summary>
        /// Returns true only when yutooaisdk.exe is in the SDK folder, whereas Init checks just
        /// that the folder exists.
        /// </summary>
        public override bool CheckFile()
        {
            string _dir = Path.Combine(Application.StartupPath, SdkDir);
            if (File.Exists(Path.Combine(_dir, "yutooaisdk.exe")))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// -9001 and -9003 have fixed texts. Any other code returns the last message SetErrMsg
        /// stored for it on this instance, or an empty string if none was stored.
        /// </summary>
        public override string ConvertMsgByCode(int code)
        {
            string _str = "";
            switch (code)
            {

                case -9001:
                    _str = "未检测到代理软件，请先检查代理是否已开启";
                    break;
                case -9003: //取消操作
                    _str = "用户取消操作";
                    break;

                default:
                    if (DicErrMsg.Keys.Contains(code))
                    {
                        _str = DicErrMsg[code].ToString();
                    }
                    break;
            }
            return _str;
        }

        /// <summary>
        /// Every button flag is on except ProbationVisible.
        /// </summary>
        public override UIInfo GetUIInfo()
        {
            UIInfo ui = new UIInfo
            {
                ExportVisible = true,
                ImportVisible = true,
                ImageVisible = true,
                ProbationVisible = false,
                ClearVisible = true,
                UnBindVisible = true,
                PreMatchVisible = true,
                MatchCntVisible = true
            };
            return ui;
        }

        /// <summary>
        /// Keeps only the latest message per code: two Export failures leave just the second text
        /// under -8005.
        /// </summary>
        private void SetErrMsg(int code, string ErrMsg)
        {
            if (DicErrMsg.Keys.Contains(code))
            {
                DicErrMsg[code] = ErrMsg;
            }
            else
            {
                DicErrMsg.Add(code, ErrMsg);
            }
        }

        /// <summary>
        /// Null, empty or unparseable text gives false. bool.TryParse accepts only true or false,
        /// in any letter case, so "1" gives false.
        /// </summary>
        private bool ConvertToBool(string _str)
        {
            bool _flag = false;
            try
            {
                if (string.IsNullOrEmpty(_str))
                {
                    return _flag;
                }
                if (!bool.TryParse(_str, out _flag))
                {
                    _flag = false;
                }
            }
            catch { }
            return _flag;
        }

        /// <summary>
        /// Null, empty or unparseable text gives 0. double.TryParse here uses the current culture's
        /// number format.
        /// </summary>
        private double ConvertToDouble(string _str)
        {
            double _v = 0;
            try
            {
                if (string.IsNullOrEmpty(_str))
                {
                    return _v;
                }
                if (!double.TryParse(_str, out _v))
                {
                    _v = 0;
                }
            }
            catch { }
            return _v;
        }

        /// <summary>
        /// Routes the SDK's log output into the AI detail log, prefixed with the level's character
        /// in brackets.
        /// </summary>
        public static void LogPrint(AiLogger.Level level, string msg)
        {
            LoggerAI.LogDetail($"[{AiLogger.LevelToChar(level)}]  {msg}");
        }
    }
}
