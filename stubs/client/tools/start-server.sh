#!/usr/bin/env bash
# Stands in for the game client's tools/start-server.sh: starts the login server stand-in,
# plaintext on 127.0.0.1:6900, with the accounts in ../accounts.txt, unless something already
# listens there. --build builds the stand-ins first when they are missing. The server is detached,
# its output in ../server.log; the script waits until it listens, then exits 0.
set -eu
here="$(cd "$(dirname "$(readlink -f "${BASH_SOURCE[0]}")")/.." && pwd)"
services="$here/../Services"
exe="$services/bin/Debug/net10.0/alsanor-stubs"
listening() { (exec 3<>/dev/tcp/127.0.0.1/6900) 2>/dev/null; }
listening && exit 0
if [ "${1:-}" = --build ] && [ ! -x "$exe" ]; then dotnet build "$services" -nologo -v quiet; fi
setsid "$exe" login-server --accounts "$here/accounts.txt" --address 127.0.0.1 --port 6900 \
  >"$here/server.log" 2>&1 </dev/null &
for _ in $(seq 100); do
  listening && exit 0
  kill -0 $! 2>/dev/null || break
  sleep 0.2
done
echo "start-server.sh: the login server did not start (see $here/server.log)" >&2
exit 1
