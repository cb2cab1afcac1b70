/*
 * Drives a weighing scale for a host program. OpenIni receives one command string (FuncTion) and
 * loads its settings from kmjxc.ini beside the executable (CS) or from the call arguments (BS). On
 * first use it opens the scale through the shared weightCalculateFactory, then runs the command
 * and returns a double result. GetWeight stores weight, tare and status flags in ScaleParm and
 * writes a summary line to the INI, and SetScaleParm_Ini writes results back after most commands.
 * The constructor registers the instance in Km_ScaleCommon.km_scalefun, which GetHandleMain and
 * GetWeight read back, so the object must be constructed before OpenIni runs. OpenPort keeps the
 * scale open between calls until a failure or "关闭端口" clears it, IsWeighting lets AutoGetWeight
 * skip reads during a weigh command, and the AI and auto-weighing helpers are created lazily and
 * released by UnInit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace Km_CalculateWeightScale
{
    /// <summary>
    /// 操作方法集合
    /// </summary>
    public class Km_ScaleFun
    {
        /// <summary>
        /// 参数对象
        /// </summary> 
        public Km_ScaleParm ScaleParm;
        /// <summary>
        /// 对应电子秤插件的句柄
        /// </summary>
        public IntPtr hwnd;
        /// <summary>
        /// 参数设置对象
        /// </summary>
        private readonly Vallanor.Common.Km_IniFile Ini;

        /// <summary>
        /// Win32 EnableWindow: passing false for bEnable blocks mouse and keyboard input to the
        /// window given by hwnd, and true restores it.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern int EnableWindow(IntPtr hwnd, bool bEnable);

        /// <summary>
        /// Win32 SendMessage delivers the message and waits until the target window has processed
        /// it, unlike PostMessage below.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Win32 PostMessage queues the message to the window's thread and returns at once. OpenIni
        /// uses it to send messages 5100 and 5103 without waiting for the receiver.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "PostMessage")]
        private static extern int PostMessage(IntPtr hwnd, int Msg, int wParam, int lParam);

        /// <summary>
        /// INI文件路径
        /// </summary>
        public static string IniFileStr;
        /// <summary>
        /// 重量和皮重
        /// </summary>
        public Dictionary<string, string> DictSacleParams;

        /// <summary>
        /// 工具版本号.
        /// </summary>
        public const string ToolVer = "2024.10.30.1";
        /// <summary>
        /// AI版本号
        /// </summary>
        public const string AIVersion = "2.1.0.20241030";
        /// <summary>
        /// 内部版本号
        /// </summary>
        public const string InternalVersion = "2.1.1.2";

        /// <summary>
        /// 取重中，用于判定有没有从WinForm发送取重命令给OCX调取取重过程中，防止异步调用
        /// </summary>
        public bool IsWeighting = false;

        /// <summary>
        /// 是否打开端口
        /// </summary>
        public bool OpenPort = false;

        /// <summary>
        /// 识别模块
        /// </summary>
        private AIScale20.Km_ScaleAI20 AiScale;

        /// <summary>
        /// 自动取重
        /// </summary>
        private Km_ScaleAutoWeight WeightAuto;
        /// <summary>
        /// 用于承载称重窗口的句柄
        /// </summary>
        private FormHandleT ftHandleMain;
        /// <summary>
        /// Returns an owner window for the weighing dialogs, built from the numeric handle in
        /// ScaleParm.HandleMain, so ShowDialog parents the dialog to that outside window.
        /// </summary>
        private IWin32Window GetHandleMain()
        {
            // Read through the shared Km_ScaleCommon.km_scalefun, which is this instance once the
            // constructor has run. int.Parse throws on an empty or non-numeric value; the INI
            // default is "0".
            int mainHandle = int.Parse(Km_ScaleCommon.km_scalefun.ScaleParm.HandleMain);
            // The wrapper is cached and rebuilt only when its handle differs from the configured
            // one. For example, HandleMain changing from 1234 to 5678 between calls creates one
            // new FormHandleT, while repeated calls with 1234 reuse the same one.
            if (ftHandleMain == null || (int)ftHandleMain.Handle != mainHandle)
            {
                Km_CalculateWeightScale.AIScale20.LoggerAI.LogDetail("新创建HandleMain");
                ftHandleMain = new FormHandleT(mainHandle);
            }
            return ftHandleMain;
        }

        /// <summary>
        /// 构造
        /// </summary>
        public Km_ScaleFun()
        {
            // IniFileStr is static, so each construction points it at kmjxc.ini in the
            // executable's folder.
            IniFileStr = Application.StartupPath + "\\kmjxc.ini";
            ScaleParm = new Km_ScaleParm();
            // Ini is bound to that path here, and every INI read and write in this class goes
            // through it.
            Ini = new Vallanor.Common.Km_IniFile(IniFileStr);
            // Registers this object as the shared instance. GetHandleMain and the ShowWeight line
            // in GetWeight read ScaleParm through this static, so a later construction redirects
            // them to the newer object.
            Km_ScaleCommon.km_scalefun = this;
        }

        /// <summary>
        /// 从Ini读取参数设置
        /// </summary>
        public virtual void GetScaleParm_Ini()
        {
            // Stable and Weight are blanked in the file before anything is read, so until
            // SetScaleParm_Ini runs the INI holds no reading from an earlier command. They are not
            // loaded into ScaleParm, whose fields keep their in-memory values.
            Ini.IniWriteValue("SCALE", "Stable", "");
            Ini.IniWriteValue("SCALE", "Weight", "");
            // Each key falls back to the given default when absent. FuncTion is the command that
            // OpenIni dispatches on.
            ScaleParm.FuncTion = Ini.ReadString("SCALE", "FuncTion", "");
            ScaleParm.ScaleType = Ini.ReadString("SCALE", "ScaleType", "");
            ScaleParm.ScaleName = Ini.ReadString("SCALE", "ScaleName", "");
            ScaleParm.ScalePort = Ini.ReadString("SCALE", "ScalePort", "");
            ScaleParm.BaudRate = Ini.ReadString("SCALE", "BaudRate", "");
            ScaleParm.ByteSize = Ini.ReadString("SCALE", "ByteSize", "");          
            ScaleParm.Parity = Ini.ReadString("SCALE", "Parity", "");
            ScaleParm.ScaleIp = Ini.ReadString("SCALE", "ScaleIp", "");
            ScaleParm.StopBits = Ini.ReadString("SCALE", "StopBits", "");
            ScaleParm.HideWindow = Ini.ReadString("SCALE", "HideWindow", "0");//隐藏窗口
            ScaleParm.ItemNo = Ini.ReadString("SCALE", "ItemNo", "");
            ScaleParm.ItemName = Ini.ReadString("SCALE", "ItemName", "");
            ScaleParm.ItemPrice = Ini.ReadString("SCALE", "ItemPrice", "");
            ScaleParm.UnitNo = Ini.ReadString("SCALE", "UnitNo", "");            
            // OpenIni compares Debug with the exact string "YES"; anything else, including "yes",
            // turns the debug dialogs off.
            ScaleParm.Debug = Ini.ReadString("SCALE", "debug", "NO");
            // HandleMain defaults to "0"; GetHandleMain parses it whenever a weighing dialog
            // opens.
            ScaleParm.HandleMain = Ini.ReadString("SCALE", "HandleMain", "0");
            ScaleParm.AutoWeight = Ini.ReadString("SCALE", "AutoWeight", "0");
            ScaleParm.IsKeepTaskBar = Ini.ReadString("SCALE", "iskeeptaskbar", "0");
            ScaleParm.WriteLog = Ini.ReadString("SCALE", "WriteLog", "0");
            // Fixed to "CS" here, because SetScaleParm_Ini writes the file only while SystemType
            // is not "BS".
            ScaleParm.SystemType = "CS";
            // The key name in the file is ItemHandle. An empty value turns off the message OpenIni
            // posts after weighing.
            ScaleParm.HandleReadWeight = Ini.ReadString("SCALE", "ItemHandle", "");
            // HandleSet comes from the AIScale section, not SCALE. A value of "0" or an empty
            // value makes the "识别设置" command only log an error.
            ScaleParm.HandleSet = Ini.ReadString("AIScale", "HandleSet", "0");
        }

        /// <summary>
        /// 从B/S获取参数设置
        /// </summary> 
        public virtual void GetScaleParm_Bs(string FuncTion, string ScaleType, string ScalePort, string BaudRate, string ByteSize, string Parity, string ScaleIp, string StopBits, string ItemNo, string ItemName, string ItemPrice, string UnitNo, string HideWindow, string debug)
        {
            // Only the arguments are copied. HandleMain, HandleReadWeight, HandleSet, Stable,
            // Weight and Tare keep whatever values ScaleParm already holds.
            ScaleParm.ScaleType = ScaleType;
            ScaleParm.ScalePort = ScalePort;
            ScaleParm.BaudRate = BaudRate;
            ScaleParm.ByteSize = ByteSize;            
            ScaleParm.Parity = Parity;
            ScaleParm.ScaleIp = ScaleIp;
            ScaleParm.StopBits = StopBits;
            ScaleParm.FuncTion = FuncTion;
            ScaleParm.ItemNo = ItemNo;
            ScaleParm.ItemName = ItemName;
            ScaleParm.ItemPrice = ItemPrice;
            ScaleParm.UnitNo = UnitNo;
            ScaleParm.Debug = debug;
            // Marking the source as BS makes SetScaleParm_Ini return without writing, so BS calls
            // never change kmjxc.ini through it.
            ScaleParm.SystemType = "BS";
            // AutoWeight is forced off in BS mode regardless of any earlier INI value.
            ScaleParm.AutoWeight = "0";
            ScaleParm.HideWindow = HideWindow;
        }

        /// <summary>
        /// 保存设置参数
        /// </summary>
        public virtual void SetScaleParm_Ini()
        {
            //保存设置
            if (ScaleParm.SystemType == "BS")
            {
                // BS settings came from call arguments, so nothing is persisted.
                return;
            }

            // Writes back the reading currently held in ScaleParm, replacing the blanks that
            // GetScaleParm_Ini wrote.
            Ini.IniWriteValue("SCALE", "Stable", ScaleParm.Stable);
            Ini.IniWriteValue("SCALE", "Weight", ScaleParm.Weight);
            // The capability flags from GetFunction are saved only for the "打开端口" command, so
            // other commands leave those keys as last saved.
            if (ScaleParm.FuncTion == "打开端口")
            {
                Ini.IniWriteValue("SCALE", "SetZero", ScaleParm.SetZero);
                Ini.IniWriteValue("SCALE", "KeyTare", ScaleParm.KeyTare);
                Ini.IniWriteValue("SCALE", "PreTare", ScaleParm.PreTare);
            }
            // Retruns is a long: 1 means the last scale operation succeeded and -1 that it failed,
            // as set by OpenIni and GetWeight.
            Ini.IniWriteValue("SCALE", "Retruns", ScaleParm.Retruns.ToString());
        }

        /// <summary>
        /// 打开各功能模块(自动取重和AI模块)
        /// </summary>
        /// <returns></returns>
        public double OpenIni(string SystemType, string FuncTion, string ScaleType, string ScalePort, string BaudRate, string ByteSize, string Parity, string ScaleIp, string StopBits, string ItemNo, string ItemName, string ItemPrice, string UnitNo, string HideWindow, string debug)
        {
            Km_ScaleLog.WriteLog("收到消息", "", null);
            // Commands that never assign this, such as the V2 and real-time switches, return 0.0.
            double tranData = 0.0;
            // An exact "BS" takes the settings from the arguments. Any other value, including
            // null, reloads kmjxc.ini.
            if (SystemType == "BS")
            {
                GetScaleParm_Bs(FuncTion, ScaleType, ScalePort, BaudRate, ByteSize, Parity, ScaleIp, StopBits, ItemNo, ItemName, ItemPrice, UnitNo, HideWindow, debug);
            }
            else
            {
                // SysCs is set only here and never cleared in this class, so it stays true for a
                // BS call that follows a CS call.
                Km_CalculateWeightScale.AIScale20.Km_WmAceSetting.SysCs = true;
                GetScaleParm_Ini();
            }
            Km_ScaleLog.WriteLog(string.Format("SystemType:{0} FuncTion{1} ", SystemType, ScaleParm.FuncTion), "", null);
            // In debug mode the settings dialog opens before every command. Only for "设置" does
            // OpenIni then save and stop; otherwise the command continues after the dialog closes.
            if (ScaleParm.Debug == "YES" || ScaleParm.FuncTion == "设置")
            {
                Km_ScaleSetting frm = new Km_ScaleSetting();
                frm.ShowDialog();
                if (ScaleParm.FuncTion == "设置")
                {
                    // Persists the edited settings and returns 1.0 without touching the scale.
                    SetScaleParm_Ini();
                    return 1.0;
                }
            }
            // Recognition setup needs no scale, so it is handled before the scale-type check.
            if (ScaleParm.FuncTion == "识别设置")
            {
                // "0" and an empty value both mean no window was supplied.
                if (!string.IsNullOrEmpty(ScaleParm.HandleSet) && ScaleParm.HandleSet != "0")
                {
                    if (this.AiScale == null)
                    {
                        // Created lazily; later commands reuse the same object until UnInit
                        // releases it.
                        this.AiScale = new AIScale20.Km_ScaleAI20();

                    }
                    // SetAI_CS receives the window handle string, and a return of 1 triggers the
                    // message below.
                    int reStart = this.AiScale.SetAI_CS(ScaleParm.HandleSet);
                    SetScaleParm_Ini();
                    if (reStart == 1)
                    {
                        if (!string.IsNullOrEmpty(ScaleParm.HandleSet) && ScaleParm.HandleSet != "0")
                        {
                            AIScale20.LoggerAI.LogInfo("发送重启消息-------->" + ScaleParm.HandleSet);
                            // Message 5103, with wParam and lParam both 5, is posted to the
                            // HandleSet window without waiting for it to be processed.
                            PostMessage(new IntPtr(int.Parse(ScaleParm.HandleSet)), 5103, 5, 5);
                        }
                    }
                }
                else
                {
                    // Nothing is saved on this path, unlike the valid-handle path, and 1.0 is
                    // still returned.
                    AIScale20.LoggerAI.LogError("慧眼AI 识别设置-------->未提供有效窗体句柄");
                }

                return 1.0;
            }

            // Empty, "无" and "0" all mean no scale. "0" to "无" is also the entry ScaleList returns
            // when the factory lists no scale types. The state is saved and -1.0 returned.
            if (ScaleParm.ScaleType == "" || ScaleParm.ScaleType == "无" || ScaleParm.ScaleType == "0")
            {
                AIScale20.LoggerAI.LogDetail("未设置秤体，已返回。。。。");
                SetScaleParm_Ini();
                return -1.0;
            }
            Km_ScaleLog.WriteLog("端口:" + this.OpenPort.ToString(), "", null);
            // The scale is initialised only while OpenPort is false. Once a call succeeds, later
            // calls skip ScaleInit and reuse whatever result is left in Retruns.
            if (!this.OpenPort)
            {
                // The array order is baud rate, data bits, port, stop bits, parity. ScaleInit
                // receives it by position, so changing the order changes which setting each index
                // carries.
                string[] serialSettings = new string[]
                {
                    ScaleParm.BaudRate,
                    ScaleParm.ByteSize,
                    ScaleParm.ScalePort,
                    ScaleParm.StopBits,
                    ScaleParm.Parity
                };

                // Returns and Messages are reset before ScaleInit so a failure from an earlier
                // attempt is not read back as this one's result.
                Km_CalculateWeightScale.Km_ScaleAll.weightCalculateFactory.Returns = 1;
                Km_CalculateWeightScale.Km_ScaleAll.weightCalculateFactory.Messages = "";
                // ScaleInit opens the scale by type. Its outcome arrives through the factory's
                // Returns and Messages, not through a return value.
                Km_CalculateWeightScale.Km_ScaleAll.weightCalculateFactory.ScaleInit(ScaleParm.ScaleType, serialSettings);
                // Copies the factory's outcome into ScaleParm; a value of -1 selects the failure
                // branch below.
                ScaleParm.Retruns = Km_CalculateWeightScale.Km_ScaleAll.weightCalculateFactory.Returns;
                ScaleParm.Message = Km_CalculateWeightScale.Km_ScaleAll.weightCalculateFactory.Messages;
                // Refreshes the SetZero, KeyTare and PreTare flags for the scale type just
                // initialised.
                GetFunction();
            }
            // Retruns can also be -1 left by a failed GetWeight in an earlier call while the port
            // was open. That call then fails here and clears OpenPort, so the next call runs
            // ScaleInit again.
            if (ScaleParm.Retruns == -1L)
            {
                this.OpenPort = false;
                if (ScaleParm.Debug == "YES")
                {
                    // The factory's error text is shown only in debug mode.
                    MessageBox.Show(ScaleParm.Message);
                }
                tranData = -1.0;
            }
            else
            {
                // Any Retruns value other than -1 counts as an open port.
                this.OpenPort = true;
                switch (ScaleParm.FuncTion)
                {
                    case "取重":
                        Km_CalculateWeightScale.AIScale20.LoggerAI.LogInfo("取重命令:");
                        // Set for the whole weighing step so AutoGetWeight skips its reads
                        // meanwhile. Because the catch below handles every exception, the flag is
                        // cleared again even when weighing throws.
                        this.IsWeighting = true;
                        try
                        {
                            if (this.AiScale != null)
                            {
                                // Reports the current ItemNo to the AI module before weighing,
                                // when that module exists.
                                this.AiScale.SetMatchFeedBack_Hand(ScaleParm.ItemNo);
                            }
                            // HideWindow "0" shows the weighing dialog, and the dialog's Returns
                            // becomes the result. Any other value weighs without a dialog unless
                            // the reading turns out unstable.
                            if (ScaleParm.HideWindow == "0")
                            {
                                if (this.AiScale != null)
                                {
                                    //自动取重开启的时候，取重阶段就可以不暂停
                                    this.AiScale.SetAIPause(AIScale20.ScaleOF.OFF);
                                }
                                // The dialog is disposed when the using block ends, after Returns
                                // has been read.
                                using (Km_ScaleWeight frmW = new Km_ScaleWeight())
                                {
                                    // Modal to the outside window from GetHandleMain, so OpenIni
                                    // blocks until the dialog closes.
                                    frmW.ShowDialog(GetHandleMain());
                                    tranData = frmW.Returns;
                                }
                            }
                            else if ((ScaleParm.Stable == null || ScaleParm.Stable.ToLower() != "false") && Convert.ToDecimal(this.ScaleParm.Weight) != 0 && ScaleParm.Retruns != -1L)
                            {
                                // Hidden window with a stable non-zero reading already in ScaleParm
                                // (an unset Stable counts as stable). The scale is not read again,
                                // and tranData stays 0.
                                AIScale20.LoggerAI.LogDetail("自动取重阶段一:" + this.ScaleParm.Weight + " 稳重状态:" + ScaleParm.Stable);
                            }
                            else
                            {
                                if (this.AiScale != null)
                                {
                                    //自动取重开启的时候，取重阶段就可以不暂停
                                    this.AiScale.SetAIPause(AIScale20.ScaleOF.OFF);
                                }
                                // At most three reads, stopping at the first non-zero Weight.
                                for (int i = 1; i <= 3; i++)
                                {
                                    // GetWeight stores the reading in ScaleParm. A failed read
                                    // sets Weight to "0.000", so it also counts as zero and the
                                    // loop tries again. Example: readings 0, 0, 0.350 stop after
                                    // the third call, while three zeros or failures leave Weight
                                    // "0.000".
                                    this.GetWeight();
                                    // Convert.ToDecimal parses with the current culture and throws
                                    // on non-numeric text; that lands in the catch below with
                                    // result 0.
                                    if (Convert.ToDecimal(ScaleParm.Weight) != 0)
                                    {
                                        break;
                                    }
                                }

                                // Only an explicit "false" Stable with a non-zero weight opens the
                                // dialog. A stable or zero reading stays in ScaleParm and the
                                // result remains 0.
                                if (ScaleParm.Stable != null && ScaleParm.Stable.ToLower() == "false" && Convert.ToDecimal(this.ScaleParm.Weight) != 0)
                                {
                                    AIScale20.LoggerAI.LogDetail("自动取重阶段三:" + this.ScaleParm.Weight + "稳重状态:" + ScaleParm.Stable + " 进入弹窗取重");
                                    using (Km_ScaleWeight frmW = new Km_ScaleWeight())
                                    {
                                        frmW.ShowDialog(GetHandleMain());
                                        tranData = frmW.Returns;
                                    }
                                }
                                else
                                {
                                    AIScale20.LoggerAI.LogDetail("自动取重阶段二:" + this.ScaleParm.Weight + " 稳重状态:" + ScaleParm.Stable);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure while weighing, including a bad handle number or
                            // unparsable weight text, is logged and yields 0.0 rather than -1.
                            AIScale20.LoggerAI.LogError("取重发生异常:" + ex.Message);
                            tranData = 0.0;
                        }
                        this.IsWeighting = false;
                        break;
                    // For these commands the result is Retruns as last set, because the shown
                    // calls do not change it.
                    case "去皮":
                        this.SendTare();
                        tranData = ScaleParm.Retruns;
                        break;
                    case "置零":
                        this.SendZero();
                        tranData = ScaleParm.Retruns;
                        break;
                    case "清皮":
                        this.CleanTare();
                        tranData = ScaleParm.Retruns;
                        break;
                    case "预设皮重":
                        this.SendPreTare(ScaleParm.Tare);
                        tranData = ScaleParm.Retruns;
                        break;
                    case "打开端口":
                        // Re-reads the capability flags. SetScaleParm_Ini at the end saves them
                        // because the command is "打开端口".
                        this.GetFunction();
                        tranData = ScaleParm.Retruns;
                        break;
                    case "关闭端口":
                        this.ClosePort();
                        // Clearing OpenPort makes the next command run ScaleInit again.
                        this.OpenPort = false;
                        tranData = ScaleParm.Retruns;
                        break;
                    // Turns on both auto-weighing and AI recognition, creating either object on
                    // first use.
                    case "开启识别V2":
                        AIScale20.LoggerAI.LogInfo("WeightAuto Begin");
                        if (this.WeightAuto == null)
                        {
                            this.WeightAuto = new Km_ScaleAutoWeight();
                        }
                        this.WeightAuto.SetStatus(AIScale20.ScaleOF.ON);
                        AIScale20.LoggerAI.LogInfo("AiScale Begin");
                        if (this.AiScale == null)
                        {
                            this.AiScale = new AIScale20.Km_ScaleAI20();
                        }
                        this.AiScale.SetAIStatus(AIScale20.ScaleOF.ON, 0);
                        //下位机Pos程序已经提供过数据给慧眼AI，所以在启动的时候不必上传数据
                        if (!AIScale20.Km_WmAceSetting.SyncItemFlag)
                        {
                            // Product data is uploaded at start only when SyncItemFlag is false.
                            this.AiScale.PutItemInfo();
                        }
                        break;
                    case "关闭识别V2":
                        // Stopping touches only objects that already exist. Nothing is created
                        // here, and both objects stay allocated for reuse by a later start.
                        if (this.WeightAuto != null)
                        {
                            AIScale20.LoggerAI.LogInfo("WeightAuto End");
                            this.WeightAuto.SetStatus(AIScale20.ScaleOF.OFF);
                        }
                        if (this.AiScale != null)
                        {
                            AIScale20.LoggerAI.LogInfo("AiScale End");
                            this.AiScale.SetAIStatus(AIScale20.ScaleOF.OFF, 0);
                        }
                        break;
                    // Uploads product data on demand, creating the AI module if needed.
                    case "上传商品V2":
                        if (this.AiScale == null)
                        {
                            this.AiScale = new AIScale20.Km_ScaleAI20();
                        }
                        this.AiScale.PutItemInfo();
                        break;
                    // Real-time weighing switches only the auto-weighing object and leaves AI
                    // recognition as it is.
                    case "开启实时取重":
                        if (this.WeightAuto == null)
                        {
                            this.WeightAuto = new Km_ScaleAutoWeight();
                        }
                        this.WeightAuto.SetStatus(AIScale20.ScaleOF.ON);
                        break;
                    case "关闭实时取重":
                        if (this.WeightAuto != null)
                        {
                            this.WeightAuto.SetStatus(AIScale20.ScaleOF.OFF);
                        }
                        break;
                    case "计件标记"://增加功能，下位机手动查询标记，计件匹配反馈
                        if (this.AiScale != null)
                        {
                            // Acts only when the AI module already exists; otherwise the command
                            // does nothing and returns 0.0.
                            this.AiScale.SetMatchFeedBack_Hand(ScaleParm.ItemNo);
                        }
                        break;
                }
            }
            // Every path that reaches here saves its results, including the open-failure branch.
            SetScaleParm_Ini();
            // The notice is posted whenever the command was "取重", including after a failed open in
            // which no weighing ran.
            if (ScaleParm.FuncTion == "取重" && !string.IsNullOrEmpty(ScaleParm.HandleReadWeight))
            {
                AIScale20.LoggerAI.LogDetail("发送取重消息-->" + ScaleParm.HandleReadWeight);
                // Message 5100, with wParam and lParam both 5, goes to the window numbered in
                // ItemHandle. The value must be a decimal number, because int.Parse here sits
                // outside the weighing catch.
                PostMessage(new IntPtr(int.Parse(ScaleParm.HandleReadWeight)), 5100, 5, 5);

                if (this.AiScale != null)
                {
                    // AI recognition is paused again after weighing; the weighing branches above
                    // released the pause before reading.
                    this.AiScale.SetAIPause(AIScale20.ScaleOF.ON);
                }
            }
            // Weighing returns the dialog result or 0.0, and the scale commands return Retruns. A
            // failed open returns -1.0, and the remaining switches return 0.0.
            return tranData;
        }

        /// <summary>
        /// 取重
        /// </summary>
        /// <returns></returns>
        public double GetWeight()
        {
            // On success Retruns is set to 1 and 1.0 returned; on failure Retruns is -1 and -1.0
            // returned. The reading itself is left in ScaleParm and the ShowWeight INI key, not in
            // the return value.
            try
            {
                string strWeight = "0.000";
                string strTare = "0.000";
                // With an empty ScaleType nothing is read: Weight and Tare keep their old values
                // and the method still reports success.
                if (ScaleParm.ScaleType != "")
                {

                    try
                    {
                        // The factory fills DictSacleParams with string values. Any missing key
                        // below throws KeyNotFoundException and takes the inner catch.
                        Km_CalculateWeightScale.Km_ScaleAll.weightCalculateFactory.GetScaleReturnParams(ScaleParm.ScaleType, out DictSacleParams);
                        // Status flags are kept as the raw strings the factory returns; IsSuttle
                        // feeds NetWeight and IsBelowLoad feeds UnderLoad.
                        ScaleParm.Stable = DictSacleParams["IsStable"];
                        ScaleParm.Zero = DictSacleParams["IsZero"];
                        ScaleParm.NetWeight = DictSacleParams["IsSuttle"];
                        ScaleParm.OverLoad = DictSacleParams["IsOverLoad"];
                        ScaleParm.UnderLoad = DictSacleParams["IsBelowLoad"];
                        // A bare "0" is widened to "0.000". Other texts are stored as the scale
                        // sent them, after trimming.
                        strWeight = DictSacleParams["Weight"].Trim();
                        strWeight = strWeight == "0" ? "0.000" : strWeight;
                        ScaleParm.Weight = strWeight;
                        strTare = DictSacleParams["TareWeight"].Trim();
                        strTare = strTare == "0" ? "0.000" : strTare;
                        ScaleParm.Tare = strTare;
                        // ShowWeight is weight;tare;zero;stable;net, with each flag as 1 or 0.
                        // Convert.ToBoolean accepts only "True" or "False" text, in any case, and
                        // throws otherwise. Example: Weight "1.250", Tare "0", Zero "False",
                        // Stable "True" and IsSuttle "False" give "1.250;0.000;0;1;0".
                        string showWeight = string.Format("{0};{1};{2};{3};{4}", strWeight, strTare, Convert.ToBoolean(Km_ScaleCommon.km_scalefun.ScaleParm.Zero.Trim()) ? "1" : "0", Convert.ToBoolean(Km_ScaleCommon.km_scalefun.ScaleParm.Stable.Trim()) ? "1" : "0", Convert.ToBoolean(Km_ScaleCommon.km_scalefun.ScaleParm.NetWeight.Trim()) ? "1" : "0");
                        Ini.IniWriteValue("SCALE", "ShowWeight", showWeight);
                    }
                    catch (Exception ex)
                    {
                        // Any read failure zeroes Weight and Tare, marks Retruns -1 and writes a
                        // zero summary line.
                        Km_ScaleLog.WriteLog("取重异常:" + ex.Message, "", null);
                        strWeight = "0.000";
                        strTare = "0.000";
                        ScaleParm.Weight = strWeight;
                        ScaleParm.Tare = strTare;
                        ScaleParm.Retruns = -1L;
                        ScaleParm.Message = "取重异常！";
                        if (ScaleParm.Debug == "YES")
                        {
                            MessageBox.Show(ScaleParm.Message + ex.Message);
                        }
                        // This fallback line uses two decimals, unlike the "0.000" values stored
                        // in ScaleParm.
                        Ini.IniWriteValue("SCALE", "ShowWeight", "0.00;0.00;0;0;0");
                        return -1.0;
                    }

                }

            }
            catch (Exception ex)
            {
                // The outer catch receives only exceptions thrown outside the inner try, and it
                // leaves Weight, Tare and ShowWeight unchanged.
                ScaleParm.Message = "获取称重量：" + ex.Message.ToString();
                ScaleParm.Retruns = -1L;
                if (ScaleParm.Debug == "YES")
                {
                    MessageBox.Show(ScaleParm.Message);
                }
                return -1.0;
            }
            // Reached after a successful read or when ScaleType is empty.
            ScaleParm.Retruns = 1L;
            return 1.0;
        }

        /// <summary>
        /// 置零
        /// </summary>
        public void SendZero()
        {
            // The scale commands pass ScaleType and report nothing back; OpenIni returns Retruns
            // afterwards.
            Km_CalculateWeightScale.Km_ScaleAll.weightCalculateFactory.SendZero(ScaleParm.ScaleType);
        }

        /// <summary>
        /// 去皮
        /// </summary>
        public void SendTare()
        {
            // The Weight text from the latest reading is passed along with the type.
            Km_CalculateWeightScale.Km_ScaleAll.weightCalculateFactory.SendTare(ScaleParm.ScaleType, ScaleParm.Weight);
        }

        /// <summary>
        /// 清皮
        /// </summary>
        public void CleanTare()
        {
            // Passes the same Weight text that SendTare uses.
            Km_CalculateWeightScale.Km_ScaleAll.weightCalculateFactory.CleanTare(ScaleParm.ScaleType, ScaleParm.Weight);
        }

        /// <summary>
        /// 预设皮重
        /// </summary>
        /// <param name="tare"></param>
        public void SendPreTare(string tare)
        {
            // When OpenIni calls this, tare is ScaleParm.Tare, which is the tare from the latest
            // GetWeight and not a value from the command arguments.
            Km_CalculateWeightScale.Km_ScaleAll.weightCalculateFactory.SendPreTare(ScaleParm.ScaleType, tare);
        }

        /// <summary>
        /// 关闭端口
        /// </summary>
        public void ClosePort()
        {
            // Only the factory is told to close; OpenIni clears OpenPort itself.
            Km_CalculateWeightScale.Km_ScaleAll.weightCalculateFactory.Close(ScaleParm.ScaleType);
        }

        /// <summary>
        /// 有效功能
        /// </summary>
        public void GetFunction()
        {
            bool tareInherited = true;
            bool preTareInherited = true;
            // Flags start as "False", so with no scale object all three stay off.
            ScaleParm.SetZero = "False";
            ScaleParm.KeyTare = "False";
            ScaleParm.PreTare = "False";
            if (Km_CalculateWeightScale.Km_ScaleAll.weightCalculateFactory.scales == null) { return; }
            // The public SendZero found on the scale's runtime type has CalulateWeight as its
            // declaring type only when the scale class does not declare its own. A scale that
            // overrides the method therefore counts as supporting it. Example: a class overriding
            // SendTare but not SendZero yields KeyTare "True" and SetZero "False".
            bool zeroInherited = Km_CalculateWeightScale.Km_ScaleAll.weightCalculateFactory.scales.GetType().GetMethod("SendZero").DeclaringType.Equals(typeof(Km_CalculateWeightScale.Km_ScaleAll.CalulateWeight));
            tareInherited = Km_CalculateWeightScale.Km_ScaleAll.weightCalculateFactory.scales.GetType().GetMethod("SendTare").DeclaringType.Equals(typeof(Km_CalculateWeightScale.Km_ScaleAll.CalulateWeight));
            preTareInherited = Km_CalculateWeightScale.Km_ScaleAll.weightCalculateFactory.scales.GetType().GetMethod("SendPreTare").DeclaringType.Equals(typeof(Km_CalculateWeightScale.Km_ScaleAll.CalulateWeight));
            if (!zeroInherited)
            {
                ScaleParm.SetZero = "True";
            }
            if (!tareInherited)
            {
                ScaleParm.KeyTare = "True";
            }
            if (!preTareInherited)
            {
                ScaleParm.PreTare = "True";
            }
        }

        /// <summary>
        /// Lists the factory's scale types for a picker. Each row becomes its own one-entry
        /// dictionary mapping ScaleType to ScaleName, in table order.
        /// </summary>
        public List<Dictionary<string, string>> ScaleList()
        {
            DataTable weightSacleTypeList = Km_CalculateWeightScale.Km_ScaleAll.weightCalculateFactory.GetWeightSacleTypeList();
            List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
            if (weightSacleTypeList.Rows.Count > 0)
            {
                foreach (DataRow dataRow in weightSacleTypeList.Rows)
                {
                    Dictionary<string, string> dictionary = new Dictionary<string, string> { { dataRow["ScaleType"].ToString(), dataRow["ScaleName"].ToString() } };
                    list.Add(dictionary);
                }
            }
            else
            {
                // With no rows the list holds one placeholder entry, "0" to "无", which OpenIni
                // treats as no scale.
                Dictionary<string, string> dictionary = new Dictionary<string, string> { { "0", "无" } };
                list.Add(dictionary);
            }
            return list;
        }
        /// <summary>
        /// Maps a ScaleType key to its display name by exact, case-sensitive match. Unknown keys
        /// come back unchanged, and a null key falls to default and returns null.
        /// </summary>
        internal static string ConvertToPbScaleName(string ScaleType)
        {
            string result = "";
            switch (ScaleType)
            {
                // "0", the no-scale key, maps to "NONE".
                case "0":
                    result = "NONE";

                    break;
                case "Aclas_PS1":
                    result = "ACLAS-PS1";

                    break;
                case "AclasOS2X":
                    result = "OS2X";

                    break;
                case "AclasPBX":
                    result = "ACLAS-PBX";

                    break;
                case "AclasPBX_DZ":
                    result = "ACLAS-PBX(定制版)";

                    break;
                case "AclasPS1X":
                    result = "ACLAS-PS1X";

                    break;
                case "ACLASTSX3":
                    result = "ACLAS-TSX3";

                    break;
                // Several keys share a name, e.g. AclasTsx4 and AclasTsx4_CS both give "TSX4系列",
                // so the mapping cannot be reversed to a single key.
                case "AclasTsx4":
                    result = "TSX4系列";

                    break;
                case "AclasTsx4_CS":
                    result = "TSX4系列";

                    break;
                case "ACS_G310":
                    result = "ACS_G310";

                    break;
                case "ACS_AA_JJ":
                    result = "ACS-Aa-JJ";

                    break;
                case "ACS_ECO_ASIA":
                    result = "ACS-ECO ASIA";

                    break;
                case "AURORA_S1_RongTa_Pc":
                    result = "AURORA-S1";

                    break;
                case "BaoHuoLi_CL5000":
                    result = "BaoHuoLi_CL5000";

                    break;
                case "BiCai_XC800":
                    result = "BIZERBA-XC800";

                    break;
                case "Bizerba_Scale":
                    result = "Bizerba-Scale";

                    break;
                // DaHua_15AB_CeShi and DaHua_TCS_150AB both give "TCS-150AB".
                case "DaHua_15AB_CeShi":
                    result = "TCS-150AB";

                    break;
                case "DaHua_30AB":
                    result = "ACS-30AB";

                    break;
                case "DaHua_ACS_15AA_1_B":
                    result = "ACS-15Aa-1-b";

                    break;
                case "DaHua_Acs15AB":
                    result = "DaHua_Acs15AB";

                    break;
                case "DaHua_ACSA":
                    result = "ACS-A系列";

                    break;
                case "DaHua_ACSAB":
                    result = "DaHua_ACSAB";

                    break;
                case "DaHua_Asc60AB":
                    result = "DaHua_Asc60AB";

                    break;
                case "DaHua_TCS_150AB":
                    result = "TCS-150AB";

                    break;
                case "DiBalCS1105":
                    result = "DIBAL CS-1100";

                    break;
                case "DiBao_G100":
                    result = "DIBAL G100";

                    break;
                case "DiGiRM5800":
                    result = "RM-5800";

                    break;
                // Gives the same name as ACS_ECO_ASIA above.
                case "ECO_ASIA":
                    result = "ACS-ECO ASIA";

                    break;
                case "HBF":
                    result = "HBF";

                    break;
                case "HOST_1515S":
                    result = "HOST-1515S";

                    break;
                case "Hsun_T76":
                    result = "T-7680";

                    break;
                case "i_PS":
                    result = "i-PS";

                    break;
                case "KaiShiAcsAB":
                    result = "KaiShiAcsAB";

                    break;
                case "KaiShi_CAS_PLUS_U215CN":
                    result = "CAS-PR-PLUS-U215CN";

                    break;
                case "KaiShi_CAS_PRPLUS":
                    result = "CAS-PR-PLUS";

                    break;
                case "KMC_6000":
                    result = "KMC-6000";

                    break;
                case "LinLuoAcs_15":
                    result = "ACS-15";

                    break;
                case "LongFei_ACS_CS":
                    result = "ACS-CS-PC";

                    break;
                case "MaiKeSi_ADS_30P":
                    result = "ADS-30P";

                    break;
                case "MStar":
                    result = "MStar";

                    break;
                case "MStar_1300":
                    result = "MS-1300";

                    break;
                case "OHAUS_R2000":
                    result = "OHAUS-R2000";

                    break;
                case "OnePlusOne_CP1":
                    result = "C-P1";

                    break;
                case "POS_L":
                    result = "Pos-L系列";

                    break;
                case "POS_L15":
                    result = "POS-L系列-15";

                    break;
                case "PuRuiXun_AW100":
                    result = "PuRuiXun_AW100";

                    break;
                case "RongDa_PC":
                    result = "RD";

                    break;
                case "SGDS_788":
                    result = "SGDS-788";

                    break;
                case "SHITiao_i_PS":
                    result = "SHITiao_i_PS";

                    break;
                case "TaiHang_ASC_L_Pos":
                    result = "ACS-L-POS";

                    break;
                case "TaiHang_E":
                    result = "TaiHang E型称";

                    break;
                case "TCS_15":
                    result = "TCS-15";

                    break;
                case "TCS_HX":
                    result = "TCS-HX";

                    break;
                case "ToledoISmartEvo":
                    result = "ACS-ISMART";

                    break;
                case "TScale":
                    result = "TScale";

                    break;
                case "VivaScale":
                    result = "VivaScale";

                    break;
                case "VivaScale_ACS_SY":
                    result = "Metrologic ACS-SY(VIVA)";

                    break;
                case "VivaScale_ACS_SY_DingZhi":
                    result = "Metrologic ACS-SY(VIVA定制版)";

                    break;
                case "VivaScale3111":
                    result = "Metrologic VIVA-3111";

                    break;
                case "VivaScale4211":
                    result = "VivaScale4211";

                    break;
                case "Vtop_15t":
                    result = "VTOP-15T";

                    break;
                case "WintecAnyPos":
                    result = "WintecAnyPos";

                    break;
                case "WintecAnyPos_737":
                    result = "TT-S373";

                    break;
                case "WintecAnyPos_S210":
                    result = "ACS-S210";

                    break;
                case "WintecAnyPos_S313":
                    result = "TT-S313";

                    break;
                case "WintecAnyPos_T_L_L_15_T_L_L_15":
                    result = "WintecAnyPos_T_L_L_15_T_L_L_15";

                    break;
                case "WL_QSB":
                    result = "WL-QSB";

                    break;
                case "YouAnEvo":
                    result = "T-5158";

                    break;
                case "ZhiQi_PC":
                    result = "SMART系列";

                    break;
                default:
                    result = ScaleType;
                    break;
            }

            return result;
        }

        /// <summary>
        /// Reads the scale for periodic callers. The read is skipped while OpenIni has IsWeighting
        /// set, and its return value is dropped, so results appear only in ScaleParm and the INI.
        /// </summary>
        public void AutoGetWeight()
        {
            if (IsWeighting) { return; }
            GetWeight();
        }


        /// <summary>
        ///  应用程序准备关闭的时候释放自控占用内存
        /// </summary>
        public void UnInit()
        {
            // Auto-weighing is switched off before the reference is dropped.
            if (this.WeightAuto != null)
            {
                this.WeightAuto.SetStatus(AIScale20.ScaleOF.OFF);
                this.WeightAuto = null;
            }

            if (this.AiScale != null)
            {
                AIScale20.LoggerAI.LogDetail("程序退出，释放");
                this.AiScale.UnInit();
                // Both references end null, so a later command creates fresh objects.
                this.AiScale = null;
            }
        }
    }
}
