#!/usr/bin/env bash
# Builds every part and runs all tests: talriNix.Tests (002/003/005/006) under .NET,
# Moduli.Tests (004/001) under Mono, both against the SQL Server stand-in (stubs/SqlServer).
set -euo pipefail
cd "$(dirname "$0")"
export LANG=bs_BA.UTF-8 DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
dotnet build talriNix.sln -nologo -v:q -clp:NoSummary

standin=stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll
if [ -f "$standin" ]; then
  data=$(mktemp -d)
  port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])')
  export TALRINIX_SQL_SERVER="127.0.0.1,$port" TALRINIX_SQL_USER=sa TALRINIX_SQL_PASSWORD="Test-$port" TALRINIX_INTEGRATED_SECURITY=0
  # the talriNix.Tests fixture installs these with talriNix's installer; Moduli.Tests use them afterwards
  export TALRINIX_SETTINGS_DB=Settings TALRINIX_BUSINESS_DB=TEST2026
  # the stand-in writes its CA before it listens; clients that check the certificate (006: Encrypt=Mandatory) trust it
  export SSL_CERT_FILE="$data/ca.pem"
  dotnet "$standin" --data "$data" --port "$port" --user sa --password "$TALRINIX_SQL_PASSWORD" > "$data/standin.log" 2>&1 &
  pid=$!
  trap 'kill $pid 2>/dev/null || true; rm -rf "$data"' EXIT
  for _ in $(seq 1 100); do (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
fi

dotnet test tests/talriNix.Tests --no-build -nologo
(cd tests/Moduli.Tests/bin/Debug/net48 && mono runner/xunit.console.exe Moduli.Tests.dll -noshadow -nologo -parallel none)
