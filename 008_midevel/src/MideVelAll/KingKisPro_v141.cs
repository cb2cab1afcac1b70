/*
 * Turns the voucher rows shown in a grid into a fixed-column voucher table and passes that table
 * to ExportFile. Export converts the grid with GetDgvToTable and hands the result to
 * Interface_File_Kd141. That method looks up four configured class names, then maps each input row
 * to one output row, numbering rows serially and entries within each voucher. Input rows must
 * arrive grouped by voucher number, because entry numbering compares each row only with the row
 * before it.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace midevel.MideVelAll
{
    /// <summary>
    /// 金蝶KIS专业版软件
    /// </summary>
    public class KingKisPro_v141 : MideVel_Class
    {

        /// <summary>
        /// 财务类型及接口实现
        /// </summary>
        public static string FinanceType = "金蝶KIS专业版版V14.1" + "*" + "KingKisPro_v141";

        #region 接口文件方法

        /// <summary>
        /// 接口文件
        /// </summary>
        /// <returns></returns>
        public override bool Export(DataGridView dgv)
        {
            DataTable dt = GetDgvToTable(dgv);
            Interface_File_Kd141(dt);
            // Returns true in every case, including when the grid yields no rows and
            // Interface_File_Kd141 only shows a message.
            return true;
        }

        /// <summary>
        /// 金蝶凭证数据格式化
        /// </summary>
        /// <param name="dt"></param>
        public void Interface_File_Kd141(DataTable dt)
        {
            // fentryid numbers entries within one voucher from 0, fserialnum numbers output rows
            // from 1, and _fnum holds the previous row's voucher number for comparison.
            long fentryid = 0;
            int fserialnum = 0;
            string _fnum = "";
            string fnum = "";
            // Each triple gives an output column's name, type name and length, with the length
            // empty for non-string types. The array is stored in the inherited clo field and
            // passed to CreateDT, so every column name filled below must appear here.
            clo = new string[,] { 
                {"fdate","DateTime","" },{"fyear","Decimal","" },{"fperiod","Decimal","" },{"fgroupid","String","80" },{"fnumber","Decimal","" },
                {"faccountnum","String","40" },{"faccountname","String","80" },{"Fcurrencynum","String","10" },{"Fcurrencyname","String","40" },{"famountfor","Decimal","" },
                {"fdebit","Decimal","" },{"fcredit","Decimal","" },{"fpreparerid","String","255" },{"FCheckerID","String","255" },{"fapproveid","String","255" },
                {"fcashierid","String","255" },{"FHandler","String","50" },{"fsettletypeid","String","80" },{"fsettleno","String","255" },{"fexplanation","String","255" },
                {"fquantity","Decimal","" },{"fmeasureunitid","String","255" },{"funitprice","Decimal","" },{"freference","String","255" },{"ftransdate","DateTime","" },
                {"ftransno","String","40" },{"fattachments","Decimal","" },{"fserialnum","Decimal","" },{"fobjectname","String","100" },
                {"FParameter","String","100" },{"fexchangerate","Decimal","" },{"FEntryID","Decimal","" },{"fitem","String","255" },{"fposted","String","10" },
                {"FInternalInd","String","10" },{"fcashflow","String","255" }
            };

            DataTable newdt = CreateDT(MideVelParm.FileName, clo);
            // The output table is created before this check, but with no input rows a message is
            // shown and nothing is exported.
            if (dt.Rows.Count <= 0)
            {
                MessageBox.Show("没有有效数据可以生成接口文件！", "提示信息");
                return;
            }

            string basgoup = "";
            string ProCustomer = "";
            string ProVender = "";
            string ProUnit = "";
            string ProCompute = "";
            DataTable dtpro = MideVelDao.GetProjectTypeList(ref basgoup);
            // Each of the four lookups takes protype_voucher from the first row with the given
            // ProType_id and leaves the name empty when no row matches. Unlike the other
            // interfaces, the text is not trimmed, so the comparisons below are exact.
            DataRow[] dr = dtpro.Select("ProType_id = '01'");
            if (dr.ToList().Count > 0)
            {
                ProCustomer = dr[0]["protype_voucher"].ToString();
            }
            dr = dtpro.Select("ProType_id = '02'");
            if (dr.ToList().Count > 0)
            {
                ProVender = dr[0]["protype_voucher"].ToString();
            }
            dr = dtpro.Select("ProType_id = '03'");
            if (dr.ToList().Count > 0)
            {
                ProUnit = dr[0]["protype_voucher"].ToString();
            }
            dr = dtpro.Select("ProType_id = '04'");
            if (dr.ToList().Count > 0)
            {
                ProCompute = dr[0]["protype_voucher"].ToString();
            }
            foreach (DataRow dtr in dt.Rows)
            {
                fserialnum++;
                DataRow mydr = newdt.NewRow();
                mydr["fdate"] = MideVelParm.VoucherDate;
                // VoucherDate must convert to a DateTime; only its year is written here, while the
                // period is copied from the input row.
                mydr["fyear"] = Convert.ToDateTime(MideVelParm.VoucherDate).Year;
                mydr["fperiod"] = dtr["fperiod"];
                mydr["fgroupid"] = dtr["fgroup"];
                fnum = dtr["fnum"].ToString();
                mydr["fnumber"] = fnum;
                mydr["faccountnum"] = dtr["facctid"];
                mydr["faccountname"] = "";
                mydr["Fcurrencynum"] = "RMB";
                mydr["Fcurrencyname"] = "人民币";
                mydr["famountfor"] = 0;
                mydr["fdebit"] = dtr["fdebit"];
                mydr["fcredit"] = dtr["fcredit"];
                mydr["fpreparerid"] = dtr["fprepare"];
                mydr["FCheckerID"] = "";
                mydr["fapproveid"] = "";
                mydr["fcashierid"] = "";
                mydr["FHandler"] = "";
                mydr["fsettletypeid"] = "*";
                mydr["fsettleno"] = "";
                mydr["fexplanation"] = dtr["fexp"];
                mydr["fquantity"] = 0;
                mydr["fmeasureunitid"] = "";
                mydr["funitprice"] = 0;
                mydr["freference"] = "";
                mydr["ftransdate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                mydr["ftransno"] = "";
                mydr["fattachments"] = 0;
                mydr["fserialnum"] = fserialnum;
                mydr["fobjectname"] = "";
                mydr["FParameter"] = "";
                mydr["fexchangerate"] = DBNull.Value;

                // Entry numbers restart at 0 whenever the voucher number changes and count up
                // while it repeats: voucher numbers 5, 5, 6 give entries 0, 1, 0. An empty voucher
                // number always resets to 0.
                if (_fnum == "" || _fnum != fnum)
                {
                    fentryid = 0;
                }
                else if (_fnum != "" && _fnum == fnum)
                {
                    fentryid++;
                }
                _fnum = fnum;

                mydr["FEntryID"] = fentryid;
                // Checks class slots 1 to 3. A slot whose class name equals any of the four
                // configured names writes its object id to fitem, and a later matching slot
                // overwrites an earlier one, so slot 3 wins over slot 1.
                for (int i = 1; i <= 3; i++)
                {
                    // Skipping empty class names keeps them from matching a configured name that
                    // stayed empty because its lookup found no row.
                    if (dtr["fclsname" + i.ToString()].ToString() == "")
                    {
                        continue;
                    }
                    if (dtr["fclsname" + i.ToString()].ToString() == ProCustomer)
                    {
                        mydr["fitem"] = dtr["fobjid" + i.ToString()];
                    }
                    else if (dtr["fclsname" + i.ToString()].ToString() == ProVender)
                    {
                        mydr["fitem"] = dtr["fobjid" + i.ToString()];
                    }
                    else if (dtr["fclsname" + i.ToString()].ToString() == ProUnit)
                    {
                        mydr["fitem"] = dtr["fobjid" + i.ToString()];
                    }
                    else if (dtr["fclsname" + i.ToString()].ToString() == ProCompute)
                    {
                        mydr["fitem"] = dtr["fobjid" + i.ToString()];
                    }
                }

                mydr["fposted"] = "false";
                mydr["FInternalInd"] = "";
                mydr["fcashflow"] = 0;

                newdt.Rows.Add(mydr);

            }

            ExportFile(newdt);
        }
        #endregion

    }
}
