/*
 * Drives Km_ScaleFun through OpenIni the way a client/server host does. Each Run writes the
 * command into SCALE/FuncTion and calls OpenIni in CS mode. Results come back in the return value,
 * in ini keys such as Weight and ShowWeight, in weightCalculateFactory.Returns and Messages, and
 * in the scale's state file. xUnit makes a new instance for each test, so the constructor resets
 * everything: weight 1.250 stable, no recorded messages, and a fresh ini for ZhiQi_PC on COM2 with
 * ItemHandle 4242. Scale rewrites only the weight and stable lines and keeps the zero, tare and
 * connection lines that the scale has written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Km_CalculateWeightScale;
using Km_CalculateWeightScale.Km_ScaleAll;
using Vallanor.Common;
using Xunit;

namespace Scale.Tests
{
    /// <summary>
    /// 电子秤命令经 Km_ScaleFun.OpenIni（C/S 方式读写 kmjxc.ini），秤为 ZQEBSDK 替身（状态文件 zqebsdk_state.txt）
    /// </summary>
    public class ScaleFunTests
    {
        /// <summary>
        /// Key=value lines read and written by the scale library. Tests read connected and tare
        /// from it through State.
        /// </summary>
        private static readonly string StatePath = Path.Combine(Environment.CurrentDirectory, "zqebsdk_state.txt");
        /// <summary>
        /// Log of posted window messages, deleted in the constructor so the Contains checks see
        /// only this test's messages.
        /// </summary>
        private static readonly string MessagePath = Path.Combine(Environment.CurrentDirectory, "user32_messages.txt");
        private readonly Km_ScaleFun fun;
        private readonly Km_IniFile ini;

        public ScaleFunTests()
        {
            File.WriteAllText(StatePath, "weight=1.250\nstable=1\n");
            File.Delete(MessagePath);
            fun = new Km_ScaleFun();
            // Deleted after fun is constructed and then refilled, so each test starts with exactly
            // the five keys below.
            File.Delete(Km_ScaleFun.IniFileStr);
            ini = new Km_IniFile(Km_ScaleFun.IniFileStr);
            foreach (KeyValuePair<string, string> pair in new Dictionary<string, string> { { "ScaleType", "ZhiQi_PC" }, { "ScalePort", "COM2" }, { "BaudRate", "9600" }, { "HideWindow", "1" }, { "ItemHandle", "4242" } })
            {
                ini.IniWriteValue("SCALE", pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// 秤台上放货（保留替身已记的零点、皮重和连接）
        /// </summary>
        private static void Scale(double weight, bool stable)
        {
            // Keeps every other line, or nothing if the file is missing, and puts the new weight
            // and stable lines first. For example, Scale(0.66, true) writes weight=0.660 and
            // stable=1.
            string kept = File.Exists(StatePath) ? string.Join("\n", File.ReadAllLines(StatePath).Where(l => !l.StartsWith("weight=") && !l.StartsWith("stable="))) : "";
            File.WriteAllText(StatePath, "weight=" + weight.ToString("0.000") + "\nstable=" + (stable ? 1 : 0) + "\n" + kept + "\n");
        }

        private static string State(string key)
        {
            // The value after key= on the first matching line. First throws if the key is absent.
            return File.ReadAllLines(StatePath).First(l => l.StartsWith(key + "=")).Substring(key.Length + 1);
        }

        private double Run(string funcTion)
        {
            ini.IniWriteValue("SCALE", "FuncTion", funcTion);
            // The command is both stored in FuncTion and passed as an argument, and the remaining
            // parameters are empty.
            return fun.OpenIni("CS", funcTion, "", "", "", "", "", "", "", "", "", "", "", "", "");
        }

        [Fact]
        public void OpenPort_WritesCapabilityFlags()
        {
            // Opening sets connected=1 and writes the capability flags: zero and key tare on,
            // preset tare off.
            Assert.Equal(1.0, Run("打开端口"));
            Assert.Equal("1", State("connected"));
            Assert.Equal("True", ini.ReadString("SCALE", "SetZero"));
            Assert.Equal("True", ini.ReadString("SCALE", "KeyTare"));
            Assert.Equal("False", ini.ReadString("SCALE", "PreTare"));
            Assert.Equal("1", ini.ReadString("SCALE", "Retruns"));
        }

        [Fact]
        public void Weigh_WithDialog_ClosesOnStableWeightAndTellsHost()
        {
            // HideWindow 0 makes 取重 show the weighing dialog. It closes on the stable 1.250 from
            // the constructor, and Run returns 1.
            ini.IniWriteValue("SCALE", "HideWindow", "0");
            Assert.Equal(1.0, Run("取重"));
            Assert.Equal("1.250", ini.ReadString("SCALE", "Weight"));
            Assert.Equal("True", ini.ReadString("SCALE", "Stable"));
            // The message goes to ItemHandle 4242, and the other numbers are checked as recorded.
            Assert.Contains("PostMessage 4242 5100 5 5", File.ReadAllText(MessagePath));
        }

        [Fact]
        public void Weigh_WithoutDialog_RereadsAfterUnstableSample()
        {
            Run("打开端口");
            Scale(0.5, false);
            fun.GetWeight();
            Scale(0.8, true);
            // An unstable 0.5 was sampled first, so this 取重 reads again and stores 0.800. Without
            // the dialog, Run returns 0.0 rather than the weight.
            Assert.Equal(0.0, Run("取重"));
            Assert.Equal("0.800", ini.ReadString("SCALE", "Weight"));
            Assert.Contains("PostMessage 4242 5100", File.ReadAllText(MessagePath));
        }

        [Fact]
        public void Weigh_WithoutDialog_FirstCommandOfSessionReadsTheScale()
        {
            // No 打开端口 before it, yet the first command of the session still reads 1.250.
            Assert.Equal(0.0, Run("取重"));
            Assert.Equal("1.250", ini.ReadString("SCALE", "Weight"));
        }

        [Fact]
        public void Weigh_WithoutDialog_AfterAnEmptyTrayReadsTheScaleAgain()
        {
            Run("打开端口");
            Scale(0, true);
            Run("取重");
            Scale(0.66, true);
            // The earlier 取重 read an empty tray (0). This one must still read the new load of
            // 0.66.
            Assert.Equal(0.0, Run("取重"));
            Assert.Equal("0.660", ini.ReadString("SCALE", "Weight"));
        }

        [Fact]
        public void GetWeight_ReadsOneSample()
        {
            Run("打开端口");
            Scale(2.5, false);
            // Returns 1 even for an unstable sample. ShowWeight starts with the weight and then
            // the tare, here 2.500;0.000.
            Assert.Equal(1.0, fun.GetWeight());
            Assert.Equal("2.500;0.000;0;0;0", ini.ReadString("SCALE", "ShowWeight"));
        }

        [Fact]
        public void Zero_ZeroesTheScale()
        {
            Scale(0.02, true);
            // 置零 with 0.02 on the tray makes the next sample read 0.000, and Returns reports 1.
            Run("置零");
            Assert.Equal(1, weightCalculateFactory.Returns);
            fun.GetWeight();
            Assert.StartsWith("0.000;0.000", ini.ReadString("SCALE", "ShowWeight"));
        }

        [Fact]
        public void Tare_TakesTheLoadAsTare()
        {
            Scale(0.3, true);
            // 去皮 moves the 0.3 load into tare, so the next ShowWeight reads weight 0.000 and tare
            // 0.300.
            Run("去皮");
            Assert.Equal(1, weightCalculateFactory.Returns);
            fun.GetWeight();
            Assert.StartsWith("0.000;0.300", ini.ReadString("SCALE", "ShowWeight"));
        }

        [Fact]
        public void ClearTare_IsNotOfferedByThisScale()
        {
            Scale(0.3, true);
            Run("去皮");
            // 清皮 gives -1, and the tare of 0.300 from 去皮 stays in the state file.
            Run("清皮");
            Assert.Equal(-1, weightCalculateFactory.Returns);
            Assert.Equal("0.300", State("tare"));
        }

        [Fact]
        public void PresetTare_FlagOffAndScaleUntouched()
        {
            Run("打开端口");
            // Fails with a message containing 不支持, leaving the flag False and the tare in the
            // state file at 0.000.
            Run("预设皮重");
            Assert.Equal("False", ini.ReadString("SCALE", "PreTare"));
            Assert.Contains("不支持", weightCalculateFactory.Messages);
            Assert.Equal("0.000", State("tare"));
        }

        [Fact]
        public void ClosePort_Disconnects()
        {
            Run("打开端口");
            Assert.Equal(1.0, Run("关闭端口"));
            Assert.Equal("0", State("connected"));
        }

        [Fact]
        public void Settings_DialogSavesToIni()
        {
            // Registers a handler for when Km_ScaleSetting opens. It sets txtPort to COM5 and
            // clicks OK, so 设置 completes without a user.
            AiEnv.WhenOpen(f => f is Km_ScaleSetting, form =>
            {
                form.Controls.Find("txtPort", true)[0].Text = "COM5";
                ((Button)form.Controls.Find("btnOK", true)[0]).PerformClick();
            });
            Assert.Equal(1.0, Run("设置"));
            Assert.Equal("COM5", ini.ReadString("SCALE", "ScalePort"));
            // ScaleType keeps ZhiQi_PC, because only the port was changed in the dialog.
            Assert.Equal("ZhiQi_PC", ini.ReadString("SCALE", "ScaleType"));
        }

        [Fact]
        public void ScaleList_NamesTheScaleClasses()
        {
            // Exactly one scale class is listed, keyed by class name with its display name as the
            // value.
            Dictionary<string, string> entry = Assert.Single(fun.ScaleList());
            Assert.Equal("智崎-PC秤", entry["ZhiQi_PC"]);
        }

        [Fact]
        public void PollingWeigh_OnReadsOffStops()
        {
            Run("开启实时取重");
            // Pump runs the message loop so the polling timer can fire and write ShowWeight.
            AiEnv.Pump(800);
            Assert.StartsWith("1.250;", ini.ReadString("SCALE", "ShowWeight"));
            Run("关闭实时取重");
            AiEnv.Pump(400);
            Scale(3.0, true);
            AiEnv.Pump(800);
            // After 关闭实时取重 and a pause, the new 3.0 load must not reach ShowWeight, which still
            // starts with 1.250.
            Assert.StartsWith("1.250;", ini.ReadString("SCALE", "ShowWeight"));
        }

        [Fact]
        public void UnInit_StopsPolling()
        {
            Run("开启实时取重");
            AiEnv.Pump(600);
            // UnInit alone must stop polling; the 3.0 load below must not reach ShowWeight.
            fun.UnInit();
            AiEnv.Pump(400);
            Scale(3.0, true);
            AiEnv.Pump(800);
            Assert.StartsWith("1.250;", ini.ReadString("SCALE", "ShowWeight"));
        }
    }
}
