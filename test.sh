#!/usr/bin/env bash
# Builds the four parts, the stand-ins and the tests, then runs the tests under Mono (see README).
set -e
cd "$(dirname "$0")"
dotnet build MIScan.slnx
# Mono's machine store "CA" must exist, as it does on Windows, for the service's TLS certificate.
mkdir -p /usr/share/.mono/certs/CA
MONO_IOMAP=all xvfb-run -a mono tests/bin/xunit.console.exe tests/bin/Tests.dll -noshadow
