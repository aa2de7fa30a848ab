-- SQL Server stand-in: what PostgreSQL answers by itself once set up, applied to template1 (so
-- every database created later has it) and to the test database. Safe to run twice.
create extension if not exists citext;
create schema if not exists dbo;
create schema if not exists sys;

-- T-SQL's + on strings
create or replace function dbo.tsql_concat(text, text) returns text
  language sql immutable as 'select $1 || $2';
do $$ begin
  if not exists (select 1 from pg_operator where oprname = '+' and oprleft = 'text'::regtype and oprright = 'text'::regtype) then
    create operator public.+ (leftarg = text, rightarg = text, function = dbo.tsql_concat);
  end if;
end $$;

create or replace function public.getdate() returns timestamp
  language sql stable as 'select localtimestamp';
create or replace function public.scope_identity() returns numeric
  language sql volatile as 'select lastval()::numeric';

-- bit columns take 1 and 0, as in SQL Server
update pg_cast set castcontext = 'a'
 where castsource = 'int4'::regtype and casttarget = 'bool'::regtype;

create or replace view sys.sysdatabases as select datname::citext as name from pg_database;

-- INFORMATION_SCHEMA compared without case, as SQL Server compares it
create schema if not exists information_schema_ci;
-- The names as they were written (see TSql.KeepNameCase), else the folded ones
create or replace function public.written_name(s text, t text, c text) returns text as $$
  select coalesce(case when c is null then obj_description(r.oid, 'pg_class')
                       else col_description(r.oid, (select attnum from pg_attribute where attrelid = r.oid and attname = c)) end,
                  coalesce(c, t))
    from (select to_regclass(format('%I.%I', s, t)) as oid) r
$$ language sql stable;
create or replace view information_schema_ci.tables as
  select table_catalog::citext, table_schema::citext,
         written_name(table_schema, table_name, null)::citext as table_name,
         table_type::citext
    from information_schema.tables
   where table_schema not in ('pg_catalog', 'information_schema', 'information_schema_ci', 'sys');
create or replace view information_schema_ci.columns as
  select table_catalog::citext, table_schema::citext, written_name(table_schema, table_name, null)::citext as table_name,
         written_name(table_schema, table_name, column_name)::citext as column_name,
         ordinal_position, column_default, is_nullable::citext, data_type::citext,
         character_maximum_length, numeric_precision, numeric_scale
    from information_schema.columns;
create or replace view information_schema_ci.table_constraints as
  select constraint_catalog::citext, constraint_schema::citext, constraint_name::citext,
         table_catalog::citext, table_schema::citext, written_name(table_schema, table_name, null)::citext as table_name, constraint_type::citext
    from information_schema.table_constraints
   where not (constraint_type = 'CHECK' and constraint_name like '%\_not\_null');
create or replace view information_schema_ci.key_column_usage as
  select constraint_catalog::citext, constraint_schema::citext, constraint_name::citext,
         table_catalog::citext, table_schema::citext, written_name(table_schema, table_name, null)::citext as table_name,
         written_name(table_schema, table_name, column_name)::citext as column_name,
         ordinal_position
    from information_schema.key_column_usage;
create or replace view information_schema_ci.schemata as
  select catalog_name::citext, schema_name::citext from information_schema.schemata;
create or replace view information_schema_ci.referential_constraints as
  select constraint_catalog::citext, constraint_schema::citext, constraint_name::citext,
         unique_constraint_catalog::citext, unique_constraint_schema::citext,
         unique_constraint_name::citext
    from information_schema.referential_constraints;
-- SQL Server lists a key's own columns here (PostgreSQL lists the referenced ones for a foreign key)
create or replace view information_schema_ci.constraint_column_usage as
  select table_catalog::citext, table_schema::citext, written_name(table_schema, table_name, null)::citext as table_name,
         written_name(table_schema, table_name, column_name)::citext as column_name,
         constraint_catalog::citext, constraint_schema::citext, constraint_name::citext
    from information_schema.key_column_usage
  union all
  select u.table_catalog::citext, u.table_schema::citext, written_name(u.table_schema, u.table_name, null)::citext,
         written_name(u.table_schema, u.table_name, u.column_name)::citext,
         u.constraint_catalog::citext, u.constraint_schema::citext, u.constraint_name::citext
    from information_schema.constraint_column_usage u
    join information_schema.table_constraints c using (constraint_schema, constraint_name)
   where c.constraint_type = 'CHECK';

-- db_name(): the current database.
create or replace function public.db_name() returns text as 'select current_database()::text' language sql stable;
