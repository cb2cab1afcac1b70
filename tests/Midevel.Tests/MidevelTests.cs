/*
 * Tests the midevel voucher exporters. The Export helper fills a DataGridView with the twenty
 * columns in Cols and one row per comma-separated string, sets the static MideVelParm fields that
 * the adapters read, and calls the adapter's Export. Excel output is read back with NPOI by header
 * name through Column, and the U8 text output is read with code page 936. MideVelParm is static
 * and all files go into one temp folder, so each test uses its own file name. The helper deletes
 * that file first, so no assertion sees output from an earlier run.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using midevel;
using midevel.MideVelAll;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

namespace Midevel.Tests
{
    public class MidevelTests
    {
        /// <summary>
        /// Column headers in grid order. Each string in Vouchers must split into exactly these 20
        /// fields, so the trailing commas pad the unused item slots with empty strings.
        /// </summary>
        const string Cols = "fperiod,fgroup,fnum,fattchment,fexp,facctid,fdc,fdebit,fcredit,fprepare,fclsname1,fobjid1,fobjname1,fclsname2,fobjid2,fobjname2,fclsname3,fobjid3,fobjname3,fobjname4";
        // two vouchers: 1 (three lines), 2 (two lines)
        static readonly string[] Vouchers =
        {
            "12,记,1,1,销售收现金,1001,D,1130.00,0,管理员,部门,D01,总店,,,,,,,",
            "12,记,1,1,销售收入,6001,C,0,1000.00,管理员,部门,D01,总店,仓库,W01,总仓,,,,",
            "12,记,1,1,销售税额,222101,C,0,130.00,管理员,,,,,,,,,,",
            "12,记,2,1,采购入库,1405,D,500.00,0,管理员,仓库,W01,总仓,,,,,,,",
            "12,记,2,1,应付账款,2202,C,0,500.00,管理员,供应商,V01,食品商,部门,D01,总店,,,,",
        };

        /// <summary>
        /// Ends with the directory separator because Export builds the output path by plain
        /// concatenation (Dir + name + type), and MideVelParm.FilePath gets the same value.
        /// </summary>
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "midevel-tests") + Path.DirectorySeparatorChar;

        /// <summary>Fills MideVelParm as the host does and runs Export on a grid, closing the message boxes it shows.</summary>
        static string Export(MideVel_Class adapter, string name, string type, params string[] rows)
        {
            Directory.CreateDirectory(Dir);
            MideVelParm.FilePath = Dir;
            MideVelParm.FileName = name;
            MideVelParm.FileType = type;
            // The U8 test expects this date back as the first field of each line, and its year in
            // field 50.
            MideVelParm.VoucherDate = "2025-12-01";
            MideVelParm.SubBranch = "S01";
            MideVelParm.SubBranchName = "总店";
            MideVelParm.gs_ac_u8_id = "001";
            MideVelParm.SeverNameSet = "127.0.0.1";
            MideVelParm.PortSet = "1433";
            MideVelParm.DatabaseSet = "kmpos";
            string file = Dir + name + type;
            // Removing earlier output matters for EmptyGridWritesNoKisFile, which checks
            // afterwards that no file exists.
            File.Delete(file);
            DataGridView dgv = new DataGridView();
            foreach (string c in Cols.Split(',')) dgv.Columns.Add(c, c);
            // Rows.Add with a string array fills the cells in column order, one cell per split
            // field.
            foreach (string r in rows) dgv.Rows.Add(r.Split(','));
            // A WinForms timer fires only while a message loop is pumping, which Export's dialogs
            // supply. Every 100 ms it closes each form in Application.OpenForms so Export can
            // return. ToArray copies the collection first, because closing a form changes
            // OpenForms during the enumeration.
            Timer ok = new Timer { Interval = 100 };
            ok.Tick += (s, e) => { foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Close(); };
            ok.Start();
            // Export must return true, even for the empty grid.
            Assert.True(adapter.Export(dgv));
            ok.Stop();
            return file;
        }

        /// <summary>
        /// Reads one column from the first sheet. It finds the header cell in row 0 whose text
        /// equals col (First throws if there is none), then returns the text of rows 1 through
        /// LastRowNum, with missing cells as empty strings. For five data rows LastRowNum is 5, so
        /// Range(1, 5) yields rows 1 to 5.
        /// </summary>
        static string[] Column(string file, string col)
        {
            using (FileStream fs = File.OpenRead(file))
            {
                ISheet sheet = new HSSFWorkbook(fs).GetSheetAt(0);
                int c = sheet.GetRow(0).Cells.First(x => x.StringCellValue == col).ColumnIndex;
                return Enumerable.Range(1, sheet.LastRowNum).Select(r => sheet.GetRow(r).GetCell(c)?.ToString() ?? "").ToArray();
            }
        }

        [Fact]
        public void KisV141WritesOneLinePerGridRowNumberedPerVoucher()
        {
            // Five grid rows in two vouchers. fnumber repeats the voucher number, FEntryID
            // restarts at 0 in each voucher, fserialnum keeps counting across the file, and fdebit
            // drops the trailing zeros of 1130.00.
            string file = Export(new KingKisPro_v141(), "kis141", ".xls", Vouchers);
            Assert.Equal(new[] { "1", "1", "1", "2", "2" }, Column(file, "fnumber"));
            Assert.Equal(new[] { "0", "1", "2", "0", "1" }, Column(file, "FEntryID"));
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, Column(file, "fserialnum"));
            Assert.Equal(new[] { "1130", "0", "0", "500", "0" }, Column(file, "fdebit"));
            // fitem holds the last non-empty item code of the row. Row 2 has D01 then W01 and gets
            // W01, row 5 has V01 then D01 and gets D01, and the tax line has none.
            Assert.Equal(new[] { "D01", "W01", "", "W01", "D01" }, Column(file, "fitem"));
        }

        [Fact]
        public void KisV151PacksItemSlotsAndSetsDirection()
        {
            string file = Export(new KingKisPro_v151(), "kis151", ".xls", Vouchers);
            // Entry ids restart per voucher, as in v141. fdc becomes 1 for D and 0 for C, and
            // ffcyamt takes whichever of debit or credit is set, e.g. 1000 for the credit line.
            Assert.Equal(new[] { "0", "1", "2", "0", "1" }, Column(file, "fentryid"));
            Assert.Equal(new[] { "1", "0", "0", "1", "0" }, Column(file, "fdc"));
            Assert.Equal(new[] { "1130", "1000", "130", "500", "500" }, Column(file, "ffcyamt"));
            // Class names and codes stay per slot. Row 2 keeps 部门 in slot 1 and 仓库/W01 in slot 2,
            // and the tax line leaves both slots empty.
            Assert.Equal(new[] { "部门", "部门", "", "仓库", "供应商" }, Column(file, "fclsname1"));
            Assert.Equal(new[] { "", "仓库", "", "", "部门" }, Column(file, "fclsname2"));
            Assert.Equal(new[] { "", "W01", "", "", "D01" }, Column(file, "fobjid2"));
        }

        [Fact]
        public void U8WritesGbkHeaderAndOneLinePerGridRow()
        {
            string file = Export(new YongYou_U8(), "u8", ".txt", Vouchers);
            string[] lines = File.ReadAllLines(file, Encoding.GetEncoding(936));
            // One header line plus one line per grid row: 1 + 5 = 6.
            Assert.Equal(6, lines.Length);
            Assert.StartsWith("\"凭证输出\",\"V800\",\"S01\",\"\",", lines[0]);
            // Every line, header included, has 89 comma-separated fields. None of these values
            // contains a comma, so a plain Split counts them.
            Assert.All(lines, l => Assert.Equal(89, l.Split(',').Length));
            string[] f = lines[5].Split(',');
            // The last line is voucher 2's credit line. The voucher number is padded to 0002, then
            // come fattchment 1, the summary, account 2202, debit 0 and credit 500.00 with both
            // decimals kept.
            Assert.Equal(new[] { "\"2025-12-01\"", "\"记\"", "\"0002\"", "1", "\"应付账款\"", "\"2202\"", "0", "500.00" }, f.Take(8));
            // The field depends on the item's class, not its grid slot. The warehouse code of row
            // 4 lands in field 15 and the supplier code of row 5 in field 18, although both sit in
            // slot 1 of the grid.
            Assert.Equal("\"W01\"", lines[4].Split(',')[15]);
            Assert.Equal("\"V01\"", f[18]);
            // Expected to be 2025, the year of the VoucherDate set in Export.
            Assert.Equal("2025", f[50]);
        }

        [Fact]
        public void EmptyGridWritesNoKisFile()
        {
            // No rows are passed, so the grid has only its column headers. Export still returns
            // true but must leave no .xls file.
            string file = Export(new KingKisPro_v141(), "empty", ".xls");
            Assert.False(File.Exists(file));
        }
    }
}
