#!/usr/bin/env bash
# Builds every part, starts the FTP mid tier (vsftpd on 127.0.0.1:2121) and runs the xunit tests
# under mono. The central server's stand-in is hosted by the tests themselves.
set -e
export MONO_IOMAP=all
cd "$(dirname "$0")/.."
dotnet build -nologo -v q tests/Tests.csproj
dir=$(mktemp -d /tmp/isuinvisma-ftp.XXXXXX)
chmod 755 "$dir"
. scripts/hosts.sh
trap stop_hosts EXIT
start_ftp "$dir" 2121
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe tests/bin/Debug/net48/Tests.dll "$@"
