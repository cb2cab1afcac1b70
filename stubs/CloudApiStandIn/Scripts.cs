// Stand-in for the cloud API's script catalogue (queryScriptInfo, queryScriptJobGroupInfo): the collection scripts
// it hands each claimed POS database. They are written in the SQL Server stand-in's T-SQL subset (see
// stubs/SqlServerStandIn/TSqlRunner.cs; `limit` and date() are SQLite's) against the stand-in POS tables t_sale/t_item:
// a table script (ScriptType 4), a delete trigger (5), a transport procedure (1, two break points) and a deal
// procedure (6, one break point) that keeps a per-branch, per-day sales summary.
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CloudApiStandIn
{
    internal static class Scripts
    {
        private const string Version = "1.0";

        /// <summary>
        /// The scripts use SQLite forms beyond those named above, and SQL Server does not accept
        /// them. The table's "integer primary key autoincrement" would be IDENTITY in SQL Server.
        /// The trigger's datetime('now', 'localtime') would be GETDATE(). SQL Server triggers have
        /// no "for each row" and no old row: they run once per statement and read the deleted
        /// table.
        /// </summary>
        private static readonly JObject[] Catalogue =
        {
            Script("kmcollection_init_tables", 4, 0, "create tables used by the collection scripts", @"
if object_id('kmcollection_t_sale_del', 'U') is null
    create table kmcollection_t_sale_del (del_id integer primary key autoincrement, flow_id int not null, del_date datetime not null);
if object_id('kmcollection_t_sale_day', 'U') is null
    create table kmcollection_t_sale_day (branch_no varchar(10) not null, sale_day varchar(10) not null,
        sale_qty decimal(12,3) not null, sale_money decimal(12,2) not null, flow_count int not null, primary key (branch_no, sale_day));"),

            Script("kmcollection_tr_sale_del", 5, 0, "record deleted sales", @"
create trigger kmcollection_tr_sale_del after delete on t_sale for each row
begin
    insert into kmcollection_t_sale_del (flow_id, del_date) values (old.flow_id, datetime('now', 'localtime'));
end"),

            Script("kmcollection_pr_sale_flow", 1, 3, "sales flow and deleted sales", @"
create procedure kmcollection_pr_sale_flow
    @size int,
    @start_breakpoint varchar(50),
    @start_breakpoint_del varchar(50),
    @end_breakpoint varchar(50) output,
    @end_breakpoint_del varchar(50) output
as
begin
    set nocount on;
    set @end_breakpoint = @start_breakpoint;
    set @end_breakpoint_del = @start_breakpoint_del;
    select @end_breakpoint = flow_id from t_sale where flow_id > @start_breakpoint order by flow_id limit @size;
    select @end_breakpoint_del = del_id from kmcollection_t_sale_del where del_id > @start_breakpoint_del order by del_id limit @size;
    select s.flow_id as flowId, s.branch_no as branchNo, s.item_no as itemNo, i.item_name as itemName,
           s.sale_qty as saleQty, s.sale_money as saleMoney, s.oper_date as operDate
      from t_sale s left join t_item i on i.item_no = s.item_no
     where s.flow_id > @start_breakpoint and s.flow_id <= @end_breakpoint order by s.flow_id;
    select del_id as delId, flow_id as flowId, del_date as delDate from kmcollection_t_sale_del
     where del_id > @start_breakpoint_del and del_id <= @end_breakpoint_del order by del_id;
    select count(*) as total_num from t_sale;
end"),

            Script("kmcollection_pr_sale_day", 6, 2, "per-branch daily sales summary", @"
create procedure kmcollection_pr_sale_day
    @size int,
    @start_breakpoint varchar(50),
    @end_breakpoint varchar(50) output
as
begin
    set nocount on;
    set @end_breakpoint = @start_breakpoint;
    select @end_breakpoint = flow_id from t_sale where flow_id > @start_breakpoint order by flow_id limit @size;
    delete from kmcollection_t_sale_day where sale_day in
        (select date(oper_date) from t_sale where flow_id > @start_breakpoint and flow_id <= @end_breakpoint);
    insert into kmcollection_t_sale_day (branch_no, sale_day, sale_qty, sale_money, flow_count)
    select branch_no, date(oper_date), sum(sale_qty), sum(sale_money), count(*) from t_sale
     where date(oper_date) in (select date(oper_date) from t_sale where flow_id > @start_breakpoint and flow_id <= @end_breakpoint)
     group by branch_no, date(oper_date);
end")
        };

        private static JObject Script(string name, int type, int modelId, string desc, string text) => new JObject
        {
            ["scriptId"] = name, ["scriptName"] = name, ["scriptDesc"] = desc, ["version"] = Version, ["businessType"] = "3",
            ["scriptType"] = type, ["scriptText"] = text.Trim(), ["isDel"] = false, ["modelId"] = modelId, ["limitSize"] = 10,
            ["fileFormat"] = "json", ["onlyOneTime"] = false, ["useFile"] = 2, ["resultDataSetName"] = "sale_flow",
            ["resultDataSets"] = new JArray(new JObject { ["datasetKey"] = "sale", ["type"] = 0, ["index"] = 0 },
                new JObject { ["datasetKey"] = "sale_del", ["type"] = 0, ["index"] = 1 }),
            ["api"] = "/bigdata/collect/uploadData", ["storageMiddleware"] = "KAFKA"
        };

        /// <summary>
        /// For each database in the request ({databaseKey, productCode, scripts: [{key: name, value: version}]}),
        /// the scripts it lacks or has in another version.
        /// </summary>
        public static JArray For(JArray databases)
        {
            var result = new JArray();
            foreach (var db in (databases ?? new JArray()).OfType<JObject>())
            {
                var installed = (db["scripts"] as JArray ?? new JArray()).ToDictionary(s => (string)s["key"] ?? "", s => (string)s["value"]);
                foreach (var script in Catalogue.Where(s => !installed.TryGetValue((string)s["scriptName"], out var v) || v != Version))
                {
                    var copy = (JObject)script.DeepClone();
                    copy["databaseKey"] = db["databaseKey"];
                    result.Add(copy);
                }
            }
            return result;
        }

        /// <summary>Cron plans for the two job groups: transport every 15 s, deal every 20 s.</summary>
        public static JArray JobGroups() => new JArray(
            new JObject { ["jobGroup"] = "NGFlow", ["cronExpression"] = "0/15 * * * * ?" },
            new JObject { ["jobGroup"] = "MsgCustom", ["cronExpression"] = "0/20 * * * * ?" });
    }
}
