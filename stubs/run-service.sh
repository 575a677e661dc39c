#!/usr/bin/env bash
# Starts the service here with its stand-ins, run as root: the management server stand-in in the
# background, a folder that stands for the Windows system drive (drivers/etc/hosts and C:\Users,
# which the code resolves relative to the working directory on Linux), and the Windows program
# stand-ins first on PATH. Runs until Ctrl+C, then stops the stand-in.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
top=$(dirname "$stubs")
run=$stubs/run
dotnet build "$top/MelbeBex.sln" -v q -nologo
mkdir -p "$run/drivers/etc" "$run/C:\\/Users/Gebruiker/"{Desktop,Documents,Downloads}
touch "$run/drivers/etc/hosts"
cd "$run"
dotnet "$stubs/ManagementServer/bin/Debug/net10.0/ManagementServer.dll" http://127.0.0.1:5080/ "$stubs/data" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
svc="$top/MelbeBex.Service/bin/Debug/net10.0/LordaLin"
"$svc" --ensure-config http://127.0.0.1:5080 free
PATH="$stubs/bin:$PATH" "$svc"
