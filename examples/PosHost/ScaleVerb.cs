using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Km_CalculateWeightScale;
using Vallanor.Common;

namespace PosHost
{
    /// <summary>
    /// scale [bs ScaleType ScalePort BaudRate HideWindow] command...:
    /// runs each command on one Km_ScaleFun. An OpenIni command (打开端口, 取重, 置零, ...) goes in CS mode through
    /// kmjxc.ini [SCALE] (FuncTion written first, as the host does), or in BS mode with the given values.
    /// GetWeight, ScaleList and UnInit call those methods; wait pumps window messages for a second (polling weigh).
    /// After each command the result and the [SCALE] values written back (BS: ScaleParm and ShowWeight) are printed.
    /// </summary>
    internal static class ScaleVerb
    {
        private static readonly string[] WrittenKeys = { "Retruns", "Stable", "Weight", "ShowWeight", "SetZero", "KeyTare", "PreTare" };

        public static int Run(string[] args)
        {
            bool bs = args.Length > 0 && args[0] == "bs";
            string[] host = bs ? args.Skip(1).Take(4).ToArray() : new string[0];
            string[] commands = args.Skip(bs ? 5 : 0).ToArray();
            if (commands.Length == 0 || (bs && host.Length < 4))
            {
                Console.WriteLine("usage: PosHost scale [bs ScaleType ScalePort BaudRate HideWindow] 打开端口|取重|置零|去皮|清皮|预设皮重|关闭端口|设置|开启实时取重|关闭实时取重|识别设置|开启识别V2|关闭识别V2|上传商品V2|计件标记|GetWeight|ScaleList|UnInit|wait ...");
                return 2;
            }
            Km_ScaleFun fun = new Km_ScaleFun();
            Km_IniFile ini = new Km_IniFile(Km_ScaleFun.IniFileStr);
            Console.WriteLine("ini: " + Km_ScaleFun.IniFileStr);
            foreach (string command in commands)
            {
                switch (command)
                {
                    case "GetWeight":
                        Console.WriteLine("GetWeight -> " + fun.GetWeight());
                        break;
                    case "ScaleList":
                        foreach (Dictionary<string, string> item in fun.ScaleList())
                        {
                            Console.WriteLine(string.Join("", item.Select(p => p.Key + " = " + p.Value)));
                        }
                        continue;
                    case "UnInit":
                        fun.UnInit();
                        Console.WriteLine("UnInit");
                        break;
                    case "wait":
                        Stopwatch watch = Stopwatch.StartNew();
                        while (watch.ElapsedMilliseconds < 1000)
                        {
                            Application.DoEvents();
                            System.Threading.Thread.Sleep(20);
                        }
                        Console.WriteLine("wait 1s");
                        break;
                    default:
                        double result;
                        if (bs)
                        {
                            result = fun.OpenIni("BS", command, host[0], host[1], host[2], "8", "0", "", "1", "", "", "", "", host[3], "NO");
                        }
                        else
                        {
                            ini.IniWriteValue("SCALE", "FuncTion", command);
                            result = fun.OpenIni("CS", command, "", "", "", "", "", "", "", "", "", "", "", "", "");
                        }
                        Console.WriteLine(command + " -> " + result + (string.IsNullOrEmpty(fun.ScaleParm.Message) ? "" : "  " + fun.ScaleParm.Message));
                        break;
                }
                if (bs)
                {
                    // BS mode writes only ShowWeight; the host reads the rest from ScaleParm.
                    Console.WriteLine("  ScaleParm Retruns=" + fun.ScaleParm.Retruns + " Stable=" + fun.ScaleParm.Stable + " Weight=" + fun.ScaleParm.Weight + " Tare=" + fun.ScaleParm.Tare + "  [SCALE] ShowWeight=" + ini.ReadString("SCALE", "ShowWeight", ""));
                    continue;
                }
                Console.WriteLine("  [SCALE] " + string.Join(" ", WrittenKeys.Select(k => k + "=" + ini.ReadString("SCALE", k, ""))));
                if (ini.ReadString("AIScale", "AIType", "") != "")
                {
                    // AI 识别：最近一次识别的候选商品
                    Console.WriteLine("  [AIScale] MatchItems=" + ini.ReadString("AIScale", "MatchItems", ""));
                }
            }
            return 0;
        }
    }
}
