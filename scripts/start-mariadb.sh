#!/usr/bin/env bash
# The StraightShot server here: installs MariaDB from Debian's packages when absent, starts it on
# 127.0.0.1:3306 when it is not running, and loads the schema and procedures
# (src/SelreTix/Database/selretix.sql). Run as root; safe to run again.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
if ! command -v mariadbd >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if ! mariadb-admin ping --silent >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
  nohup mariadbd --user=mysql --bind-address=127.0.0.1 --port=3306 >/tmp/straightshot-mariadb.log 2>&1 &
  for _ in $(seq 1 120); do
    mariadb-admin ping --silent >/dev/null 2>&1 && break
    sleep 0.5
  done
fi
mariadb < "$top/src/SelreTix/Database/selretix.sql"
echo "MariaDB is running on 127.0.0.1:3306 with database selretix"
