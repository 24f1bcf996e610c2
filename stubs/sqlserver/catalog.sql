-- Stand-in for SQL Server: its catalog names, with the columns that src/Program.cs reads,
-- over pg_catalog for the tables of schema public.
create schema sys;
create view sys.objects as
    select oid object_id, relname::text name, 'U'::text type, 0::oid parent_object_id
    from pg_class where relnamespace = 'public'::regnamespace and relkind = 'r'
    union all
    select oid, conname::text, 'PK', conrelid
    from pg_constraint where connamespace = 'public'::regnamespace and contype = 'p';
create view sys.tables as select * from sys.objects where type = 'U';
create view sys.syscolumns as
    select attrelid id, attnum colid, attname::text name
    from pg_attribute join sys.tables on object_id = attrelid where attnum > 0 and not attisdropped;
create view sys.columns as select id object_id, name from sys.syscolumns;
-- A primary key's index bears the key's name.
create view sysindexes as
    select indrelid id, indexrelid indid, relname::text name
    from pg_index join pg_class on oid = indexrelid where relnamespace = 'public'::regnamespace;
create view sysindexkeys as select indrelid id, indexrelid indid, unnest(indkey::int2[]) colid from pg_index;
