using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace midevel.MideVelAll
{
    /// <summary>
    /// 用友U8财务软件的凭证规范接口
    /// </summary>
    public class YongYou_U8 : MideVel_Class
    {

        /// <summary>
        /// 财务类型及接口实现
        /// </summary>
        public static string FinanceType = "用友U8" + "*" + "YongYou_U8";

        #region 接口文件方法

        /// <summary>
        /// 接口文件
        /// </summary>
        /// <returns></returns>
        public override bool Export(DataGridView dgv)
        {
            DataTable dt = GetDgvToTable(dgv);
            Interface_File_uf(dt);
            return true;
        }

        /// <summary>
        /// 导出接口文件
        /// </summary>
        /// <param name="dt"></param>
        public void Interface_File_uf(DataTable dt)
        {
            // The text is built in memory and written once at the end. The first line is a fixed
            // header, and each voucher line is prefixed with a line break.
            StringBuilder sb = new StringBuilder();
            string strContinous = "";
            string fnum = "";
            string objCode = "";
            sb.Append("\"凭证输出\",\"V800\"," + "\"" + MideVelParm.SubBranch + "\"" + "," + "\"\"," + "\"" + DateTime.Now.ToString("yyyy-MM-dd") + "\"" + ",");
            sb.Append("\"F1日期F2类别\",\"F3凭证号F4附单据数\",\"F5摘要F6科目编码\",\"F7借方F8贷方\",\"F9数量F10外币\",\"F11汇率\",\"F12制单人\",\"F13结算方式\",\"F14票号\",\"F15发生日期\",\"F16部门编码\",\"F17个人编码\",\"F18客户编码\",\"F19供应商编码\",\"F20业务员\",\"F21项目编码\",\"F22自定义项1\",\"F23自定义项2\",\"F24自由项1\",\"F25自由项2\",\"F26自由项3\",\"F27自由项4\",\"F28自由项5\",\"F29自由项6\",\"F30自由项7\",\"F31自由项8\",\"F32自由项9\",\"F33自由项10\",\"F34外部系统标识\",\"F35业务类型\",\"F36单据类型\",\"F37单据日期\",\"F38单据号\",\"F39凭证是否可改\",\"F40分录是否可增删\",\"F41合计金额是否保值\",\"F42数值是否可改\",\"F43科目是否可改\",\"F44受控科目\",\"F45往来是否可改\",\"F46部门是否可改\",\"F47项目是否可改\",\"F48往来项是否必输\",\"F49账套号\",\"F50核算单位\",\"F51会计年度\",\"F52会计期间\",\"F53类别顺序号\",\"F54凭证号\",\"F55审核人\",\"F56记账人\",\"F57是否记账\",\"F58出纳人\",\"F59行号\",\"F60外币名称\",\"F61单价\",\"F62科目名称\",\"F63部门名称\",\"F64个人名称\",\"F65客户简称\",\"F66供应商简称\",\"F67项目名称\",\"F68项目大类编码\",\"F69项目大类名称\",\"F70对方科目\",\"F71银行两清标志\",\"F72往来两清标志\",\"F73银行核销标志\",\"F74外部系统名称\",\"F75外部账套号\",\"F76外部会计年度\",\"F77外部会计期间\",\"F78外部制单日期\",\"F79外部系统版本\",\"F80凭证标识\",\"F81分录自动编号\",\"F82唯一标识\",\"F83主管签字\",\"F84自由项11\",\"F85自由项12\",\"F86自由项13\",\"F87自由项14\",\"F88自由项15\",\"F89自由项16\"");

            // With no rows, only the header is written, and the file is still created.
            if (dt.Rows.Count > 0)
            {
                string basgoup = "";
                string ProCustomer = "";
                string ProVender = "";
                string ProUnit = "";
                string ProCompute = "";
                DataTable dtpro = MideVelDao.GetProjectTypeList(ref basgoup);
                DataRow[] dr = dtpro.Select("ProType_id = '01'");
                if (dr.ToList().Count > 0)
                {
                    ProCustomer = dr[0]["protype_voucher"].ToString().Trim();
                }
                dr = dtpro.Select("ProType_id = '02'");
                if (dr.ToList().Count > 0)
                {
                    ProVender = dr[0]["protype_voucher"].ToString().Trim();
                }
                dr = dtpro.Select("ProType_id = '03'");
                if (dr.ToList().Count > 0)
                {
                    ProUnit = dr[0]["protype_voucher"].ToString().Trim();
                }
                dr = dtpro.Select("ProType_id = '04'");
                if (dr.ToList().Count > 0)
                {
                    ProCompute = dr[0]["protype_voucher"].ToString().Trim();
                }

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Fields are comma-separated. Text fields are quoted, while numeric fields and
                    // most blanks are not. The count and order of fields must follow the header's
                    // F1 to F89 layout.
                    strContinous = "";
                    fnum = "";
                    strContinous += "\"" + MideVelParm.VoucherDate + "\",";
                    strContinous += ("\"" + dt.Rows[i]["fgroup"].ToString() + "\",");

                    // The voucher number is left-padded to four digits. For example, 7 becomes
                    // "0007". A longer number keeps only its last four characters, so 12345
                    // becomes "2345".
                    fnum = ("0000" + dt.Rows[i]["fnum"].ToString());
                    strContinous += ("\"" + fnum.Substring(fnum.Length - 4) + "\",");

                    strContinous += (dt.Rows[i]["fattchment"].ToString() + ",");
                    strContinous += ("\"" + dt.Rows[i]["fexp"].ToString() + "\",");
                    strContinous += ("\"" + dt.Rows[i]["facctid"].ToString().Trim() + "\",");
                    strContinous += (dt.Rows[i]["fdebit"].ToString() + ",");
                    strContinous += (dt.Rows[i]["fcredit"].ToString() + ",");
                    strContinous += (".00" + ",");
                    strContinous += (".00" + ",");
                    strContinous += (".00" + ",");
                    strContinous += ("\"" + dt.Rows[i]["fprepare"].ToString() + "\",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("\"" + "" + "\"" + ",");

                    fnum = "";
                    // The department code column takes the object id from whichever of the three
                    // slots is the warehouse type. If several slots match, the last one wins, and
                    // if none match it is empty.
                    for (int j = 1; j <= 3; j++)
                    {
                        string FclsName = dt.Rows[i]["fclsname" + j.ToString()].ToString().Trim();
                        objCode = dt.Rows[i]["fobjid" + j.ToString()].ToString().Trim();
                        string objName = dt.Rows[i]["fobjname" + j.ToString()].ToString().Trim();
                        if (FclsName == ProUnit)
                        {
                            fnum = objCode;
                        }
                    }
                    strContinous += ("\"" + fnum + "\",");

                    strContinous += ("" + ",");
                    strContinous += ("" + ",");

                    fnum = "";
                    // The supplier code column takes the last slot whose class matches the
                    // supplier type, or stays empty if none match.
                    for (int j = 1; j <= 3; j++)
                    {
                        string FclsName = dt.Rows[i]["fclsname" + j.ToString()].ToString().Trim();
                        objCode = dt.Rows[i]["fobjid" + j.ToString()].ToString().Trim();
                        string objName = dt.Rows[i]["fobjname" + j.ToString()].ToString().Trim();
                        if (FclsName == ProVender)
                        {
                            fnum = objCode;
                        }
                    }
                    strContinous += ("\"" + fnum + "\",");

                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("0" + ",");
                    strContinous += ("" + ",");
                    strContinous += (".00" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("1" + ",");
                    strContinous += ("1" + ",");
                    strContinous += ("1" + ",");
                    strContinous += ("1" + ",");
                    strContinous += ("1" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("1" + ",");
                    strContinous += ("1" + ",");
                    strContinous += ("1" + ",");
                    strContinous += ("0" + ",");
                    strContinous += ("\"" + MideVelParm.gs_ac_u8_id + "\"" + ",");
                    strContinous += ("\"" + MideVelParm.SubBranchName + "\"" + ",");
                    strContinous += (Convert.ToDateTime(MideVelParm.VoucherDate).Year.ToString() + ",");
                    strContinous += (dt.Rows[i]["fperiod"]?.ToString() + ",");
                    strContinous += ("1" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("0" + ",");
                    strContinous += ("" + ",");
                    // This line number is the row's position in the whole grid, starting at 1, not
                    // its position within its voucher.
                    strContinous += ((i + 1).ToString() + ",");
                    strContinous += ("" + ",");
                    strContinous += (".00" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");

                    strContinous += ("\"" + dt.Rows[i]["fobjname1"]?.ToString() + "\"" + ",");

                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");

                    strContinous += ("\"" + dt.Rows[i]["fobjname4"]?.ToString() + "\"" + ",");

                    strContinous += ("0" + ",");
                    strContinous += ("0" + ",");
                    strContinous += ("0" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("0" + ",");
                    strContinous += ("0" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    // This unique identifier reuses the same running row index as the line number.
                    strContinous += ((i + 1).ToString() + ",");
                    strContinous += (MideVelParm.gs_ac_u8_id + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("" + ",");
                    strContinous += ("0" + ",");
                    strContinous += (".00" + "");
                    sb.Append("\r\n");
                    sb.Append(strContinous);
                }
            }

            var filepath = MideVelParm.FilePath + MideVelParm.FileName + MideVelParm.FileType;
            // The text is encoded in GBK (code page 936), the encoding the U8 import reads. Trim
            // removes any leading or trailing whitespace around the whole file.
            byte[] buffer = Encoding.GetEncoding(936).GetBytes(sb.ToString().Trim());
            // FileMode.Create overwrites an existing file at this path.
            FileStream objFileStream1 = new FileStream(filepath, FileMode.Create, FileAccess.Write);
            objFileStream1.Write(buffer, 0, buffer.Length);
            objFileStream1.Close();
            // The success message depends only on the file existing afterward. The method gives no
            // return value, and Export always reports true.
            if (File.Exists(filepath))
            {
                MessageBox.Show("接口文件名为：" + filepath + "\n\n接口文件生成成功！", "提示信息");
            }
            else
            {
                MessageBox.Show("接口文件生成失败！", "提示信息");
            }
        }

        #endregion

    }
}
