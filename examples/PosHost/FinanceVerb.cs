/*
 * Runs one finance export adapter from the command line without user input. The adapter type is
 * found by name in the assembly that defines MideVel_Class, and output and connection settings are
 * written into the static MideVelParm. A CSV is then loaded into an off-screen DataGridView, and
 * Export runs while a timer closes open forms. The exit code is 0 only when Export reports success
 * and the expected file exists; 2 means bad arguments or an unknown type.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using midevel;

namespace PosHost
{
    /// <summary>
    /// finance FinanceType|ClassName file.csv [outdir] [sqlserver] [port] [database]:
    /// fills MideVelParm, creates the adapter named after '*' in its FinanceType, loads the grid from the CSV, calls Export.
    /// </summary>
    internal static class FinanceVerb
    {
        public static int Run(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: PosHost finance KingKisPro_v141|KingKisPro_v151|YongYou_U8 file.csv [outdir] [sqlserver] [port] [database]");
                return 2;
            }
            // Only the text after the last '*' names the class, so "X*YongYou_U8" and "YongYou_U8"
            // both resolve to midevel.MideVelAll.YongYou_U8. A name with no '*' is used whole.
            string name = args[0].Split('*').Last();
            Type type = typeof(MideVel_Class).Assembly.GetType("midevel.MideVelAll." + name);
            if (type == null)
            {
                Console.WriteLine("no finance type " + name);
                return 2;
            }
            // The folder is made absolute, and a separator is appended because the output path is
            // later built by plain concatenation.
            string dir = Path.GetFullPath(args.Length > 2 ? args[2] : ".");
            MideVelParm.FilePath = dir + Path.DirectorySeparatorChar;
            MideVelParm.FileName = name;
            // Only YongYou_U8 is expected to write a .txt file; every other adapter is checked for
            // .xls.
            MideVelParm.FileType = name == "YongYou_U8" ? ".txt" : ".xls";
            MideVelParm.SeverNameSet = args.Length > 3 ? args[3] : "127.0.0.1";
            MideVelParm.PortSet = args.Length > 4 ? args[4] : "1433";
            MideVelParm.DatabaseSet = args.Length > 5 ? args[5] : "kmpos";
            MideVelParm.VoucherDate = DateTime.Today.ToString("yyyy-MM-dd");
            MideVelParm.SubBranch = "S01";
            MideVelParm.SubBranchName = "总店";
            MideVelParm.gs_ac_u8_id = "001";

            // The first line is the header and gives the column names. Values are split on every
            // comma with no quote handling. An empty file has no lines[0], so indexing it throws.
            string[] lines = File.ReadAllLines(args[1]);
            DataGridView dgv = new DataGridView();
            foreach (string col in lines[0].Split(','))
            {
                dgv.Columns.Add(col, col);
            }
            foreach (string line in lines.Skip(1).Where(l => l.Trim() != ""))
            {
                dgv.Rows.Add(line.Split(','));
            }

            // The adapters report through message boxes; the host run acknowledges each one.
            Timer ok = new Timer { Interval = 200 };
            // ToArray copies the form list first, because closing forms changes the collection.
            // Ticks from this WinForms timer run on this thread, so they fire only while a message
            // loop is running, such as during a modal dialog opened by Export.
            ok.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Close(); };
            ok.Start();
            bool done = ((MideVel_Class)Activator.CreateInstance(type)).Export(dgv);
            ok.Stop();

            string file = MideVelParm.FilePath + MideVelParm.FileName + MideVelParm.FileType;
            Console.WriteLine(File.Exists(file) ? "wrote " + file : "no file written");
            // Both conditions must hold. A true from Export without the file on disk still returns
            // 1, and so does a written file when Export returns false.
            return done && File.Exists(file) ? 0 : 1;
        }
    }
}
