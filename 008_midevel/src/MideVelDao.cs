/*
 * Reads the auxiliary accounting category list from SQL Server into a two-column DataTable named
 * ac_t_protype. The provider comes from the SqlClientInvariant app setting, with
 * System.Data.SqlClient as the fallback. Server, port and database come from MideVelParm, and the
 * login uses Windows integrated security. The columns exist before the try, so the caller always
 * gets a table: either rows ordered by ProType_id, or an empty table with err set.
 */
using System;
using System.Data;
using System.Data.Common;

namespace midevel
{
    /// <summary>
    /// 快餐软件服务器SQL SERVER库的数据访问
    /// </summary>
    public class MideVelDao
    {
        /// <summary>
        /// 辅助核算项目类别（ProType_id：01客户 02供应商 03仓库 04部门；protype_voucher：凭证中的核算类别名称）。
        /// 连接失败时返回空表，err为错误信息
        /// </summary>
        public static DataTable GetProjectTypeList(ref string err)
        {
            DataTable dt = new DataTable("ac_t_protype");
            dt.Columns.Add("ProType_id");
            dt.Columns.Add("protype_voucher");
            try
            {
                DbProviderFactory factory = DbProviderFactories.GetFactory(System.Configuration.ConfigurationManager.AppSettings["SqlClientInvariant"] ?? "System.Data.SqlClient");
                using (DbConnection conn = factory.CreateConnection())
                {
                    // The port follows the server after a comma, the SqlClient form for an
                    // explicit TCP port. For example, server "srv" and port 1433 give "Data
                    // Source=srv,1433".
                    conn.ConnectionString = "Data Source=" + MideVelParm.SeverNameSet + "," + MideVelParm.PortSet
                        + ";Initial Catalog=" + MideVelParm.DatabaseSet + ";Integrated Security=SSPI";
                    conn.Open();
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "select ProType_id, protype_voucher from ac_t_protype order by ProType_id";
                        using (DbDataReader rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                // Both values are stored as text. A database NULL becomes an empty
                                // string through DBNull.ToString.
                                dt.Rows.Add(rd["ProType_id"].ToString(), rd["protype_voucher"].ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                err = ex.Message;
            }
            return dt;
        }
    }
}
