#!/bin/bash
# Stands in for SQL Server (the program's T-SQL goes to MariaDB): starts MariaDB on 127.0.0.1:3306
# when none is running, with its data in a folder of its own, lets the operating-system user log in
# over TCP with no password (as Windows authentication does), and loads schema.sql into a fresh
# database NAME.   Usage: bash stubs/SqlClient/start.sh NAME
set -euo pipefail
name=${1:?usage: start.sh NAME}
[[ $name =~ ^[A-Za-z0-9_]+$ ]] || { echo "start.sh: NAME must be letters, digits and _" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
dir=${IMPORTAD_MARIADB_DIR:-/var/tmp/importad-mariadb}
user=$(id -un)
tcp=(--no-defaults --protocol=tcp --host=127.0.0.1 --port=3306 --user="$user")

mkdir -p "$dir"
exec 9>"$dir/lock"
flock 9    # several test processes may call this at once: one starts the server, the others wait
if ! mariadb-admin "${tcp[@]}" ping >/dev/null 2>&1; then
    runas=(); [ "$(id -u)" = 0 ] && runas=(--user=root)
    [ -d "$dir/data/mysql" ] || mariadb-install-db --no-defaults "${runas[@]}" --datadir="$dir/data" >"$dir/install.log" 2>&1
    setsid mariadbd --no-defaults "${runas[@]}" --datadir="$dir/data" --socket="$dir/sock" --pid-file="$dir/pid" \
        --bind-address=127.0.0.1 --port=3306 </dev/null >>"$dir/server.log" 2>&1 9>&- &
    for _ in $(seq 150); do
        mariadb-admin "${tcp[@]}" ping >/dev/null 2>&1 && break
        sleep 0.2
    done
fi
if ! mariadb "${tcp[@]}" -e "SELECT 1" >/dev/null 2>&1; then
    # Through the server's socket (ours, or a Debian service's), as this user: a TCP login with no password.
    for sock in "$dir/sock" /run/mysqld/mysqld.sock; do
        mariadb --no-defaults --socket="$sock" --user="$user" -e "CREATE USER IF NOT EXISTS '$user'@'localhost';
            ALTER USER '$user'@'localhost' IDENTIFIED VIA unix_socket OR mysql_native_password USING PASSWORD('');
            GRANT ALL ON *.* TO '$user'@'localhost' WITH GRANT OPTION" 2>/dev/null && break
    done
fi
flock -u 9

mariadb "${tcp[@]}" -e "DROP DATABASE IF EXISTS \`$name\`; CREATE DATABASE \`$name\` CHARACTER SET utf8mb4 COLLATE utf8mb4_general_ci"
mariadb "${tcp[@]}" "$name" <"$here/schema.sql"
