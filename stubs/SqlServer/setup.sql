-- Stand-in for Microsoft SQL Server: the server-side objects its T-SQL needs, in PostgreSQL.
-- Applied by start.sh to the database sqlserver; running it again does no harm.
CREATE OR REPLACE FUNCTION public.getdate() RETURNS timestamp LANGUAGE sql AS 'SELECT localtimestamp';
CREATE OR REPLACE FUNCTION public.datalength(bytea) RETURNS int LANGUAGE sql AS 'SELECT octet_length($1)';
CREATE OR REPLACE FUNCTION public.datalength(text) RETURNS int LANGUAGE sql AS 'SELECT 2 * char_length($1)';
CREATE OR REPLACE FUNCTION public.newid() RETURNS uuid LANGUAGE sql AS 'SELECT gen_random_uuid()';

-- A SQL Server database is a schema; master.sysdatabases lists them, names compared case-insensitively.
CREATE SCHEMA IF NOT EXISTS master;
DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_collation WHERE collname = 'ci') THEN
    CREATE COLLATION public.ci (provider = icu, locale = 'und-u-ks-level2', deterministic = false);
  END IF;
END $$;
CREATE OR REPLACE VIEW master.sysdatabases AS
  SELECT nspname::text COLLATE public.ci AS name FROM pg_namespace
  WHERE nspname NOT LIKE 'pg\_%' AND nspname NOT IN ('information_schema', 'public');
