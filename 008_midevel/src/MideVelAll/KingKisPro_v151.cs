/*
 * Maps grid voucher rows onto a wider voucher table and passes it to ExportFile. Besides
 * debit-credit, currency and status columns, that table has fifteen class/object slot triples.
 * Export converts the grid and calls Interface_File_Kd151, which reads four configured class
 * names. For each input row it then copies amounts and identifiers, derives a direction flag and
 * an original-currency amount, and places up to three class/object pairs into the first free
 * output slots under fixed class labels. Entry numbering relies on rows with the same voucher
 * number being adjacent. Slots 4 to 15 are always blanked.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace midevel.MideVelAll
{
    /// <summary>
    /// 金蝶KIS财务软件的凭证规范接口
    /// </summary>
    public class KingKisPro_v151 : MideVel_Class
    {

        /// <summary>
        /// 财务类型及接口实现
        /// </summary>
        public static string FinanceType = "金蝶KIS专业版版V15.1" + "*" + "KingKisPro_v151";

        #region 接口文件方法

        /// <summary>
        /// 接口文件
        /// </summary>
        /// <returns></returns>
        public override bool Export(DataGridView dgv)
        {
            DataTable dt = GetDgvToTable(dgv);
            Interface_File_Kd151(dt);
            // Returns true even when the input is empty and only a message is shown.
            return true;
        }

        /// <summary>
        /// 金蝶KIS专业版15.1凭证数据格式化
        /// </summary>
        /// <param name="dt"></param>
        public void Interface_File_Kd151(DataTable dt)
        {
            // fentryid counts entries within a voucher from 0, fserialnum counts output rows from
            // 1, and _fnum remembers the previous row's voucher number. The Fcls/Fobj variables
            // declared below hold the current slot's trimmed values during the slot loop.
            long fentryid = 0;
            int fserialnum = 0;
            string _fnum = "";
            string fnum = "";
            // Each triple is name, type name and length; fclsname, fobjid and fobjname repeat for
            // slots 1 through 15. Every column assigned below must be listed here, because the
            // array is stored in the inherited clo field and passed to CreateDT to build the
            // output table.
            clo = new string[,] { 
                {"fdate","DateTime","" },{"ftransdate","DateTime","" },{"fperiod","Decimal","" },{"fgroup","String","10" },{"fnum","Decimal","" },
                {"fentryid","Decimal","" },{"fexp","String","80" },{"facctid","String","40" },{"fclsname1","String","80" },{"fobjid1","String","80" },{"fobjname1","String","80" },
                {"fclsname2","String","80" },{"fobjid2","String","80" },{"fobjname2","String","80" },{"fclsname3","String","80" },{"fobjid3","String","80" },{"fobjname3","String","80" },{"fclsname4","String","80" },{"fobjid4","String","80" },{"fobjname4","String","80" },
                {"fclsname5","String","80" },{"fobjid5","String","80" },{"fobjname5","String","80" },{"fclsname6","String","80" },{"fobjid6","String","80" },{"fobjname6","String","80" },{"fclsname7","String","80" },{"fobjid7","String","80" },{"fobjname7","String","80" },
                {"fclsname8","String","80" },{"fobjid8","String","80" },{"fobjname8","String","80" },{"fclsname9","String","80" },{"fobjid9","String","80" },{"fobjname9","String","80" },{"fclsname10","String","80" },{"fobjid10","String","80" },{"fobjname10","String","80" },
                {"fclsname11","String","80" },{"fobjid11","String","80" },{"fobjname11","String","80" },{"fclsname12","String","80" },{"fobjid12","String","80" },{"fobjname12","String","80" },{"fclsname13","String","80" },{"fobjid13","String","80" },{"fobjname13","String","80" },
                {"fclsname14","String","80" },{"fobjid14","String","80" },{"fobjname14","String","80" },{"fclsname15","String","80" },{"fobjid15","String","80" },{"fobjname15","String","80" },{"ftransid","String","80" },{"fcyid","String","80" },{"fexchrate","Decimal","" },
                {"fdc","String","1" },{"ffcyamt","Decimal","" },{"fqty","Decimal","" },{"fprice","Decimal","" },{"fdebit","Decimal","" },{"fcredit","Decimal","" },{"fsettlcode","String","80" },{"fsettleno","String","40" },{"fprepare","String","80" },
                {"fpay","String","80" },{"fcash","String","80" },{"fposter","String","80" },{"fchecker","String","80" },{"fattchment","Decimal","" },{"fposted","String","10" },{"fmodule","String","10" },
                {"fdeleted","String","10" },{"fserialno","Int32","" },{"funitname","String","80" },{"freference","String","80" },{"fcashflow","Int32","" },{"fhandler","String","5" }
            };

            DataTable newdt = CreateDT(MideVelParm.FileName, clo);
            // The output table already exists at this point, but an empty input only produces a
            // message and nothing is exported.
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
            string FclsName = "";
            string FobjId = "";
            string FobjName = "";
            string FclsNames = "";
            DataTable dtpro = MideVelDao.GetProjectTypeList(ref basgoup);
            // Configured names are trimmed here and input class names are trimmed in the slot
            // loop, so surrounding spaces on either side do not block a match. A ProType_id with
            // no row leaves its name empty.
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
            foreach (DataRow dtr in dt.Rows)
            {
                fserialnum++;
                DataRow mydr = newdt.NewRow();
                mydr["fdate"] = MideVelParm.VoucherDate;
                // Stamped with the export time, so repeated runs over the same data differ in this
                // column.
                mydr["ftransdate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                mydr["fperiod"] = dtr["fperiod"];
                mydr["fgroup"] = dtr["fgroup"];
                fnum = dtr["fnum"].ToString();
                mydr["fnum"] = fnum;

                // Entry numbers restart at 0 when the voucher number changes and count up while it
                // repeats: voucher numbers 7, 7, 7, 8 give entries 0, 1, 2, 0. Rows of one voucher
                // that are not adjacent restart at 0 each time they reappear.
                if (_fnum == "" || _fnum != fnum)
                {
                    fentryid = 0;
                }
                else if (_fnum != "" && _fnum == fnum)
                {
                    fentryid++;
                }
                _fnum = fnum;

                mydr["fentryid"] = fentryid;
                mydr["fexp"] = dtr["fexp"];
                mydr["facctid"] = dtr["facctid"];
                mydr["ftransid"] = "";
                // The key differs in case from the fcyid column; DataRow lookup by name falls back
                // to a case-insensitive match when no exact match exists, so this fills fcyid.
                mydr["Fcyid"] = "RMB";
                mydr["fexchrate"] = "1";
                // fdc "D" becomes "1" with the debit as the original-currency amount, and "C"
                // becomes "0" with the credit. Any other value leaves both fdc and ffcyamt
                // unassigned.
                if (dtr["fdc"].ToString() == "D")
                {
                    mydr["fdc"] = "1";
                    mydr["ffcyamt"] = dtr["fdebit"];
                }
                else if (dtr["fdc"].ToString() == "C")
                {
                    mydr["fdc"] = "0";
                    mydr["ffcyamt"] = dtr["fcredit"];
                }
                mydr["fqty"] = 0;
                mydr["fprice"] = 0;
                mydr["fdebit"] = dtr["fdebit"];
                mydr["fcredit"] = dtr["fcredit"];
                mydr["fsettlcode"] = "*";
                mydr["fsettleno"] = "";
                mydr["fprepare"] = dtr["fprepare"];
                mydr["fposter"] = "";
                mydr["fchecker"] = "";
                mydr["fattchment"] = 0;
                mydr["fposted"] = "false";
                mydr["fmodule"] = "";
                mydr["fdeleted"] = "false";
                mydr["fserialno"] = fserialnum;
                mydr["funitname"] = "";
                mydr["freference"] = "";
                mydr["fcashflow"] = 0;
                mydr["fhandler"] = "";

                // For each input slot 1 to 3 with a class name, the pair goes to the first output
                // slot among 1 to 3 that does not yet hold a class label. A slot is taken as
                // occupied when its current label is found inside "/客户/供应商/部门/仓库/".
                for (int i = 1; i <= 3; i++)
                {
                    FclsName = dtr["fclsname" + i.ToString()].ToString().Trim();
                    FobjId = dtr["fobjid" + i.ToString()].ToString().Trim();
                    FobjName = dtr["fobjname" + i.ToString()].ToString().Trim();
                    if (FclsName == "")
                    {
                        continue;
                    }

                    // An unassigned slot reads as "", and IndexOf("") returns 0, so the slot
                    // counts as free. A label written earlier, such as 客户, is found at index 1, so
                    // the next slot is tried. A value outside the list gives -1 and is also
                    // treated as free.
                    FclsNames = mydr["fclsname1"].ToString().Trim();
                    if ("/客户/供应商/部门/仓库/".IndexOf(FclsNames) <= 0)
                    {
                        // ProCustomer is labelled 客户, ProVender 供应商, ProUnit 仓库 and ProCompute 部门.
                        // A class name matching none of the four writes nothing, leaving the slot
                        // free. Example: input slot 1 = ProVender, slot 2 empty, slot 3 =
                        // ProCustomer gives output slot 1 供应商 and slot 2 客户.
                        if (FclsName == ProCustomer)
                        {
                            mydr["fclsname1"] = "客户";
                            mydr["fobjid1"] = FobjId;
                            mydr["fobjname1"] = FobjName;
                        }
                        else if (FclsName == ProVender)
                        {
                            mydr["fclsname1"] = "供应商";
                            mydr["fobjid1"] = FobjId;
                            mydr["fobjname1"] = FobjName;
                        }
                        else if (FclsName == ProUnit)
                        {
                            mydr["fclsname1"] = "仓库";
                            mydr["fobjid1"] = FobjId;
                            mydr["fobjname1"] = FobjName;
                        }
                        else if (FclsName == ProCompute)
                        {
                            mydr["fclsname1"] = "部门";
                            mydr["fobjid1"] = FobjId;
                            mydr["fobjname1"] = FobjName;
                        }
                    }
                    else
                    {
                        FclsNames = mydr["fclsname2"].ToString().Trim();
                        if ("/客户/供应商/部门/仓库/".IndexOf(FclsNames) <= 0)
                        {
                            if (FclsName == ProCustomer)
                            {
                                mydr["fclsname2"] = "客户";
                                mydr["fobjid2"] = FobjId;
                                mydr["fobjname2"] = FobjName;
                            }
                            else if (FclsName == ProVender)
                            {
                                mydr["fclsname2"] = "供应商";
                                mydr["fobjid2"] = FobjId;
                                mydr["fobjname2"] = FobjName;
                            }
                            else if (FclsName == ProUnit)
                            {
                                mydr["fclsname2"] = "仓库";
                                mydr["fobjid2"] = FobjId;
                                mydr["fobjname2"] = FobjName;
                            }
                            else if (FclsName == ProCompute)
                            {
                                mydr["fclsname2"] = "部门";
                                mydr["fobjid2"] = FobjId;
                                mydr["fobjname2"] = FobjName;
                            }
                        }
                        else
                        {
                            // Only three output slots are tried; each input slot writes at most
                            // one pair, so the three input slots can never need more.
                            FclsNames = mydr["fclsname3"].ToString().Trim();
                            if ("/客户/供应商/部门/仓库/".IndexOf(FclsNames) <= 0)
                            {
                                if (FclsName == ProCustomer)
                                {
                                    mydr["fclsname3"] = "客户";
                                    mydr["fobjid3"] = FobjId;
                                    mydr["fobjname3"] = FobjName;
                                }
                                else if (FclsName == ProVender)
                                {
                                    mydr["fclsname3"] = "供应商";
                                    mydr["fobjid3"] = FobjId;
                                    mydr["fobjname3"] = FobjName;
                                }
                                else if (FclsName == ProUnit)
                                {
                                    mydr["fclsname3"] = "仓库";
                                    mydr["fobjid3"] = FobjId;
                                    mydr["fobjname3"] = FobjName;
                                }
                                else if (FclsName == ProCompute)
                                {
                                    mydr["fclsname3"] = "部门";
                                    mydr["fobjid3"] = FobjId;
                                    mydr["fobjname3"] = FobjName;
                                }
                            }
                        }
                    }
                }

                // Slots 4 to 15 are filled with empty strings on every row. Any of slots 1 to 3
                // that received no pair stays unassigned.
                mydr["fclsname4"] = "";
                mydr["fobjid4"] = "";
                mydr["fobjname4"] = "";

                mydr["fclsname5"] = "";
                mydr["fobjid5"] = "";
                mydr["fobjname5"] = "";

                mydr["fclsname6"] = "";
                mydr["fobjid6"] = "";
                mydr["fobjname6"] = "";

                mydr["fclsname7"] = "";
                mydr["fobjid7"] = "";
                mydr["fobjname7"] = "";

                mydr["fclsname8"] = "";
                mydr["fobjid8"] = "";
                mydr["fobjname8"] = "";

                mydr["fclsname9"] = "";
                mydr["fobjid9"] = "";
                mydr["fobjname9"] = "";

                mydr["fclsname10"] = "";
                mydr["fobjid10"] = "";
                mydr["fobjname10"] = "";

                mydr["fclsname11"] = "";
                mydr["fobjid11"] = "";
                mydr["fobjname11"] = "";

                mydr["fclsname12"] = "";
                mydr["fobjid12"] = "";
                mydr["fobjname12"] = "";

                mydr["fclsname13"] = "";
                mydr["fobjid13"] = "";
                mydr["fobjname13"] = "";

                mydr["fclsname14"] = "";
                mydr["fobjid14"] = "";
                mydr["fobjname14"] = "";

                mydr["fclsname15"] = "";
                mydr["fobjid15"] = "";
                mydr["fobjname15"] = "";

                newdt.Rows.Add(mydr);

            }

            ExportFile(newdt);
        }
        #endregion

    }
}
