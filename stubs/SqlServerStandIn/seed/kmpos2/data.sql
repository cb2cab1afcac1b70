-- Stand-in for the second POS database (catalog kmpos2): product detected through SysSetting.
create table SysSetting (Id varchar(50) not null primary key, Value varchar(100));
insert into SysSetting (Id, Value) values ('Product_Type_Flag', 'KMCX.90');
insert into t_branch (branch_no, branch_name, dog_id, serial_no, branch_type, is_local) values
    ('0101', N'西区店', 'DOG20262002', 'SN-0101-B', 0, 1);
insert into t_customer (cust_id, cust_name, cust_type) values ('KM200001', N'示例餐饮', 0);
-- 24 sales rows
insert into t_sale (branch_no, item_no, sale_qty, sale_money, oper_date)
with recursive n(i) as (select 1 union all select i + 1 from n where i < 24)
select '0101', i.item_no, (n.i % 3) + 1, round(((n.i % 3) + 1) * i.price, 2),
       datetime('2026-12-02 09:30:00', '+' || (n.i * 53) || ' minutes')
  from n join t_item i on i.item_no = printf('1%05d', ((n.i * 3) % 7) + 1);
