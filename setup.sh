#!/bin/bash
# Installs and starts what XFileSearch needs on a clean Debian machine: Mono, vsftpd, PostgreSQL 15,
# and database filesearch with the schema. Safe to run again.
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v vsftpd >/dev/null || ! command -v pg_ctlcluster >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete vsftpd postgresql
fi
pg_ctlcluster 15 main start || pg_lsclusters | grep -q '15 *main .*online'
su postgres -c "psql -c \"alter user postgres password 'postgres'\""
if ! su postgres -c "psql -lqt" | cut -d'|' -f1 | grep -qw filesearch; then
    su postgres -c "createdb filesearch"
    su postgres -c "psql -d filesearch -f -" < sql/schema.sql
fi
