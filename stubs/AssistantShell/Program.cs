// Stand-in for the ERP assistant program (KMCommunity.Assistant.Shell.exe) that kmdown (007) downloads,
// unzips and starts: it only records that it ran, in started.txt beside itself.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        // 调用方以 \ 拼路径启动本程序（MONO_IOMAP），目录按两种分隔符取
        string dir = Path.GetDirectoryName(typeof(Program).Assembly.Location.Replace('\\', '/'));
        File.AppendAllText(Path.Combine(dir, "started.txt"),
            DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " cwd=" + Environment.CurrentDirectory + " args=" + string.Join(" ", args) + Environment.NewLine);
    }
}
