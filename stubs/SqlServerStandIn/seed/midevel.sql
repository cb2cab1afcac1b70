-- Stands in for the POS SQL Server's item-type table that 008 midevel (MideVelDao.GetProjectTypeList) reads.
-- ProType_id: 01 customer, 02 supplier, 03 warehouse, 04 department; protype_voucher: the class name vouchers carry.
CREATE TABLE ac_t_protype (
  ProType_id varchar(2) PRIMARY KEY,
  protype_name varchar(40),
  protype_voucher varchar(40)
);
INSERT INTO ac_t_protype (ProType_id, protype_name, protype_voucher) VALUES
  ('01', '客户', '客户'), ('02', '供应商', '供应商'), ('03', '仓库', '仓库'), ('04', '部门', '部门');
