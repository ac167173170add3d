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

-- The server-side blob-job library MSSQLBlobJobAccessDAL is written for (on SQL Server a CLR assembly).
CREATE TABLE IF NOT EXISTS public.blob_job (id uuid PRIMARY KEY, data bytea NOT NULL);
CREATE OR REPLACE FUNCTION public.blob_alloc(id uuid, size int) RETURNS void LANGUAGE sql AS
  'INSERT INTO public.blob_job (id, data) VALUES ($1, ''''::bytea) ON CONFLICT (id) DO UPDATE SET data = ''''::bytea';
CREATE OR REPLACE FUNCTION public.blob_size(id uuid) RETURNS int LANGUAGE sql AS
  'SELECT octet_length(data) FROM public.blob_job WHERE blob_job.id = $1';
CREATE OR REPLACE FUNCTION public.blob_read(id uuid, "offset" int, size int) RETURNS bytea LANGUAGE sql AS
  'SELECT substring(data from $2 + 1 for $3) FROM public.blob_job WHERE blob_job.id = $1';
-- As UPDATETEXT: a null offset inserts at the end, a null size deletes to the end, 0 deletes nothing.
CREATE OR REPLACE FUNCTION public.blob_update(id uuid, "offset" int, size int, blob bytea) RETURNS void LANGUAGE sql AS
  'UPDATE public.blob_job SET data = overlay(data placing $4 from coalesce($2, octet_length(data)) + 1
     for coalesce($3, octet_length(data) - coalesce($2, octet_length(data)))) WHERE blob_job.id = $1';
