#!/usr/bin/env bash
# Stand-in for the POS system's database (setup of lanrivan_eet and lanrivan_eet_stara on the local PostgreSQL 15),
# for trying and testing the wizard; not the real product. Run as root; safe to run again.
set -euo pipefail
DIR="$(cd "$(dirname "$0")" && pwd)"
export PGCLIENTENCODING=UTF8

if [ -z "$(pg_lsclusters -h | awk '$1 == "15" && $2 == "main"')" ]; then
  pg_createcluster 15 main
fi
if pg_lsclusters -h | awk '$1 == "15" && $2 == "main" {print $4}' | grep -q down; then
  pg_ctlcluster 15 main start
fi
for _ in $(seq 1 30); do
  pg_isready -q -h localhost -p 5432 && break
  sleep 1
done
pg_isready -h localhost -p 5432

runuser -u postgres -- psql -p 5432 -v ON_ERROR_STOP=1 -q <<'SQL'
set client_min_messages = warning;
do $$ begin
  if not exists (select 1 from pg_roles where rolname = 'lanrivan') then
    create role lanrivan login createdb password 'lanrivan';
  end if;
end $$;
drop database if exists lanrivan_eet with (force);
create database lanrivan_eet owner lanrivan;
drop database if exists lanrivan_eet_stara with (force);
create database lanrivan_eet_stara owner lanrivan;
SQL

for db in lanrivan_eet lanrivan_eet_stara; do
  PGPASSWORD=lanrivan psql -h localhost -p 5432 -U lanrivan -d "$db" -v ON_ERROR_STOP=1 -q -f "$DIR/lanrivan-databaze.sql"
done

# The older version: without the configuration function and the newest parameter.
PGPASSWORD=lanrivan psql -h localhost -p 5432 -U lanrivan -d lanrivan_eet_stara -v ON_ERROR_STOP=1 -q <<'SQL'
drop function admin_lanrivan.P_SPZ_EET_PARAM(jsonb, text);
delete from admin_lanrivan.P_PARAMDEF where KLIC = 'EETCZ\LIMITUPOZORNENINEODESLANADATA';
SQL

echo "Databáze lanrivan_eet a lanrivan_eet_stara jsou připravené (localhost:5432, uživatel lanrivan)."
