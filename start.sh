#!/usr/bin/env bash
# Starts GlavnaKnjiga or OsnovnaSredstva here the way talriNix starts them: builds what is needed, starts the
# SQL Server stand-in (stubs/SqlServer) with a data folder that stays between starts, and runs
# examples/ModuleStart, which installs the Settings and company databases on the first start, logs in, opens the
# company, writes the module session and starts the module under Mono (under xvfb-run where there is no display).
# Usage: ./start.sh GlavnaKnjiga|OsnovnaSredstva
# Settings (environment): TALRINIX_DATA (data folder), TALRINIX_PORT, TALRINIX_SQL_USER, TALRINIX_SQL_PASSWORD,
# TALRINIX_SETTINGS_DB, TALRINIX_ADMIN, TALRINIX_ADMIN_PASSWORD, TALRINIX_COMPANY, TALRINIX_YEAR, TALRINIX_COMPANY_NAME.
set -euo pipefail
cd "$(dirname "$0")"
module=${1:-}
case "$module" in
  GlavnaKnjiga) project=004_GlavnaKnjiga/GlavnaKnjiga.csproj ;;
  OsnovnaSredstva) project=001_OsnovnaSredstva/OsnovnaSredstva.csproj ;;
  *) echo "./start.sh GlavnaKnjiga|OsnovnaSredstva" >&2; exit 2 ;;
esac
export LANG=bs_BA.UTF-8 DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
for p in stubs/SqlServer/SqlServer.csproj examples/ModuleStart/ModuleStart.csproj "$project"; do
  dotnet build "$p" -nologo -v:q -clp:NoSummary
done

data=${TALRINIX_DATA:-$PWD/data/sqlserver}
port=${TALRINIX_PORT:-14330}
mkdir -p "$data"
export TALRINIX_SQL_SERVER="127.0.0.1,$port" TALRINIX_INTEGRATED_SECURITY=0
export TALRINIX_SQL_USER=${TALRINIX_SQL_USER:-sa} TALRINIX_SQL_PASSWORD=${TALRINIX_SQL_PASSWORD:-talriNix-sa}
export TALRINIX_SETTINGS_DB=${TALRINIX_SETTINGS_DB:-Settings}
if ! (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
  dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --data "$data" --port "$port" \
    --user "$TALRINIX_SQL_USER" --password "$TALRINIX_SQL_PASSWORD" >> "$data/standin.log" 2>&1 &
  standin=$!
  trap 'kill $standin 2>/dev/null || true' EXIT
  for _ in $(seq 1 100); do (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
fi

run=()
[ -n "${DISPLAY:-}" ] || run=(xvfb-run -a -s "-screen 0 1920x1080x24")
"${run[@]}" dotnet examples/ModuleStart/bin/Debug/net10.0-windows/ModuleStart.dll "$module" \
  "$(dirname "$project")/bin/Debug/net48/$module.exe" \
  "${TALRINIX_ADMIN:-admin}" "${TALRINIX_ADMIN_PASSWORD:-admin}" "${TALRINIX_COMPANY:-DEMO}" \
  "${TALRINIX_YEAR:-$(date +%Y)}" "${TALRINIX_COMPANY_NAME:-Demo firma d.o.o.}"
