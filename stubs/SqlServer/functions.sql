-- Stand-in for SQL Server: the parts' T-SQL runs on PostgreSQL; these functions and operators give it the
-- T-SQL built-ins PostgreSQL lacks (TSqlTranslator.cs rewrites what a function can't express). Idempotent.
CREATE OR REPLACE FUNCTION isnull(anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE OR REPLACE FUNCTION getdate() RETURNS timestamp LANGUAGE sql STABLE AS 'SELECT CAST(statement_timestamp() AS timestamp(3))';
CREATE OR REPLACE FUNCTION len(text) RETURNS int LANGUAGE sql IMMUTABLE AS 'SELECT length(rtrim($1))';
CREATE OR REPLACE FUNCTION newid() RETURNS uuid LANGUAGE sql VOLATILE AS 'SELECT gen_random_uuid()';
CREATE OR REPLACE FUNCTION stuff(text, int, int, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT overlay($1 placing $4 from $2 for $3)';
-- DATEADD/DATEDIFF/DATEPART: the translator passes the part as a quoted PostgreSQL field name
CREATE OR REPLACE FUNCTION dateadd(text, numeric, timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$
SELECT $3 + CAST(trunc($2) AS int) * CASE $1 WHEN 'year' THEN interval '1 year' WHEN 'quarter' THEN interval '3 months'
  WHEN 'month' THEN interval '1 month' WHEN 'week' THEN interval '7 days' WHEN 'hour' THEN interval '1 hour'
  WHEN 'minute' THEN interval '1 minute' WHEN 'second' THEN interval '1 second' WHEN 'millisecond' THEN interval '1 millisecond'
  ELSE interval '1 day' END $$;
-- counts the boundaries crossed between a and b, as T-SQL does (weeks start on Sunday)
CREATE OR REPLACE FUNCTION datediff(text, timestamp, timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$
SELECT CAST(CASE $1 WHEN 'year' THEN date_part('year', $3) - date_part('year', $2)
  WHEN 'quarter' THEN (date_part('year', $3) - date_part('year', $2)) * 4 + date_part('quarter', $3) - date_part('quarter', $2)
  WHEN 'month' THEN (date_part('year', $3) - date_part('year', $2)) * 12 + date_part('month', $3) - date_part('month', $2)
  WHEN 'week' THEN (CAST($3 AS date) - CAST(date_part('dow', $3) AS int) - CAST($2 AS date) + CAST(date_part('dow', $2) AS int)) / 7
  WHEN 'hour' THEN date_part('epoch', date_trunc('hour', $3) - date_trunc('hour', $2)) / 3600
  WHEN 'minute' THEN date_part('epoch', date_trunc('minute', $3) - date_trunc('minute', $2)) / 60
  WHEN 'second' THEN date_part('epoch', date_trunc('second', $3) - date_trunc('second', $2))
  WHEN 'millisecond' THEN date_part('epoch', date_trunc('milliseconds', $3) - date_trunc('milliseconds', $2)) * 1000
  ELSE CAST($3 AS date) - CAST($2 AS date) END AS int) $$;
-- weekday as with SET DATEFIRST 7 (SQL Server's us_english default): Sunday = 1
CREATE OR REPLACE FUNCTION datepart(text, timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$
SELECT CAST(floor(CASE $1 WHEN 'weekday' THEN date_part('dow', $2) + 1 WHEN 'dayofyear' THEN date_part('doy', $2)
  WHEN 'millisecond' THEN date_part('milliseconds', $2)::numeric % 1000 ELSE date_part($1, $2) END) AS int) $$;
CREATE OR REPLACE FUNCTION year(timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$SELECT CAST(date_part('year', $1) AS int)$$;
CREATE OR REPLACE FUNCTION month(timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$SELECT CAST(date_part('month', $1) AS int)$$;
CREATE OR REPLACE FUNCTION day(timestamp) RETURNS int LANGUAGE sql IMMUTABLE AS $$SELECT CAST(date_part('day', $1) AS int)$$;
-- `+` joins strings (NULL + text is NULL, as in T-SQL); datetime +/- n adds or takes days
CREATE OR REPLACE FUNCTION tsql_strcat(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT $1 || $2';
CREATE OR REPLACE FUNCTION tsql_dateaddnum(timestamp, numeric) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$SELECT $1 + CAST($2 AS float8) * interval '1 day'$$;
CREATE OR REPLACE FUNCTION tsql_datesubnum(timestamp, numeric) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$SELECT $1 - CAST($2 AS float8) * interval '1 day'$$;
DO $$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'text'::regtype AND oprright = 'text'::regtype) THEN
    CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = tsql_strcat);
  END IF;
  IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '+' AND oprleft = 'timestamp'::regtype AND oprright = 'numeric'::regtype) THEN
    CREATE OPERATOR + (LEFTARG = timestamp, RIGHTARG = numeric, FUNCTION = tsql_dateaddnum);
  END IF;
  IF NOT EXISTS (SELECT 1 FROM pg_operator WHERE oprname = '-' AND oprleft = 'timestamp'::regtype AND oprright = 'numeric'::regtype) THEN
    CREATE OPERATOR - (LEFTARG = timestamp, RIGHTARG = numeric, FUNCTION = tsql_datesubnum);
  END IF;
END $$;
