-- What TELLEVAN.DataBase itself needs in a catalog: the log table and spWriteToLog, which
-- SqlDb.WriteToDbLog runs. Batches are parted by GO lines; this is the plain form that the
-- SQL Server stand-in (stubs/SqlServer, SQL run by SQLite) loads.
create table sysLog (
    iLogID integer primary key,
    sysUsercode decimal(18, 0),
    cIP nvarchar(50),
    sysFunCode int,
    cDescription nvarchar(500),
    iLogType int
)
GO
create procedure spWriteToLog @sysUsercode decimal(18, 0), @cIP nvarchar(50), @sysFunCode int, @cDescription nvarchar(500), @iLogType int
as
insert into sysLog (sysUsercode, cIP, sysFunCode, cDescription, iLogType) values (@sysUsercode, @cIP, @sysFunCode, @cDescription, @iLogType);
select last_insert_rowid() as iLogID
GO
