-- Stand-in for the first POS database (catalog kmpos1): product detected through sys_t_system.
create table sys_t_system (sys_var_id varchar(50) not null primary key, sys_var_value varchar(100));
insert into sys_t_system (sys_var_id, sys_var_value) values ('DataBase_Version', 'kmes.100.5'), ('Internal_Version', 'msgc.08.3');
insert into t_branch (branch_no, branch_name, dog_id, serial_no, branch_type, is_local) values
    ('0001', N'总店', 'DOG20261001', 'SN-0001-A', 0, 1),
    ('0002', N'东门分店', 'DOG20261001', 'SN-0002-A', 1, 0);
insert into t_customer (cust_id, cust_name, cust_type) values ('KM100001', N'示例商贸', 0), ('KM100002', N'示例便利', 0);
-- 36 sales rows, items and quantities derived from the row number
insert into t_sale (branch_no, item_no, sale_qty, sale_money, oper_date)
with recursive n(i) as (select 1 union all select i + 1 from n where i < 36)
select case when i % 3 = 0 then '0002' else '0001' end, i.item_no, (n.i % 4) + 1, round(((n.i % 4) + 1) * i.price, 2),
       datetime('2026-12-01 08:00:00', '+' || (n.i * 97) || ' minutes')
  from n join t_item i on i.item_no = printf('1%05d', (n.i % 7) + 1);
