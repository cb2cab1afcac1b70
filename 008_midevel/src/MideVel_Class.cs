/*
 * Base for voucher export interfaces. Subclasses implement Export and use the shared helpers to
 * move grid data into tables and write a table to an Excel import file. GetDgvToTable copies a
 * DataGridView into an untyped table. CreateDT builds a typed table from a {name, type, max
 * length} definition such as clo. ExportFile writes any table with NPOI to MideVelParm.FilePath +
 * FileName + FileType, with a header row of column names first.
 */
using System;
using System.Data;
using System.IO;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace midevel
{
    /// <summary>
    /// 财务接口基类：各财务软件的凭证接口继承此类并实现Export
    /// </summary>
    public abstract class MideVel_Class
    {
        /// <summary>
        /// 接口文件列定义 {列名, 类型名, 最大长度}
        /// </summary>
        protected string[,] clo;

        /// <summary>
        /// 生成接口文件
        /// </summary>
        public abstract bool Export(DataGridView dgv);

        /// <summary>
        /// 表格数据转DataTable（列名取表格列名，跳过新增行）
        /// </summary>
        public DataTable GetDgvToTable(DataGridView dgv)
        {
            DataTable dt = new DataTable();
            foreach (DataGridViewColumn col in dgv.Columns)
            {
                // Columns are added without a type, so they are string columns and each cell value
                // is stored as its text.
                dt.Columns.Add(col.Name);
            }
            foreach (DataGridViewRow row in dgv.Rows)
            {
                // The grid's placeholder row for new input is skipped so it doesn't become a blank
                // data row.
                if (row.IsNewRow) continue;
                DataRow dr = dt.NewRow();
                foreach (DataGridViewColumn col in dgv.Columns)
                {
                    // A null cell becomes DBNull, which ExportFile later skips, leaving that Excel
                    // cell absent.
                    dr[col.Name] = row.Cells[col.Index].Value ?? DBNull.Value;
                }
                dt.Rows.Add(dr);
            }
            return dt;
        }

        /// <summary>
        /// 按列定义创建接口表
        /// </summary>
        public DataTable CreateDT(string name, string[,] cols)
        {
            DataTable dt = new DataTable(name);
            for (int i = 0; i < cols.GetLength(0); i++)
            {
                // "System." is prefixed to the type entry, so it must be a short System type name
                // such as String, Decimal or DateTime.
                DataColumn dc = dt.Columns.Add(cols[i, 0], Type.GetType("System." + cols[i, 1]));
                // An empty third entry leaves the length unlimited. Otherwise it must parse as an
                // int; for example, "50" caps the column at 50.
                if (cols[i, 2] != "") dc.MaxLength = int.Parse(cols[i, 2]);
            }
            return dt;
        }

        /// <summary>
        /// 接口表写入导入模板Excel文件（FilePath+FileName+FileType，.xlsx或.xls），首行为列名
        /// </summary>
        public void ExportFile(DataTable dt)
        {
            var filepath = MideVelParm.FilePath + MideVelParm.FileName + MideVelParm.FileType;
            // Only ".xlsx", in any case, selects the XSSF workbook. Any other FileType writes the
            // older .xls format through HSSF.
            IWorkbook wb = string.Equals(MideVelParm.FileType, ".xlsx", StringComparison.OrdinalIgnoreCase) ? (IWorkbook)new XSSFWorkbook() : new HSSFWorkbook();
            ISheet sheet = wb.CreateSheet(dt.TableName);
            ICellStyle dateStyle = wb.CreateCellStyle();
            // One date style is created and shared by every date cell rather than a new style per
            // cell.
            dateStyle.DataFormat = wb.CreateDataFormat().GetFormat("yyyy-mm-dd hh:mm:ss");
            IRow head = sheet.CreateRow(0);
            for (int c = 0; c < dt.Columns.Count; c++)
            {
                head.CreateCell(c).SetCellValue(dt.Columns[c].ColumnName);
            }
            for (int r = 0; r < dt.Rows.Count; r++)
            {
                // Row 0 holds the column names, so table row r is written to sheet row r + 1.
                IRow row = sheet.CreateRow(r + 1);
                for (int c = 0; c < dt.Columns.Count; c++)
                {
                    object v = dt.Rows[r][c];
                    if (v == DBNull.Value) continue;
                    ICell cell = row.CreateCell(c);
                    if (v is DateTime d) { cell.SetCellValue(d); cell.CellStyle = dateStyle; }
                    else if (v is string s) cell.SetCellValue(s);
                    else cell.SetCellValue(Convert.ToDouble(v));
                }
            }
            // FileMode.Create replaces an existing file of the same name. The message box appears
            // only after the write succeeds, and exceptions reach the caller.
            using (FileStream fs = new FileStream(filepath, FileMode.Create, FileAccess.Write))
            {
                wb.Write(fs);
            }
            MessageBox.Show("接口文件名为：" + filepath + "\n\n接口文件生成成功！", "提示信息");
        }
    }
}
