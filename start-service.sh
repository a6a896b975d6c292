#!/usr/bin/env bash
# Starts the MIScanSvc service from the output folder bin/, as the service control manager would
# (see README). Stop it with: kill $(cat bin/MIScanSvc.lock)
set -e
cd "$(dirname "$0")"
out=$PWD/bin
[ -f "$out/MIScanClientWinSvc.exe" ] || dotnet build MIScan.slnx
# Through a link in the output folder, Application.StartupPath is that folder.
ln -sf /usr/lib/mono/4.5/mono-service.exe "$out/mono-service.exe"
mkdir -p /usr/share/.mono/certs/CA
export MONO_IOMAP=all
export MISCAN_FRAME=${MISCAN_FRAME:-$PWD/stubs/MIScan/eye.bmp}
exec xvfb-run -a mono "$out/mono-service.exe" -l:"$out/MIScanSvc.lock" "$out/MIScanClientWinSvc.exe"
