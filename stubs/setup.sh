#!/bin/bash
# Prepares this machine for the program, its tests and its start (idempotent): the Debian
# packages, MariaDB with the program's database and user, the local SMTP server (aiosmtpd,
# storing every message in a Maildir) and the mail relay stand-in (stubs/relay.py).
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
export MD_DB=${MD_DB:-meterdue} MD_USER=${MD_USER:-meterdue} MD_PASSWORD=${MD_PASSWORD:-meterdue-pw}
export MD_VAR=${MD_VAR:-/tmp/meterdue}
mkdir -p "$MD_VAR/Maildir/tmp" "$MD_VAR/Maildir/new" "$MD_VAR/Maildir/cur" "$MD_VAR/log"

missing=""
for pair in mono:mono-complete mariadbd:mariadb-server xvfb-run:xvfb xauth:xauth openssl:openssl; do
  command -v "${pair%%:*}" >/dev/null 2>&1 || missing="$missing ${pair#*:}"
done
/usr/bin/python3 -c "import aiosmtpd" 2>/dev/null || missing="$missing python3-aiosmtpd"
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

if ! mariadb-admin ping >/dev/null 2>&1; then
  service mariadb start >/dev/null || { mkdir -p /run/mysqld; chown mysql:mysql /run/mysqld; (mysqld_safe >/dev/null 2>&1 &); }
  for _ in $(seq 60); do mariadb-admin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -e "CREATE DATABASE IF NOT EXISTS \`$MD_DB\`;
  CREATE USER IF NOT EXISTS '$MD_USER'@'localhost' IDENTIFIED BY '$MD_PASSWORD';
  CREATE USER IF NOT EXISTS '$MD_USER'@'127.0.0.1' IDENTIFIED BY '$MD_PASSWORD';
  GRANT ALL ON \`$MD_DB\`.* TO '$MD_USER'@'localhost';
  GRANT ALL ON \`$MD_DB\`.* TO '$MD_USER'@'127.0.0.1';
  GRANT ALL ON \`${MD_DB}_test\`.* TO '$MD_USER'@'localhost';
  GRANT ALL ON \`${MD_DB}_test\`.* TO '$MD_USER'@'127.0.0.1';"
mariadb "$MD_DB" < "$root/db/schema.sql"

listening() { (echo >"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
if ! listening 2525; then
  nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$MD_VAR/Maildir" >"$MD_VAR/smtp.log" 2>&1 &
fi
if ! listening 8025; then
  nohup /usr/bin/python3 "$root/stubs/relay.py" 8025 >"$MD_VAR/relay.log" 2>&1 &
fi
for port in 2525 8025; do
  for _ in $(seq 30); do listening $port && break; sleep 0.5; done
done
