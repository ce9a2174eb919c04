#!/usr/bin/env bash
# Stand-in for the Link upgrader and the Link server, which hand Link5DatabaseUpgrade its folders:
# lays out under the given folder an upgrader folder (Link5Target.fdb, CleanTargetDb.sql, Defaults.sql),
# a Link database folder (Link.fdb, a Link 4.0.7 database) and an empty working folder.
# The databases are made through the Firebird server on localhost:3050 (SYSDBA, masterkey by default).
# Usage: bash stubs/make-upgrade-folders.sh <folder>
set -eu
stubs=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
top=$(cd "$1" && pwd)
mkdir -p "$top/upgrader" "$top/database" "$top/work"
rm -f "$top/upgrader/Link5Target.fdb" "$top/database/Link.fdb"
make_db() {
  { echo "CREATE DATABASE 'localhost:$1' USER '${ISC_USER:-SYSDBA}' PASSWORD '${ISC_PASSWORD:-masterkey}' DEFAULT CHARACTER SET UTF8;"; cat "$2"; } |
    isql-fb -q -bail
}
make_db "$top/upgrader/Link5Target.fdb" "$stubs/Link5Target.sql"
make_db "$top/database/Link.fdb" "$stubs/Link.sql"
cp "$stubs/CleanTargetDb.sql" "$stubs/Defaults.sql" "$top/upgrader/"
echo "$top/upgrader $top/database $top/work"
