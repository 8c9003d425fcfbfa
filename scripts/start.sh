#!/usr/bin/env bash
# Builds ISUInVisma and runs it in console mode (-d) against the stand-ins: the Visma company of
# stubs/AdkNet4Wrapper and samples/ServiceConfig.xml are copied to a scratch folder (RUN_DIR), vsftpd
# and the central stand-in are started on 127.0.0.1. Press a key to stop.
set -e
export MONO_IOMAP=all
cd "$(dirname "$0")/.."
run=${RUN_DIR:-/tmp/isuinvisma-run}
dotnet build -v q -nologo stubs/Central/Central.csproj >/dev/null
rm -rf "$run"
mkdir -p "$run"
cp -r stubs/AdkNet4Wrapper/company samples/ServiceConfig.xml samples/blacklist.txt "$run/"
. scripts/hosts.sh
trap stop_hosts EXIT
start_ftp "$run" 2121
start_central "$run" 8090
echo "Scratch folder: $run (FTP files under $run/ftp, the Visma company under $run/company)"
mono Dradario.Bribera.Integration.Visma/bin/Debug/net48/ISUInVisma.exe -d --config="$run/ServiceConfig.xml"
