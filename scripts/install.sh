#!/usr/bin/env bash
# Installs what the service and its tests need (Mono, PostgreSQL), starts PostgreSQL and gives
# the current OS user a PostgreSQL role of its own name (integrated security maps to it).
set -e
export DEBIAN_FRONTEND=noninteractive
need=""
command -v mono >/dev/null || need="$need mono-complete"
[ -d /usr/lib/postgresql ] || need="$need postgresql"
if [ -n "$need" ]; then
  apt-get update -qq
  apt-get install -y -qq $need >/dev/null
fi
if ! pg_lsclusters -h | grep -q online; then
  [ -n "$(pg_lsclusters -h)" ] || pg_createcluster 15 main >/dev/null
  pg_ctlcluster "$(pg_lsclusters -h | awk 'NR==1{print $1}')" main start
fi
user=$(id -un)
su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='$user'\"" | grep -q 1 ||
  su postgres -c "psql -qc 'CREATE ROLE \"$user\" LOGIN SUPERUSER'"
