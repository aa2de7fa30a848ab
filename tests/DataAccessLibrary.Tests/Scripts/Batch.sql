if exists (select * from INFORMATION_SCHEMA.TABLES where TABLE_NAME = 'batch_item') drop table [batch_item]
GO
create table [batch_item] ([id] int, [name] varchar(20))
GO
-- the name is replaced by the caller
insert into [batch_item] values (1, 'NAME_VALUE')
GO
select [name] from [batch_item]
