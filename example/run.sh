#!/usr/bin/env bash
# Runs the example against the vault FTP stand-in (stubs/vault_server.py) on a free port of 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")/.."
work=$(mktemp -d)
dotnet build -v q -nologo example/Example.csproj > /dev/null
coproc VAULT { exec /usr/bin/python3 stubs/vault_server.py --port 0 --root "$work/vault" --user alice:secret; }
trap 'kill $VAULT_PID' EXIT
read -r line <&"${VAULT[0]}"
MONO_IOMAP=all xvfb-run -a mono example/bin/Debug/net48/Example.exe 127.0.0.1 "${line##*:}" "$work/client"
