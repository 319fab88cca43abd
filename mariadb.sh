#!/usr/bin/env bash
# Starts this machine's MariaDB (Debian's mariadb-server) when it is not running, and makes the
# database account that the bulletins' setup page is given: vapadmin / vapadmin-pw on 127.0.0.1.
set -eu
if ! mysqladmin ping --silent 2>/dev/null; then
    mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
    (mysqld_safe --user=mysql --bind-address=127.0.0.1 > /dev/null 2>&1 &)
    for i in $(seq 60); do mysqladmin ping --silent 2>/dev/null && break; sleep 0.5; done
fi
mysql -u root <<'SQL'
CREATE USER IF NOT EXISTS 'vapadmin'@'localhost' IDENTIFIED BY 'vapadmin-pw';
CREATE USER IF NOT EXISTS 'vapadmin'@'127.0.0.1' IDENTIFIED BY 'vapadmin-pw';
GRANT ALL PRIVILEGES ON *.* TO 'vapadmin'@'localhost';
GRANT ALL PRIVILEGES ON *.* TO 'vapadmin'@'127.0.0.1';
SQL
