-- A few log entries for the example page, loaded after src/schema.sql.
exec spWriteToLog 1, '127.0.0.1', 10, '用户登录', 1;
exec spWriteToLog 1, '127.0.0.1', 20, '修改订单 1001', 2;
exec spWriteToLog 2, '127.0.0.2', 30, '导出报表', 3
