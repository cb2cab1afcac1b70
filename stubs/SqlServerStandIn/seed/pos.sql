-- Stand-in for a POS database (SQL Server): tables and procedures every stand-in database carries.
-- Written in the stand-in's T-SQL subset (see TSqlRunner.cs); batches are separated by GO lines.
create table t_branch (
    branch_no varchar(10) not null primary key,
    branch_name nvarchar(50) not null,
    dog_id varchar(20),
    serial_no varchar(30),
    branch_type int not null,
    is_local int not null
);
create table t_customer (
    cust_id varchar(20) not null primary key,
    cust_name nvarchar(50),
    cust_type int not null
);
create table t_item (
    item_no varchar(20) not null primary key,
    item_name nvarchar(50) not null,
    price decimal(12,2) not null
);
create table t_sale (
    flow_id integer primary key,
    branch_no varchar(10) not null,
    item_no varchar(20) not null,
    sale_qty decimal(12,3) not null,
    sale_money decimal(12,2) not null,
    oper_date datetime not null
);
insert into t_item (item_no, item_name, price) values
    ('100001', N'可乐', 3.50), ('100002', N'矿泉水', 2.00), ('100003', N'全麦面包', 8.80), ('100004', N'纯牛奶', 5.50),
    ('100005', N'薯片', 6.90), ('100006', N'口香糖', 9.90), ('100007', N'方便面', 4.50);
GO
-- the branch this POS database belongs to
create procedure kmcollection_pr_getbranchname
as
begin
    set nocount on;
    select top 1 branch_no as BranchNo, branch_name as BranchName, dog_id as DogId, serial_no as SerialNo,
           branch_type as BranchType
      from t_branch where is_local = 1 order by branch_no;
end
GO
-- the customers (licensees) recorded in this POS database
create procedure kmcollection_pr_getcustinfo
as
begin
    set nocount on;
    select cust_id as CustId, cust_type as CustType from t_customer order by cust_id;
end
GO
