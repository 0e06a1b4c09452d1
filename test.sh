#!/usr/bin/env bash
# Builds Back end and runs its tests. As root on a fresh machine it first installs what the tests
# need, starts MariaDB and makes the test database; run again, it reuses what is there.
set -e
cd "$(dirname "$0")"

missing=""
for package in mono-complete mariadb-server socat gcc libsqlite3-0; do
	dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

if ! mysqladmin ping --silent 2>/dev/null; then
	mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
	(mysqld_safe --user=mysql >/dev/null 2>&1 &)
	for i in $(seq 60); do mysqladmin ping --silent 2>/dev/null && break; sleep 1; done
fi
mysql -e "CREATE DATABASE IF NOT EXISTS ellatix;
	CREATE USER IF NOT EXISTS 'ellatix'@'localhost' IDENTIFIED BY 'ellatix';
	GRANT ALL ON ellatix.* TO 'ellatix'@'localhost';"

# The serial-port shim (stubs/ptyshim.c) for the gateway stand-in.
gcc -shared -fPIC -o stubs/ptyshim.so stubs/ptyshim.c -ldl

export MONO_EVENTLOG_TYPE="local:$PWD/tests/bin/eventlog"
LD_PRELOAD="$PWD/stubs/ptyshim.so" dotnet test tests "$@"
