#!/usr/bin/env bash
# Builds TalneTix.exe, the stand-ins of stubs/ and the tests into build/ (or $TALNETIX_BUILD).
# `./build.sh test [runner options]` then runs the tests under Mono and Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
ROOT="$PWD"
B="${TALNETIX_BUILD:-$ROOT/build}"

dotnet build src/TalneTix.csproj -nologo -v q -c Release -o "$B/app"
dotnet build tests/TalneTix.Tests/TalneTix.Tests.csproj -nologo -v q -c Release -o "$B/tests"
dotnet build stubs/CloudDb/CloudDb.csproj -nologo -v q -c Release -o "$B/stubs"
dotnet build stubs/Router/Router.csproj -nologo -v q -c Release -o "$B/stubs"

# Native stand-ins (Linux only): the plugin, user32 and kernel32 (LoadLibraryW, GetTickCount64),
# with the dllmap config that Mono reads for TalneTix.exe, laid beside each copy of the exe.
make -s -C stubs/native OUT="$B/native"
for dir in "$B/app" "$B/tests"; do
    cp "$B"/native/* "$dir/"
    cp stubs/native/TalneTix.exe.config "$dir/TalneTix.exe.config"
done

if [ "${1:-}" = "test" ]; then
    # Stand-ins are found through Windows-style PATH entries; the cloud database and the router
    # are reached on this machine only.
    export PATH="$PATH:;$ROOT/stubs/bin;"
    export TALNETIX_SSDP_ENDPOINT="${TALNETIX_SSDP_ENDPOINT:-127.0.0.1:19900}"
    export TALNETIX_CLOUD_URL="${TALNETIX_CLOUD_URL:-http://127.0.0.1:19901}"
    export XDG_DATA_HOME="$B/data"
    runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
    # -noshadow: shadow copies of TalneTix.exe would lack the native stand-ins laid beside it.
    # The tests run in a network namespace of their own with only loopback up, so the host's
    # LAN address is 127.0.0.1 and nothing the code names outside this machine is reached.
    unshare --net sh -c 'ip link set lo up && exec "$@"' sh xvfb-run -a -s "-screen 0 1280x800x24" mono "$runner" "$B/tests/TalneTix.Tests.dll" -parallel none -noshadow "${@:2}"
fi
