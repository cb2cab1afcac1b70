/*
 * Drives an external recognition plugin executable for a weighing scale and exchanges JSON
 * commands with it. Commands go by HTTP POST to a local port when UseSocket is 0, its starting
 * value, and otherwise as framed text over a TCP socket. Each operation builds a message whose
 * "cmd" comes from ServerCmd, sends it through SendRequest, checks that the reply echoes the same
 * cmd, and treats status "0" as success. Other replies are stored in DicErrMsg under the
 * operation's own negative code, which ConvertMsgByCode later returns. Init must come first: it
 * starts the background watchdog in ListenPorc, which relaunches the plugin, reconnects the socket
 * and re-runs Init after each restart. The static fields InitFlag, ExitFlag, UseLocalPic and
 * m_socket are shared by every instance and by that background task.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Km_CalculateWeightScale.Common;
using Km_CalculateWeightScale.Entity;
using Km_CalculateWeightScale.IOT;
using Lib_Common;
using Lib_Common.Control;

namespace Km_CalculateWeightScale.AIScale20.AIFactory
{
    /// <summary>
    /// Implements the IAiJob operations against the plugin. Most int-returning methods give 0 on
    /// success and a fixed negative code on failure, and the readable reason is then fetched with
    /// ConvertMsgByCode(code). MachingItem and Probation also return a few positive codes.
    /// </summary>
    public class AiJob_SF : IAiJob
    {
        /// <summary>
        /// 最后的错误提示消息
        /// </summary>
        private Dictionary<int, string> DicErrMsg = new Dictionary<int, string>();

        #region 参数
        /// <summary>
        /// 插件授权码，IOT授权码和SF授权码有些许的区别
        /// </summary>
        private const string APPAUTH = "YOUR_APP_AUTH";

        /// <summary>
        /// 前缀
        /// </summary>
        private const string PAGE_PREFIX = "FEEE_";

        /// <summary>
        /// 后缀
        /// </summary>
        private const string PAGE_SUFFIX = "_EEEF";

        /// <summary>
        /// 管控的SF算法插件安装目录
        /// </summary>
        private const string SFDIR = "ScaleAIFileSF";

        /// <summary>
        /// 食方算法插件的进程名
        /// </summary>
        private const string SFPLUGIN = "SFScalePlugin";

        /// <summary>
        /// Socket连接对象
        /// </summary>
        private static Socket m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);

        /// <summary>
        /// 初始化句柄(状态值)
        /// -2: 未初始化
        /// -1: 初始化中....
        /// >=0: 初始化成功
        /// 小于0，初始化失败
        /// </summary>
        private static int InitFlag = -2;

        /// <summary>
        /// 是否启用Socket连接(方案1：采用Socket连接通讯 方案2: 采用HTTP接口通讯)
        /// </summary>
        private static int UseSocket = 0;

        /// <summary>
        /// 是否启用本地图库
        /// </summary>
        private static int UseLocalPic = 0;

        /// <summary>
        /// 退出标识
        /// </summary>
        private static bool ExitFlag = false;

        /// <summary>
        /// 线程锁
        /// </summary>
        private static object _lock = new object();

        #endregion

        /// <summary>
        /// Returns -8001 at once if the plugin executable is missing. Only the first call after
        /// InitFlag is -2 starts the watchdog. If InitFlag is already 0 the call returns 0 at once;
        /// otherwise it polls InitRequest for up to 30 seconds. The watchdog also calls this method
        /// after every relaunch but the first, having already set InitFlag to -1, so that call
        /// skips the watchdog start and goes straight to polling.
        /// </summary>
        public override int Init()
        {
            string Msg;
            int iRet;
            try
            {
                //判断SDK是否下载成功
                if (!File.Exists(Path.Combine(Application.StartupPath, SFDIR, "SFScalePlugin.exe")))
                {
                    // Recorded under the same code that is returned, so ConvertMsgByCode(-8001)
                    // gives this message.
                    SetErrMsg(-8001, "食方SDK未下载，请先在设置界面中下载算法SDK");
                    return -8001;
                }

                //初始化前，先启动服务
                lock (_lock)
                {
                    // A call arriving while the flag is -1 or a result code falls through to the
                    // checks below without starting a second watchdog.
                    if (InitFlag == -2)
                    {
                        InitFlag = -1;
                        ExitFlag = false;
                        // Returns immediately. The plugin is started on the background task, so
                        // the first InitRequest attempts may find nothing listening and get the
                        // -999999 retry result.
                        ListenPorc(this);
                    }
                }
                //首先判断是否已经初始化成功
                if (InitFlag == 0)
                {
                    // The plugin is already initialised, so no INITAI request is sent again.
                    LoggerAI.LogInfo("已经初始化成功，此次忽略...");
                    return 0;
                }

                //检查是否超时
                var start = DateTime.Now;
                // The 30-second limit is checked only between attempts. A single InitRequest that
                // waits out its 120-second HTTP timeout can therefore run well past it. Attempts
                // follow one another with no pause between them.
                int ret;
                while ((DateTime.Now - start).TotalSeconds < 30)
                {
                    ret = InitRequest(out Msg);
                    // -999999 means no usable reply (send failure or cmd mismatch), so the loop
                    // tries again. Any other value, 0 or -8001, is final and becomes InitFlag.
                    if (ret != -999999)
                    {
                        InitFlag = ret;
                        return ret;
                    }
                }
                // Killing the plugin makes the watchdog's WaitForExit return. If ExitFlag is still
                // false, the watchdog then relaunches the plugin and calls Init again.
                KillSFProc();
                SetErrMsg(-8001, "超时未初始化完成，请稍候重试.....");
                InitFlag = -8001;
                iRet = -8001;
            }
            catch (Exception e)
            {
                // Covers reply parsing errors raised inside InitRequest. InitFlag keeps whatever
                // value it had, which may still be -1.
                Msg = "初始化异常:" + e.Message;
                SetErrMsg(-8001, Msg);
                iRet = -8001;
            }
            return iRet;
        }

        /// <summary>
        /// 初始化请求
        /// </summary>
        /// <param name="Msg"></param>
        /// <returns></returns>
        private int InitRequest(out string Msg)
        {
            // -999999 is the sentinel that Init retries on. It is returned when the send fails or
            // the reply's cmd does not match; only a matching reply produces 0 or -8001.
            var ret = -999999;
            Msg = "";
            // Carries APPAUTH along with fixed camera and option values. The whole object is
            // logged through MaskSecret before sending.
            var obj = new JObject
            {
                {"cmd", new JValue((int)ServerCmd.INITAI)},
                {"appAuth", new JValue(APPAUTH)},
                {"cameraId", new JValue(0)},
                {"withPic", new JValue(false)},
                {"enableBaseLib", new JValue(true)}
            };
            string sReplyContent;
            // Allows the HTTP request 120 seconds; the socket path in SendRequest ignores this
            // value.
            if (!SendRequest(obj, out sReplyContent, 120))
            {
                Msg = sReplyContent;
                SetErrMsg(ret, Msg);
                return ret;
            }

            // A reply that is not a JSON object makes this cast throw. Init's catch then turns
            // that into -8001.
            var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

            if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.INITAI)
            {
                Msg = "返回CMD字段不一致，请检查！";
                SetErrMsg(ret, Msg);
                return ret;
            }
            // Compared as text, so a numeric 0 and a string "0" both count as success.
            if (objRsp["status"].ToString() == "0")
            {
                ret = 0;
                return ret;
            }

            // The plugin answered but refused, so the result is final and Init stops polling.
            ret = -8001;
            Msg = objRsp["message"].ToString();
            SetErrMsg(ret, Msg);
            return ret;
        }

        /// <summary>
        /// 授权
        /// </summary>
        /// <param name="str_snno"></param>
        /// <returns></returns>
        public override int BindPos(string str_snno = "")
        {
            string Msg;
            // Failure code for every failure path below, including a plugin refusal.
            var ret = -8003;

            // Rejected with -99999 while Init is polling, which is a different code from
            // MachingItem's -1 for the same state.
            if (InitFlag == -1)
            {
                SetErrMsg(-99999, "正在初始化");
                return -99999;
            }

            // The license comes from str_snno and is sent even when empty; the shop, merchant and
            // POS fields are fixed literals.
            var data = new JObject
            {
                ["license"] = str_snno,
                ["shopName"] = "示例门店",
                ["merchant"] = "示例商户",
                ["posNo"] = "POS1",
            };

            var obj = new JObject
            {
                { "cmd", new JValue((int)ServerCmd.ACTIVE) },
                { "data", data }
            };
            string sReplyContent;
            // This method has no try block. A reply that cannot be parsed, or a missing status or
            // message field, throws to the caller instead of returning -8003.
            if (!SendRequest(obj, out sReplyContent, 10))
            {
                Msg = sReplyContent;
                SetErrMsg(ret, Msg);
                return ret;
            }

            var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

            // The reply must echo the request's cmd. A missing cmd or a different one is treated
            // as failure, and int.Parse throws if cmd is not numeric. The same check recurs in
            // every command method below.
            if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.ACTIVE)
            {
                Msg = "返回CMD字段不一致，请检查！";
                SetErrMsg(ret, Msg);
                return ret;
            }
            if (objRsp["status"].ToString() == "0")
            {
                ret = 0;
                return ret;
            }

            Msg = objRsp["message"].ToString();
            SetErrMsg(ret, Msg);
            return ret;
        }

        /// <summary>
        /// 注销
        /// </summary>
        /// <param name="str_snno"></param>
        /// <returns></returns>
        public override int UnBindPos(string str_snno)
        {
            string Msg;
            // Failure code -8004; the request carries only the DEACTIVATE command.
            var ret = -8004;
            var obj = new JObject
            {
                { "cmd", new JValue((int)ServerCmd.DEACTIVATE)}
            };
            string sReplyContent;
            if (!SendRequest(obj, out sReplyContent, 10))
            {
                Msg = sReplyContent;
                SetErrMsg(ret, Msg);
                return ret;
            }

            var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

            if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.DEACTIVATE)
            {
                Msg = "返回CMD字段不一致，请检查！";
                SetErrMsg(ret, Msg);
                return ret;
            }
            if (objRsp["status"].ToString() == "0")
            {
                ret = 0;
                return ret;
            }

            Msg = objRsp["message"].ToString();
            SetErrMsg(ret, Msg);
            return ret;
        }

        /// <summary>
        /// 导入数据
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override int Import(string path)
        {
            string Msg;
            // Failure code -8024. The path is passed to the plugin unchanged as "file", so it must
            // be a path the plugin process can read.
            var ret = -8024;
            var obj = new JObject
            {
                { "cmd", new JValue((int)ServerCmd.IMPORTFTDB)},
                {"file", new JValue(path)}
            };
            string sReplyContent;
            // Allows 60 seconds over HTTP, instead of the 10 used by most commands.
            if (!SendRequest(obj, out sReplyContent, 60))
            {
                Msg = sReplyContent;
                SetErrMsg(ret, Msg);
                return ret;
            }

            var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

            if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.IMPORTFTDB)
            {
                Msg = "返回CMD字段不一致，请检查！";
                SetErrMsg(ret, Msg);
                return ret;
            }
            if (objRsp["status"].ToString() == "0")
            {
                ret = 0;
                return ret;
            }

            Msg = objRsp["message"].ToString();
            SetErrMsg(ret, Msg);
            return ret;
        }

        /// <summary>
        /// 导出数据
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public override int Export(out string path)
        {
            // Failure code -8023. path stays empty on every failure.
            string Msg;
            var ret = -8023;
            path = "";
            // Shows a modal folder dialog, so the call must come from a thread that can show
            // WinForms dialogs. Cancelling, or confirming with an empty selection, fails before
            // anything is sent.
            var fbd = new FolderBrowserDialog
            {
                Description = "请选择导出文件保存路径"
            };
            if (fbd.ShowDialog() != DialogResult.OK || string.IsNullOrEmpty(fbd.SelectedPath))
            {
                Msg = "未选择导出数据存储路径";
                SetErrMsg(ret, Msg);
                return ret;
            }
            var outputDir = fbd.SelectedPath;

            var obj = new JObject
            {
                { "cmd", new JValue((int)ServerCmd.EXPORTFTDB)},
                {"outputDir", new JValue(outputDir)}
            };
            string sReplyContent;
            if (!SendRequest(obj, out sReplyContent, 60))
            {
                Msg = sReplyContent;
                SetErrMsg(ret, Msg);
                return ret;
            }

            var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

            if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.EXPORTFTDB)
            {
                Msg = "返回CMD字段不一致，请检查！";
                SetErrMsg(ret, Msg);
                return ret;
            }
            if (objRsp["status"].ToString() == "0")
            {
                // The path returned comes from the plugin's "file" field, not from the folder the
                // user chose.
                path = objRsp["file"].ToString();
                ret = 0;
                return ret;
            }

            Msg = objRsp["message"].ToString();
            SetErrMsg(ret, Msg);
            return ret;
        }

        /// <summary>
        /// 清空数据箱
        /// </summary>
        /// <returns></returns>
        public override int Clear()
        {
            string Msg;
            // Failure code -8021. It sends REMOVEFEATURE with no "code" field, while DelItem sends
            // the same command with one.
            var ret = -8021;
            var obj = new JObject
            {
                { "cmd", new JValue((int)ServerCmd.REMOVEFEATURE)}
            };
            string sReplyContent;
            if (!SendRequest(obj, out sReplyContent, 10))
            {
                Msg = sReplyContent;
                SetErrMsg(ret, Msg);
                return ret;
            }

            var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

            if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.REMOVEFEATURE)
            {
                Msg = "返回CMD字段不一致，请检查！";
                SetErrMsg(ret, Msg);
                return ret;
            }
            if (objRsp["status"].ToString() == "0")
            {
                ret = 0;
                return ret;
            }

            Msg = objRsp["message"].ToString();
            SetErrMsg(ret, Msg);
            return ret;
        }

        /// <summary>
        /// 删除数据箱子商品
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public override int DelItem(LocalItemInfo info)
        {
            string Msg;
            // Failure code -8022.
            var ret = -8022;
            var itemno = info.ItemNo;
            // With MATCHBAR 1 the plugin knows products by barcode rather than item number.
            // FeedBack_Hand and SysnItem apply the same switch, so every identifier sent to the
            // plugin follows one scheme.
            if (Km_WmAceSetting.MATCHBAR == 1)
            {
                itemno = info.BAR.ToString();
            }

            // Reuses REMOVEFEATURE with a "code" field to remove a single product.
            var obj = new JObject
            {
                { "cmd", new JValue((int)ServerCmd.REMOVEFEATURE)},
                { "code", new JValue(itemno)}
            };
            string sReplyContent;
            if (!SendRequest(obj, out sReplyContent, 10))
            {
                Msg = sReplyContent;
                SetErrMsg(ret, Msg);
                return ret;
            }

            var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

            if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.REMOVEFEATURE)
            {
                Msg = "返回CMD字段不一致，请检查！";
                SetErrMsg(ret, Msg);
                return ret;
            }
            if (objRsp["status"].ToString() == "0")
            {
                ret = 0;
                return ret;
            }

            Msg = objRsp["message"].ToString();
            SetErrMsg(ret, Msg);
            return ret;
        }

        /// <summary>
        /// 称重识别
        /// </summary>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public override int MachingItem(ref Km_MatchRsp rsp)
        {
            // rsp.RetCode starts at -8010 so every failure exit leaves it there. Only success sets
            // 0 and the loading case sets 9005. The initialising exit below returns -1 but still
            // leaves RetCode at -8010.
            int ret = -8010;
            rsp.RetCode = -8010;

            // Returns InitFlag (-1), not ret, so the caller can tell "still initialising" apart
            // from a recognition failure.
            if (InitFlag == -1)
            {
                rsp.RetMsg = "算法初始化中，请稍后再试。";
                SetErrMsg(ret, rsp.RetMsg);
                return InitFlag;
            }

            // topK comes from Km_WmAceSetting.MatchCnt and controls how many candidates the plugin
            // returns.
            var obj = new JObject
            {
                { "cmd", new JValue((int)ServerCmd.RECOGNIZE)},
                { "topK", Km_WmAceSetting.MatchCnt}
            };
            string sReplyContent;
            if (!SendRequest(obj, out sReplyContent, 10))
            {
                rsp.RetMsg = sReplyContent;
                SetErrMsg(ret, rsp.RetMsg);
                return ret;
            }
            try
            {
                // Unlike most methods, reply parsing sits inside a try, so a malformed reply
                // becomes -8010 with a generic message.
                var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

                if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.RECOGNIZE)
                {
                    rsp.RetMsg = "返回CMD字段不一致，请检查！";
                    SetErrMsg(ret, rsp.RetMsg);
                    return ret;
                }

                if (objRsp["status"].ToString() == "0")
                {
                    // The requestId is kept as MatchingId so that FeedBack can send it back with
                    // CONFIRM for the same recognition.
                    rsp.MatchingId = objRsp["requestId"].ToString();
                    rsp.Data = new List<Km_MatchDetail>();

                    // Only each entry's "code" is copied, in the order the plugin returned them.
                    // An empty data array still counts as success, with an empty Data list.
                    if (objRsp["data"].Count() > 0)
                    {
                        for (var i = 0; i < objRsp["data"].Count(); i++)
                        {
                            rsp.Data.Add(new Km_MatchDetail() { ProductCode = objRsp["data"][i]["code"].ToString() });
                        }
                    }

                    rsp.RetCode = 0;
                    return 0;
                }
                else
                {
                    rsp.RetMsg = objRsp["message"].ToString();
                    // A refusal whose message says learning data is loading returns the positive
                    // 9005, both as the result and as RetCode, so the caller can tell it apart
                    // from a recognition failure.
                    if (rsp.RetMsg.Contains("正在装载学习数据"))
                    {
                        SetErrMsg(9005, rsp.RetMsg);
                        rsp.RetCode = 9005;
                        return 9005;
                    }
                    SetErrMsg(ret, rsp.RetMsg);
                    return ret;
                }
            }
            catch (Exception e)
            {
                // The exception text goes only to the log; the caller sees a fixed retry message.
                rsp.RetMsg = "识别未成功，请重试";
                SetErrMsg(ret, rsp.RetMsg);
                LoggerAI.LogError("识别异常:" + e.Message);
                return ret;
            }
        }

        /// <summary>
        /// 确定菜蔬机识别是否正确
        /// </summary>
        /// <param name="info"></param>
        /// <param name="rsp"></param>
        /// <returns></returns>
        public override int FeedBack(LocalItemInfo info, Km_MatchRsp rsp)
        {
            // rsp must be the response filled by MachingItem, since its MatchingId identifies the
            // recognition being confirmed.
            return FeedBack_Hand(rsp.MatchingId, info);
        }

        /// <summary>
        /// 手动确认返回菜品匹配结果
        /// </summary>
        /// <param name="sessionid"></param>
        /// <param name="info"></param>
        /// <returns></returns>
        public override int FeedBack_Hand(string sessionid, LocalItemInfo info)
        {
            string Msg;
            // Failure code -8009. sessionid is sent unchanged as requestId, so a manual
            // confirmation needs the MatchingId from an earlier recognition.
            var ret = -8009;
            var itemno = info.ItemNo;
            if (Km_WmAceSetting.MATCHBAR == 1) { itemno = info.BAR.ToString(); }

            // The code follows the same MATCHBAR barcode switch as DelItem and SysnItem; the name
            // is the local item name.
            var data = new JObject
            {
                ["code"] = itemno,
                ["name"] = info.ItemName
            };
            // requestId ties this confirmation to the recognition request the plugin issued.
            var obj = new JObject
            {
                { "cmd", new JValue((int)ServerCmd.CONFIRM) },
                { "requestId", new JValue(sessionid) },
                { "data", data}
            };

            string sReplyContent;
            if (!SendRequest(obj, out sReplyContent, 10))
            {
                Msg = sReplyContent;
                SetErrMsg(ret, Msg);
                return ret;
            }

            var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

            if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.CONFIRM)
            {
                Msg = "返回CMD字段不一致，请检查！";
                SetErrMsg(ret, Msg);
                return ret;
            }
            if (objRsp["status"].ToString() == "0")
            {
                ret = 0;
                return ret;
            }

            Msg = objRsp["message"].ToString();
            SetErrMsg(ret, Msg);
            return ret;
        }

        /// <summary>
        /// 获取整屏
        /// </summary>
        /// <param name="pic"></param>
        /// <returns></returns>
        public override int GetBitmap(out byte[] pic)
        {
            // pic stays null on every failure path.
            pic = null;
            string Msg;
            var ret = -8020;
            var obj = new JObject
            {
                { "cmd", new JValue((int)ServerCmd.GETONEPIC)}
            };
            string sReplyContent;
            if (!SendRequest(obj, out sReplyContent, 10))
            {
                Msg = sReplyContent;
                SetErrMsg(ret, Msg);
                return ret;
            }

            var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

            if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.GETONEPIC)
            {
                Msg = "返回CMD字段不一致，请检查！";
                SetErrMsg(ret, Msg);
                return ret;
            }
            if (objRsp["status"].ToString() == "0")
            {
                // The image arrives as base64 text in "img". Malformed text makes
                // Convert.FromBase64String throw to the caller. In socket mode this reply is kept
                // out of the detail log.
                pic = Convert.FromBase64String(objRsp["img"].ToString());
                ret = 0;
                return ret;
            }

            Msg = objRsp["message"].ToString();
            SetErrMsg(ret, Msg);
            return ret;
        }

        /// <summary>
        /// 反初始化
        /// </summary>
        /// <returns></returns>
        public override int UnInit()
        {
            // Both flags change before any request is sent, so the watchdog stops relaunching and
            // the next Init can start again even if QUIT fails.
            ExitFlag = true;
            InitFlag = -2;
            // In socket mode the method returns 0 without contacting the plugin.
            if (UseSocket == 0)
            {
                string Msg;
                var ret = -8002;
                var obj = new JObject
                {
                    { "cmd", new JValue((int)ServerCmd.QUIT)}
                };
                string sReplyContent;
                if (!SendRequest(obj, out sReplyContent, 10))
                {
                    Msg = sReplyContent;
                    SetErrMsg(ret, Msg);
                    return ret;
                }

                var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

                if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.QUIT)
                {
                    Msg = "返回CMD字段不一致，请检查！";
                    SetErrMsg(ret, Msg);
                    return ret;
                }
                if (objRsp["status"].ToString() == "0")
                {
                    ret = 0;
                    return ret;
                }

                Msg = objRsp["message"].ToString();
                SetErrMsg(ret, Msg);
                return ret;
            }
            return 0;
        }

        /// <summary>
        /// 打开识别区域配置窗口
        /// </summary>
        /// <returns></returns>
        public override bool OpenCameraAreaOut()
        {
            // Any error text collected here is logged and shown in an alert in the finally block.
            // The method returns true whether or not the window opened.
            string sret = "";
            try
            {
                LoggerAI.LogInfo("打开识别区域配置窗口...");
                // The flags choose which option panels the plugin's window shows; only camera
                // information is switched on.
                var obj = new JObject
                {
                    { "cmd", new JValue((int)ServerCmd.SHOWOPTIONWND)},
                    {"ShowActivateInfo", new JValue(false)},
                    {"ShowCameraInfo", new JValue(true)},
                    {"ShowTriggerInfo", new JValue(false)},
                    {"ShowFuncInfo", new JValue(false)},
                };
                string sReplyContent;
                if (!SendRequest(obj, out sReplyContent, 10))
                {
                    sret = sReplyContent;
                }
                else
                {
                    var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

                    if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.SHOWOPTIONWND)
                    {
                        sret = "返回CMD字段不一致，请检查！";
                    }
                    else if (objRsp["status"].ToString() != "0")
                    {
                        sret = objRsp["message"].ToString();
                    }
                }
            }
            catch (Exception e)
            {
                sret = "打开识别区域调整窗口异常，" + e.Message;
            }
            finally
            {
                // An empty sret means the request succeeded, so nothing is shown.
                if (sret != "")
                {
                    LoggerAI.LogInfo(sret);
                    MessageBoxEx.ShowAlert(sret, null);
                }
            }
            // Callers cannot learn the outcome from this value.
            return true;
        }

        /// <summary>
        /// 绘制区域
        /// </summary>
        /// <returns></returns>
        public override bool OpenDrawPolygon()
        {
            // Returns true without contacting the plugin.
            return true;
        }

        /// <summary>
        /// 获取称重俯视窗口
        /// </summary>
        /// <returns></returns>
        public override CameraPointSetting GetCameraPoint()
        {
            string Msg;
            // Returns null on every failure. -8005 is recorded for send failures and cmd mismatch,
            // but a plugin refusal is only written to the error log.
            var ret = -8005;
            var obj = new JObject
            {
                { "cmd", new JValue((int)ServerCmd.GETAREA2)}
            };
            string sReplyContent;
            if (!SendRequest(obj, out sReplyContent, 10))
            {
                Msg = sReplyContent;
                SetErrMsg(ret, Msg);
                return null;
            }

            var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

            if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.GETAREA2)
            {
                Msg = "返回CMD字段不一致，请检查！";
                SetErrMsg(ret, Msg);
                return null;
            }
            if (objRsp["status"].ToString() == "0")
            {
                // The corner names map one to one (topLeft to LeftTop, topRight to RightTop,
                // bottomLeft to LeftBottom, bottomRight to RightBottom), matching what
                // SaveCameraPoint sends. int.Parse throws on a non-integer coordinate.
                return new CameraPointSetting
                {
                    LeftTop = new Point(int.Parse(objRsp["data"]["topLeft"]["x"].ToString()), int.Parse(objRsp["data"]["topLeft"]["y"].ToString())),
                    RightTop = new Point(int.Parse(objRsp["data"]["topRight"]["x"].ToString()), int.Parse(objRsp["data"]["topRight"]["y"].ToString())),
                    LeftBottom = new Point(int.Parse(objRsp["data"]["bottomLeft"]["x"].ToString()), int.Parse(objRsp["data"]["bottomLeft"]["y"].ToString())),
                    RightBottom = new Point(int.Parse(objRsp["data"]["bottomRight"]["x"].ToString()), int.Parse(objRsp["data"]["bottomRight"]["y"].ToString())),
                };
            }
            // The null-conditional keeps a missing message field from throwing while logging.
            LoggerAI.LogError("食方 GetCameraPoint 获取点位异常:" + objRsp["message"]?.ToString());
            return null;
        }

        /// <summary>
        /// 保存称重俯视窗口点位
        /// </summary>
        /// <param name="pointSet"></param>
        /// <returns></returns>
        public override int SaveCameraPoint(CameraPointSetting pointSet)
        {
            string Msg;
            // Failure code -8006.
            var ret = -8006;
            var p1 = pointSet.LeftTop;
            var p2 = pointSet.RightTop;
            var p3 = pointSet.LeftBottom;
            var p4 = pointSet.RightBottom;
            // Each corner becomes an {x, y} object of integer pixel coordinates.
            var t1 = new JObject
            {
                ["x"] = p1.X,
                ["y"] = p1.Y,
            };
            var t2 = new JObject
            {
                ["x"] = p2.X,
                ["y"] = p2.Y,
            };
            var t3 = new JObject
            {
                ["x"] = p3.X,
                ["y"] = p3.Y,
            };
            var t4 = new JObject
            {
                ["x"] = p4.X,
                ["y"] = p4.Y,
            };
            // Uses the same corner field names that GetCameraPoint reads, so saved points read
            // back unchanged.
            var data = new JObject
            {
                { "topLeft", t1 },
                { "topRight", t2 },
                { "bottomLeft", t3 },
                { "bottomRight", t4 },
            };
            var obj = new JObject
            {
                { "cmd", new JValue((int)ServerCmd.SETAREA2)},
                { "data", data}
            };
            string sReplyContent;
            if (!SendRequest(obj, out sReplyContent, 10))
            {
                Msg = sReplyContent;
                SetErrMsg(ret, Msg);
                return ret;
            }

            var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

            if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.SETAREA2)
            {
                Msg = "返回CMD字段不一致，请检查！";
                SetErrMsg(ret, Msg);
                return ret;
            }
            if (objRsp["status"].ToString() == "0")
            {
                ret = 0;
                return ret;
            }

            Msg = objRsp["message"].ToString();
            SetErrMsg(ret, Msg);
            return ret;
        }

        /// <summary>
        /// 获取称重俯视窗口点位
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public override int GetCameraPoint(ref int x, ref int y, ref int width, ref int height)
        {
            // Returns 0 without contacting the plugin, leaving all four ref values as the caller
            // passed them.
            return 0;
        }

        /// <summary>
        /// 保存称重俯视窗口点位
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public override int SaveCameraPoint(int x, int y, int width, int height)
        {
            // Returns 0 without sending anything; the corner-based overload is the one that saves
            // an area.
            return 0;
        }

        /// <summary>
        /// 切换相机编号
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public override int SetCamera(int num = 0)
        {
            // Returns 0 without contacting the plugin, whatever num is.
            return 0;
        }

        /// <summary>
        /// 同步指定商品
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        public override int SysnItem(List<ItemImaPath> items)
        {
            string Msg;
            // Failure code -8007.
            var ret = -8007;

            var products = new List<Dictionary<string, string>>();
            foreach (var item in items)
            {
                var code = item.Itemno;
                if (Km_WmAceSetting.MATCHBAR == 1)
                {
                    // Barcodes are looked up in Km_WmAceSetting.ERPItems by item number. An item
                    // with no match is still sent, with a null code.
                    var temp = Km_WmAceSetting.ERPItems.Find(x => x.ItemNo == code);
                    code = temp != null ? temp.BAR.ToString() : null;
                }
                // Each product goes to the plugin as a name and code pair.
                var dic = new Dictionary<string, string> { { "name", item.ItemName }, { "code", code } };
                products.Add(dic);
            }

            // Built as a dictionary, so the Dictionary overload of SendRequest is used, with its
            // fixed 60-second HTTP timeout.
            var obj = new Dictionary<string, object>
            {
                { "cmd", (int)ServerCmd.UPDATEPRODS },
                { "data", products }
            };
            string sReplyContent;
            // A null items list would already have thrown in the foreach above.
            if (!SendRequest(obj, out sReplyContent))
            {
                Msg = sReplyContent;
                SetErrMsg(ret, Msg);
                return ret;
            }

            var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

            if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.UPDATEPRODS)
            {
                Msg = "返回CMD字段不一致，请检查！";
                SetErrMsg(ret, Msg);
                return ret;
            }
            if (objRsp["status"].ToString() == "0")
            {
                ret = 0;
                return ret;
            }

            Msg = objRsp["message"].ToString();
            SetErrMsg(ret, Msg);
            return ret;
        }

        /// <summary>
        /// 下载商品配图
        /// </summary>
        /// <param name="code"></param>
        /// <param name="name"></param>
        /// <param name="ImagPath"></param>
        /// <returns></returns>
        public override int DownImag(string code, string name, ref string ImagPath)
        {
            // Delegates to DownImag_new with the same arguments.
            return DownImag_new(code, name, ref ImagPath);
        }

        /// <summary>
        /// 下载商品配图 new
        /// </summary>
        /// <param name="code"></param>
        /// <param name="name"></param>
        /// <param name="ImagPath"></param>
        /// <returns></returns>
        public override int DownImag_new(string code, string name, ref string ImagPath)
        {
            ImagPath = "";

            //优先匹配本地图库
            if (UseLocalPic == 1)
            {
                // Takes effect only after GetLocalPic set UseLocalPic. An empty result falls
                // through to a plugin download.
                ImagPath = GetLocalPicPath(name);
                if (ImagPath != "")
                {
                    return 0;
                }
            }

            //文件名称非法字符
            var item_img = (name + ".jpg").Replace(" ", "");
            // Spaces are removed from the name first. If the name still has characters that are
            // invalid in a file name, the code is used instead; for example, a name "A/B" with
            // code 123 gives 123.jpg. If both are invalid, no image is requested.
            if (item_img.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                item_img = code + ".jpg";
                if (item_img.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    LoggerAI.LogError("商品编码" + code + "名称" + name + "非法，无法获取配图");
                    return 0;
                }
            }
            // The download target is an absolute path under StartupPath\ScaleAIFile\wmdigitImages,
            // and the plugin is told to save there.
            ImagPath = Path.Combine(Application.StartupPath, "ScaleAIFile", "wmdigitImages", item_img);

            //删除
            if (File.Exists(ImagPath))
            {
                // Any earlier file is removed first, so the existence check after the reply
                // reflects this download only.
                File.Delete(ImagPath);
            }

            // The plugin looks the sample up by name, not code, and writes it to savefile itself.
            var obj = new JObject
            {
                {"cmd", new JValue((int) ServerCmd.PRODSAMPLE)},
                {"name", new JValue(name)},
                {"savefile", new JValue(ImagPath)},
            };
            string sReplyContent;
            // Transport and cmd failures are only logged and never recorded in DicErrMsg, so
            // ConvertMsgByCode has nothing for them.
            if (!SendRequest(obj, out sReplyContent, 10))
            {
                ImagPath = "";
                LoggerAI.LogError("配图异常:" + sReplyContent);
                return 0;
            }
            var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

            if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.PRODSAMPLE)
            {
                ImagPath = "";
                LoggerAI.LogError("配图异常:返回CMD字段不一致，请检查！");
                return 0;
            }
            if (objRsp["status"].ToString() == "0")
            {
                //查询文件是否下载成功
                if (!File.Exists(ImagPath))
                {
                    // If the expected file is missing, the same path with every space removed
                    // (including spaces in the folder part) is checked, and that file is copied to
                    // the expected path.
                    var bak_path = ImagPath.Replace(" ", "");
                    if (File.Exists(bak_path))
                    {
                        File.Copy(bak_path, ImagPath);
                    }
                }
                //判断图片是否正常（查询文件是否配图成功）
                if (ImageHelper.GetImageFromFile(ImagPath) == null)
                {
                    // A file that ImageHelper cannot load as an image is renamed to .webp in the
                    // same folder, after deleting any earlier .webp. If the move fails, the
                    // exception is ignored and ImagPath keeps the .jpg name.
                    var bak_path = Path.GetFileNameWithoutExtension(ImagPath) + ".webp";
                    bak_path = Path.Combine(Application.StartupPath, "ScaleAIFile", "wmdigitImages", bak_path);
                    try
                    {
                        FileHelper.DeleteFile(bak_path);
                        File.Move(ImagPath, bak_path);
                        ImagPath = bak_path;
                    }
                    catch (Exception) { }
                }
                // Only the file name is kept, prefixed with the wmdigitImages folder, to form the
                // relative path callers store.
                ImagPath = "wmdigitImages\\" + Path.GetFileName(ImagPath);
                return 0;
            }
            // The plugin refused, so no path is returned.
            ImagPath = "";
            LoggerAI.LogError("配图失败:" + objRsp["message"]?.ToString());
            return 0;
        }

        /// <summary>
        /// 是否优先匹配原本插件目录图库
        /// </summary>
        /// <param name="code"></param>
        /// <param name="name"></param>
        public override void GetLocalPic(string code = "", string name = "")
        {
            // Reset on every call, so the preference lasts only until the next call and is set
            // again only by a Yes answer.
            UseLocalPic = 0;
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SFScalePlugin\\sample");
            var dirInfo = new DirectoryInfo(folder);
            if (dirInfo.Exists && dirInfo.GetFiles().Length > 0)
            {
                // With no name, any file in the sample folder triggers the question. With a name,
                // the question is asked only if that name has a .jpg or .png sample.
                if (name == "")
                {
                    if (MsgBox.ShowYesNo("检测到原食方插件目录存在商品配图数据，下载配图是否优先从插件目录获取图片？") == DialogResult.Yes)
                    {
                        UseLocalPic = 1;
                    }
                }
                else
                {
                    if (File.Exists(Path.Combine(folder, name + ".jpg")) || File.Exists(Path.Combine(folder, name + ".png")))
                    {
                        if (MsgBox.ShowYesNo("检测到原食方插件目录存在商品配图数据，下载配图是否优先从插件目录获取图片？") == DialogResult.Yes)
                        {
                            UseLocalPic = 1;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks for name.jpg, then name.png, in the plugin's sample folder under roaming
        /// application data. It copies the file into wmdigitImages, replacing any existing copy,
        /// and returns the wmdigitImages-relative path. It returns an empty string when neither
        /// file exists or when any step throws; the exception is logged.
        /// </summary>
        private string GetLocalPicPath(string name)
        {
            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SFScalePlugin\\sample");
                var src_path = Path.Combine(folder, name + ".jpg");
                if (!File.Exists(src_path))
                {
                    src_path = Path.Combine(folder, name + ".png");
                    if (!File.Exists(src_path))
                    {
                        return "";
                    }
                }

                var des_path = Path.Combine(Application.StartupPath, "ScaleAIFile", "wmdigitImages", Path.GetFileName(src_path));
                if (File.Exists(des_path))
                {
                    FileHelper.DeleteFile(des_path);
                }
                //复制文件
                File.Copy(src_path, des_path);
                return "wmdigitImages\\" + Path.GetFileName(des_path);
            }
            catch (Exception e)
            {
                LoggerAI.LogError("匹配食方算法原配图发生异常:" + e.Message);
                return "";
            }
        }

        /// <summary>
        /// 返回错误码信息
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public override string ConvertMsgByCode(int code)
        {
            // Returns the last message this instance recorded under code, or an empty string if
            // none was recorded.
            var info = "";
            if (DicErrMsg.Keys.Contains(code))
            {
                info = DicErrMsg[code].ToString();
            }
            return info;
        }

        /// <summary>
        /// 试用
        /// </summary>
        /// <returns></returns>
        public override int Probation()
        {
            string Msg;
            // Failure code -8011. The method returns 0 for a valid license or a granted trial, 1
            // when the plugin is already activated, and -8011 otherwise. Everything runs inside
            // one try, so parsing or version errors also end as -8011.
            var ret = -8011;
            try
            {
                //查询插件授权状态
                var obj = new Dictionary<string, object>
                {
                    { "cmd", (int)ServerCmd.QUERYLICENSESTATE }
                };
                string sReplyContent;
                if (!SendRequest(obj, out sReplyContent))
                {
                    Msg = sReplyContent;
                    SetErrMsg(ret, Msg);
                    return ret;
                }

                var objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

                if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.QUERYLICENSESTATE)
                {
                    Msg = "返回CMD字段不一致，请检查！";
                    SetErrMsg(ret, Msg);
                    return ret;
                }

                // "data" is turned into text and parsed again, which works whether the plugin
                // sends it as a nested object or as a JSON string.
                objRsp = (JObject)JsonConvert.DeserializeObject(objRsp["data"].ToString());

                //1：已授权 2：未授权 3：试用已过期
                if (objRsp["state"].ToString() == "1")
                {
                    // A licensed state with non-negative remaining days stores the expiry date in
                    // the registry and succeeds. A negative value falls through to the trial
                    // request below.
                    var cnt = int.Parse(objRsp["remainingDays"].ToString());
                    if (cnt >= 0)
                    {
                        // The date is remaining days from today with the time fixed at the end of
                        // the day; for example, 5 remaining days called on day D store D+5
                        // 23:59:59.
                        RegHelper.SetRegValue("ProbationDate", DateTime.Now.AddDays(cnt).ToString("yyyy-MM-dd 23:59:59"));
                        return 0;
                    }
                }
                else if (objRsp["state"].ToString() == "2")
                {
                    // The unlicensed state asks whether a serial is already active. If it is, the
                    // license is saved in Km_WmAceSetting.Ym_snno and 1 is returned; if not, the
                    // trial path continues.
                    obj = new Dictionary<string, object>
                    {
                        { "cmd", (int)ServerCmd.ISACTIVE }
                    };
                    if (!SendRequest(obj, out sReplyContent))
                    {
                        Msg = sReplyContent;
                        SetErrMsg(ret, Msg);
                        return ret;
                    }

                    objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

                    if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.ISACTIVE)
                    {
                        Msg = "返回CMD字段不一致，请检查！";
                        SetErrMsg(ret, Msg);
                        return ret;
                    }
                    objRsp = (JObject)JsonConvert.DeserializeObject(objRsp["data"].ToString());

                    // The value is compared as text, so 1 and "1" both count as activated.
                    if (objRsp["activated"].ToString() == "1")
                    {
                        Km_WmAceSetting.Ym_snno = objRsp["license"].ToString();
                        return 1;
                    }
                }

                //判断食方插件文件是否正确
                var cur_file = Path.Combine(Application.StartupPath, SFDIR, "SFScalePlugin.exe");
                if (File.Exists(cur_file))
                {
                    var version = new Version(FileVersionInfo.GetVersionInfo(cur_file).FileVersion) < new Version(
                        "3.5.203.551");
                    if (version)
                    {
                        Msg = "算法文件版本较低，推荐您点击[下载算法SDK文件]更新算法文件";
                        SetErrMsg(ret, Msg);
                        return ret;
                    }
                }
                else
                {
                    Msg = "算法文件不存在，请先点击[下载算法SDK文件]更新算法文件";
                    SetErrMsg(ret, Msg);
                    return ret;
                }

                // Reached for the expired state, for unlicensed but inactive plugins, and for
                // negative remaining days; it asks the plugin to start a free trial.
                obj = new Dictionary<string, object>
                {
                    { "cmd", (int)ServerCmd.FREETRIAL }
                };
                if (!SendRequest(obj, out sReplyContent))
                {
                    Msg = sReplyContent;
                    SetErrMsg(ret, Msg);
                    return ret;
                }

                objRsp = (JObject)JsonConvert.DeserializeObject(sReplyContent);

                if (objRsp["cmd"] == null || int.Parse(objRsp["cmd"].ToString()) != (int)ServerCmd.FREETRIAL)
                {
                    Msg = "返回CMD字段不一致，请检查！";
                    SetErrMsg(ret, Msg);
                    return ret;
                }

                if (objRsp["status"].ToString() == "0")
                {
                    return 0;
                }

                Msg = "试用失败:" + objRsp["message"].ToString();
                SetErrMsg(ret, Msg);
                // A refused trial clears both registry values, so a stale ProbationDate does not
                // survive.
                RegHelper.SetRegValue("Probation", "0");
                RegHelper.SetRegValue("ProbationDate", "");
                return ret;
            }
            catch (Exception e)
            {
                Msg = "试用异常！" + e.Message;
                SetErrMsg(ret, Msg);
                return ret;
            }
        }

        /// <summary>
        /// 提示升级
        /// </summary>
        /// <returns></returns>
        public override string GetVerTip()
        {
            //判断食方插件文件是否正确
            var cur_file = Path.Combine(Application.StartupPath, SFDIR, "SFScalePlugin.exe");
            if (File.Exists(cur_file))
            {
                var version = new Version(FileVersionInfo.GetVersionInfo(cur_file).FileVersion) < new Version(
                    "3.5.203.551");
                if (version)
                {
                    return  "算法文件版本较低，推荐您点击[下载算法SDK文件]更新算法文件";
                }
            }
            else
            {
                return "算法SDK未下载，请先点击[下载算法SDK文件]获取算法文件";
            }
            return "";
        }

        #region 私有方法

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="Msg"></param>
        /// <param name="timeOut"></param>
        /// <returns></returns>
        private bool SendRequest(JObject obj, out string Msg, int timeOut = 10)
        {
            // In HTTP mode timeOut is used as the request timeout. The socket branch below always
            // waits up to 60 seconds, whatever timeOut is.
            if (UseSocket == 0)
            {
                return PostRequest(CommonHelper.ConvertToJson(obj), timeOut, out Msg);
            }
            // Msg is set before any exit so the out parameter is always assigned.
            Msg = "";
            //检测连接状态
            if (!m_socket.Connected)
            {
                Msg = "Socket连接异常";
                return false;
            }

            try
            {
                // cmd is read first so that a WEIGHTCHANGED notification can return right after
                // sending, without waiting for a reply.
                var cmd = int.Parse(obj["cmd"].ToString());
                LoggerAI.LogDetail("发送数据:" + MaskSecret(CommonHelper.ConvertToJson(obj)));
                // The compact JSON is wrapped in the frame markers and UTF-8 encoded.
                var buffer = Encoding.UTF8.GetBytes(PAGE_PREFIX + obj.ToString(Newtonsoft.Json.Formatting.None) + PAGE_SUFFIX);
                m_socket.Send(buffer);
                //重量变化通知，不需要返回值
                if (cmd == (int)ServerCmd.WEIGHTCHANGED)
                {
                    // No reply is read for this command, so Msg stays empty.
                    return true;
                }

                var sp = DateTime.Now;
                while ((DateTime.Now - sp).TotalSeconds < 60)
                {
                    //獲取返回數據
                    var dataBuffer = new byte[2 * 1024 * 1024];
                    // Receive blocks, so the 60-second limit is checked only after some data
                    // arrives. A reply is accepted only when one Receive returns a chunk that both
                    // starts with the prefix and ends with the suffix; any other chunk is logged
                    // and discarded.
                    var len = m_socket.Receive(dataBuffer);
                    if (len > 0)
                    {
                        //返回消息
                        var dataMsg = Encoding.UTF8.GetString(dataBuffer, 0, len);
                        if (dataMsg.StartsWith(PAGE_PREFIX) && dataMsg.EndsWith(PAGE_SUFFIX))
                        {
                            // Strips the five-character markers at each end; for example, a
                            // 12-character frame holding "{}" yields Substring(5, 2), which is
                            // "{}".
                            Msg = dataMsg.Substring(5, dataMsg.Length - 10);
                            // Screen captures are left out of the detail log because their replies
                            // carry large base64 image data.
                            if (cmd != (int)ServerCmd.GETONEPIC)
                            {
                                LoggerAI.LogDetail("返回数据:" + Msg);
                            }
                            return true;
                        }
                        LoggerAI.LogDetail("不完整的报文:" + dataMsg);
                    }
                }
                // Reached only if a Receive returns after the 60 seconds have passed without a
                // complete frame.
                Msg = "Socket通讯超时";
                return false;
            }
            catch (Exception e)
            {
                Msg = "Socket通讯异常：" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="Msg"></param>
        /// <returns></returns>
        private bool SendRequest(Dictionary<string, object> obj, out string Msg)
        {
            // Same behaviour as the JObject overload, except that the HTTP timeout is fixed at 60
            // seconds and the request text is logged without MaskSecret.
            if (UseSocket == 0)
            {
                return PostRequest(CommonHelper.ConvertToJson(obj), 60, out Msg);
            }
            Msg = "";
            //检测连接状态
            if (!m_socket.Connected)
            {
                Msg = "Socket连接异常";
                return false;
            }

            try
            {
                var cmd = int.Parse(obj["cmd"].ToString());
                // The dictionary is serialised once and that text is both logged and sent.
                var json = CommonHelper.ConvertToJson(obj);
                LoggerAI.LogDetail("发送数据:" + json);
                var buffer = Encoding.UTF8.GetBytes(PAGE_PREFIX + json + PAGE_SUFFIX);
                m_socket.Send(buffer);
                //重量变化通知，不需要返回值
                if (cmd == (int)ServerCmd.WEIGHTCHANGED)
                {
                    return true;
                }

                var sp = DateTime.Now;
                while ((DateTime.Now - sp).TotalSeconds < 60)
                {
                    //獲取返回數據
                    var dataBuffer = new byte[2 * 1024 * 1024];
                    var len = m_socket.Receive(dataBuffer);
                    if (len > 0)
                    {
                        //返回消息
                        var dataMsg = Encoding.UTF8.GetString(dataBuffer, 0, len);
                        if (dataMsg.StartsWith(PAGE_PREFIX) && dataMsg.EndsWith(PAGE_SUFFIX))
                        {
                            Msg = dataMsg.Substring(5, dataMsg.Length - 10);
                            if (cmd != (int)ServerCmd.GETONEPIC)
                            {
                                LoggerAI.LogDetail("返回数据:" + Msg);
                            }
                            return true;
                        }
                        LoggerAI.LogDetail("不完整的报文:" + dataMsg);
                    }
                }
                Msg = "Socket通讯超时";
                return false;
            }
            catch (Exception e)
            {
                Msg = "Socket通讯异常：" + e.Message;
                return false;
            }
        }

        /// <summary>
        /// 记录错误消息
        /// </summary>
        /// <param name="code"></param>
        /// <param name="ErrMsg"></param>
        private void SetErrMsg(int code, string ErrMsg)
        {
            // Only the latest message per code is kept, and each one is also written to the info
            // log.
            if (DicErrMsg.Keys.Contains(code))
            {
                DicErrMsg[code] = ErrMsg;
            }
            else
            {
                DicErrMsg.Add(code, ErrMsg);
            }
            LoggerAI.LogInfo(ErrMsg);
        }

        /// <summary>
        /// 获取界面版本信息
        /// </summary>
        /// <returns></returns>
        public override UIInfo GetUIInfo()
        {
            
            var bVer = false;
            var cur_file = Path.Combine(Application.StartupPath, SFDIR, "SFScalePlugin.exe");
            if (File.Exists(cur_file))
            {
                var version = new Version(FileVersionInfo.GetVersionInfo(cur_file).FileVersion);
                // A FileVersion that cannot be parsed as a Version throws to the caller here.
                if (version >= new Version("3.5.201.551"))
                {
                    bVer = true;
                }
            }

            return new UIInfo
            {
                ExportVisible = true, ImportVisible = true, ImageVisible = true,
                ProbationVisible = bVer, 
                ClearVisible = true, UnBindVisible = true, 
                PreMatchVisible = true, MatchCntVisible = true,
            };
        }

        /// <summary>
        /// Returns a fixed 30 without asking the plugin.
        /// </summary>
        public override int GetProbationNum()
        {
            return 30;
        }

        /// <summary>
        /// 以HTTP方式发送POST请求
        /// </summary>
        /// <param name="request"></param>
        /// <param name="timeOut"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        private bool PostRequest(string request, int timeOut, out string response)
        {
            // Returns false with an error text in response on any exception. That includes HTTP
            // error statuses, since GetResponse throws WebException for them.
            response = "";
            try
            {
                LoggerAI.LogDetail("发送数据:" + MaskSecret(request));
                // The plugin's HTTP endpoint is a fixed local address; the socket path uses port
                // 5566 on the same host.
                var httpWebRequest = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:5567/cmd/");
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json; charset=UTF-8";
                httpWebRequest.Accept = "application/json; charset=UTF-8";
                // timeOut is in seconds and HttpWebRequest expects milliseconds; for example, 10
                // becomes 10000.
                httpWebRequest.Timeout = timeOut * 1000;
                if (request != null)
                {
                    using (var requestStream = httpWebRequest.GetRequestStream())
                    {
                        var reqData = Encoding.UTF8.GetBytes(request);
                        requestStream.Write(reqData, 0, reqData.Length);
                    }
                }
                // The whole body is read as UTF-8 and returned unparsed; each command method does
                // its own parsing.
                var httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                var data = ReadStream(httpWebResponse.GetResponseStream());
                response = Encoding.UTF8.GetString(data);
                LoggerAI.LogDetail("返回内容:" + response);
                return true;
            }
            catch (Exception e)
            {
                // The exception message is returned so callers can pass it on to SetErrMsg as the
                // failure reason.
                response = "请求异常:" + e.Message;
                LoggerAI.LogError(response);
                return false;
            }
        }

        /// <summary>
        /// 日志中隐藏授权码
        /// </summary>
        /// <param name="content"></param>
        /// <returns></returns>
        private static string MaskSecret(string content)
        {
            // A null or empty input is returned unchanged, since Replace would throw on null.
            if (string.IsNullOrEmpty(content))
            {
                return content;
            }
            // Replaces every occurrence of APPAUTH, wherever it appears in the text.
            return content.Replace(APPAUTH, "******");
        }

        /// <summary>
        /// Reads up to 1000 bytes at a time into a 1024-byte buffer until Read returns 0 at the end
        /// of the stream, and returns all bytes read.
        /// </summary>
        private byte[] ReadStream(Stream stream)
        {
            var result = new List<byte>();
            var buffer = new byte[1024];
            // Only the first n bytes of each read are copied, because Read may return fewer than
            // requested.
            var n = stream.Read(buffer, 0, 1000);
            while (n > 0)
            {
                for (var i = 0; i < n; i++)
                {
                    result.Add(buffer[i]);
                }
                n = stream.Read(buffer, 0, 1000);
            }
            return result.ToArray();
        }

        /// <summary>
        /// 后台运行新的进程
        /// </summary>
        /// <param name="aiJob_SF"></param>
        private static void ListenPorc(AiJob_SF aiJob_SF)
        {
            // Runs for as long as ExitFlag stays false. Each pass kills any running plugin,
            // creates a new socket and blocks in RunSFProc while the plugin runs, so a crashed or
            // killed plugin is relaunched. Exceptions are logged and the loop continues.
            Task.Factory.StartNew(() =>
            {
                // Counts launches. RunSFProc uses it to tell the first launch, whose Init is
                // already under way in the caller, from relaunches that must call Init themselves.
                var cnt = 0;
                while (!ExitFlag)
                {
                    try
                    {
                        cnt++;
                        LoggerAI.LogDetail($"程序第{cnt}次启动......");
                        //关闭当前进程所有食方算法进程
                        KillSFProc();
                        //开始连接Socket
                        m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                        // Returns once the plugin exits, or after 30 seconds without a connection;
                        // the loop then starts the next pass.
                        RunSFProc(aiJob_SF, cnt);
                    }
                    catch (Exception e)
                    {
                        // Logged only; the next pass kills and relaunches the plugin again.
                        LoggerAI.LogError("进程监听发生异常:" + e.Message);
                    }
                }
            });
        }

        /// <summary>
        /// 运行新的进程
        /// </summary>
        /// <param name="aiJob_SF"></param>
        /// <param name="cnt"></param>
        private static void RunSFProc(AiJob_SF aiJob_SF, int cnt)
        {
            try
            {
                // The working directory is the plugin folder and UseShellExecute is off, so the
                // executable starts directly rather than through the shell.
                var setInfo = new ProcessStartInfo
                {
                    FileName = Path.Combine(Application.StartupPath, SFDIR, "SFScalePlugin.exe"),
                    UseShellExecute = false,
                    WorkingDirectory = Path.Combine(Application.StartupPath, SFDIR),
                    CreateNoWindow = false
                };
                var sp = new Process
                {
                    StartInfo = setInfo
                };
                // If Start returns false, the method logs and returns, and the watchdog
                // immediately tries again.
                if (sp.Start())
                {
                    var start = DateTime.Now;
                    // Tries about once a second for up to 30 seconds to connect to port 5566. The
                    // connection is made in HTTP mode too, and a successful connect is what lets
                    // the method wait on the process.
                    while ((DateTime.Now - start).TotalSeconds < 30)
                    {
                        //等一秒钟再连接
                        Thread.Sleep(1000);
                        try
                        {
                            //如果当前Socket没有连接，则开始尝试连接
                            if (!m_socket.Connected)
                            {
                                // The plugin's socket endpoint is fixed on the local host.
                                var end_ip = new IPEndPoint(IPAddress.Parse("127.0.0.1"), 5566);
                                LoggerAI.LogDetail("进行SOCKET连接");
                                m_socket.Connect(end_ip);
                                LoggerAI.LogDetail("SF 连接服务器成功");
                                //如果不是首次连接，则需要重新初始化服务
                                if (cnt != 1)
                                {
                                    // Setting -1 first makes Init skip the watchdog start under
                                    // its lock and poll INITAI, and makes BindPos and MachingItem
                                    // report initialising until it finishes. Init runs here on the
                                    // watchdog thread.
                                    InitFlag = -1;
                                    aiJob_SF?.Init();
                                }
                                //连接成功则检测进程是否停止
                                sp.WaitForExit();
                                // Reached after the plugin process exits, for example when
                                // KillSFProc ends it after an Init timeout.
                                break;
                            }
                        }
                        catch (Exception e)
                        {
                            LoggerAI.LogDetail("尝试连接 " + e.Message);
                        }
                    }
                    // A launch that never connected also returns here, and the next watchdog pass
                    // kills that process and starts a new one.
                    Thread.Sleep(100);
                    return;
                }
                // Start returned false, so nothing is waited on.
                LoggerAI.LogError("启动进程失败......");
            }
            catch (Exception e)
            {
                LoggerAI.LogError("运行异常:" + e.Message);
            }
        }

        /// <summary>
        /// 强杀算法进程
        /// </summary>
        private static void KillSFProc()
        {
            try
            {
                // Every process with the lower-cased plugin name is killed and waited for. An
                // exception from one process ends the loop and leaves the remaining processes
                // running.
                var proList = Process.GetProcessesByName(SFPLUGIN.ToLower());
                foreach (var p in proList)
                {
                    p.Kill();
                    p.WaitForExit();
                    p.Dispose();
                }
            }
            catch (Exception e)
            {
                LoggerAI.LogError("关闭正在运行的进程发生异常:" + e.Message);
            }
        }

        public override SDKDownParm GetDownParm()
        {
            // The fixed version string is what GetVersionInfo is asked about.
            var curVer = "1.0.0.2";
            // When GetVersionInfo returns false, its out string is passed through as ErrMsg with
            // an empty URL and folder.
            var c = IOT_Job.GetVersionInfo(curVer, out var DownUrl);
            if (!c)
            {
                return new SDKDownParm
                {
                    DownUrl = "",
                    DownDir = "",
                    ErrMsg = DownUrl,
                };
            }
            return new SDKDownParm
            {
                DownUrl = DownUrl,
                DownDir = Path.Combine(Application.StartupPath, SFDIR)
            };
        }

        public override bool CheckFile()
        {
            // Returns true exactly when the plugin executable exists in SFDIR.
            var pluginExe = Path.Combine(Application.StartupPath, SFDIR, "SFScalePlugin.exe");
            if (!File.Exists(pluginExe))
            {
                return false;
            }
            return true;
        }
        #endregion

        #region 命令字
        /// <summary>
        /// Numeric command codes sent as "cmd". Every command method expects the reply to echo the
        /// same number, so these values must match the plugin's protocol.
        /// </summary>
        private enum ServerCmd
        {
            /// <summary>
            /// 初始化
            /// </summary>
            INITAI = 100,

            /// <summary>
            /// 重量发生变化
            /// </summary>
            WEIGHTCHANGED = 101,

            /// <summary>
            /// 窗口
            /// </summary>
            SHOWOPTIONWND = 103,

            /// <summary>
            /// 识别
            /// </summary>
            RECOGNIZE = 200,

            /// <summary>
            /// 确认识别结果
            /// </summary>
            CONFIRM = 201,

            /// <summary>
            /// 激活授权
            /// </summary>
            ACTIVE = 202,

            /// <summary>
            /// 检测序列号状态
            /// </summary>
            ISACTIVE = 203,

            /// <summary>
            /// 获取全屏
            /// </summary>
            GETONEPIC = 204,

            /// <summary>
            /// 删除食品类型、图片等资料
            /// </summary>
            REMOVEFEATURE = 207,

            /// <summary>
            /// 注销
            /// </summary>
            DEACTIVATE = 208,

            /// <summary>
            /// 初始化相机
            /// </summary>
            INITCAMERA = 210,

            /// <summary>
            /// 导出数据
            /// </summary>
            EXPORTFTDB = 211,

            /// <summary>
            /// 导入和覆盖导入数据
            /// </summary>
            IMPORTFTDB = 212,

            /// <summary>
            /// 下载资料
            /// </summary>
            PRODSAMPLE = 213,

            /// <summary>
            /// 设置识别区域
            /// </summary>
            SETAREA2 = 214,

            /// <summary>
            /// 获取识别区域
            /// </summary>
            GETAREA2 = 215,

            /// <summary>
            /// 学习模式
            /// </summary>
            LEARN = 216,

            /// <summary>
            /// 清除数据
            /// </summary>
            CLEAN = 217,

            /// <summary>
            /// 摄像头列表
            /// </summary>
            CAMERALIST = 218,

            /// <summary>
            /// 退出
            /// </summary>
            QUIT = 219,

            /// <summary>
            /// 更新资料
            /// </summary>
            UPDATEPRODS = 220,

            /// <summary>
            /// 获取设备状态
            /// </summary>
            DEVICESTATUS = 223,

            /// <summary>
            /// 查询插件激活状态
            /// </summary>
            QUERYLICENSESTATE = 228,

            /// <summary>
            /// 免费试用
            /// </summary>
            FREETRIAL = 229,
        }
        #endregion
    }
}
