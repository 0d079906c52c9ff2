#!/bin/sh
# Installs what is missing, builds everything and runs every test.
# Prints xunit's result as a line "N passed, N failed"; exits non-zero on any failure.
set -e
cd "$(dirname "$0")"
export MONO_IOMAP=all
need=""
command -v mono >/dev/null || need="$need mono-devel"
command -v xvfb-run >/dev/null || need="$need xvfb xauth"
command -v socat >/dev/null || need="$need socat"
command -v gcc >/dev/null || need="$need gcc"
command -v 7za >/dev/null || need="$need p7zip-full"
command -v mariadbd >/dev/null || need="$need mariadb-server"
ldconfig -p | grep -q libsqlite3.so.0 || need="$need libsqlite3-0"
if [ -n "$need" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi
gcc -shared -fPIC -O2 -o stubs/serial/ptyshim.so stubs/serial/ptyshim.c -ldl
dotnet build Zaldalor.sln -c Release -nologo -v q
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
out=$PWD/tests/Zaldalor.Tests/bin/Release/net48
log=$(mktemp)
# MariaDB for the SQL tests: a private server on a free loopback port (handed over in
# ZALDALOR_MYSQL_PORT), root password 'admin' as MySqlComm expects; stopped on exit.
db=$(mktemp -d /tmp/zaldalor-db.XXXXXX)
export ZALDALOR_MYSQL_PORT=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
mariadb-install-db --user=root --datadir="$db/data" >"$db/log" 2>&1
mariadbd --user=root --datadir="$db/data" --socket="$db/sock" --port="$ZALDALOR_MYSQL_PORT" --bind-address=127.0.0.1 >>"$db/log" 2>&1 &
dbpid=$!
trap 'kill $dbpid 2>/dev/null; wait $dbpid 2>/dev/null; rm -rf "$db"' EXIT
for i in $(seq 60); do mariadb-admin --socket="$db/sock" ping >/dev/null 2>&1 && break; sleep 0.5; done
mariadb --socket="$db/sock" -uroot -e "ALTER USER root@localhost IDENTIFIED VIA mysql_native_password USING PASSWORD('admin')"
# The tests run in a folder of their own, so that what they write (VPF maps, logs, pty links) stays out of the checkout.
mkdir "$db/run"
shim=$PWD/stubs/serial/ptyshim.so
set +e
cd "$db/run"
LD_PRELOAD="$shim" timeout 1800 xvfb-run -a mono "$runner" "$out/Zaldalor.Tests.dll" -noshadow -noappdomain -parallel none > "$log" 2>&1 &
pid=$!
# Mono can hang on exit after the summary (a leftover thread): give it 30 s, then end it.
while kill -0 $pid 2>/dev/null && ! grep -q "Total: .*Errors:" "$log"; do sleep 2; done
for i in $(seq 15); do kill -0 $pid 2>/dev/null && sleep 2; done
if pkill -f "xunit.console.exe $out/Zaldalor.Tests.dll" 2>/dev/null; then wait $pid; rc=0; else wait $pid; rc=$?; fi
cat "$log"
set -e
total=$(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" | tail -1)
set -- $total
[ -n "$1" ] || { echo "0 passed, 1 failed"; exit 1; }
echo "$(( $1 - $2 - $3 - $4 )) passed, $(( $2 + $3 )) failed"
[ "$rc" -eq 0 ] && [ "$(( $2 + $3 ))" -eq 0 ]
