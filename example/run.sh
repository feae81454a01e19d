#!/usr/bin/env bash
# Builds the library, compiles the example host with cc and runs it with the text given (or a
# default one).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
export DOTNET_ROOT=${DOTNET_ROOT:-$(dirname "$(readlink -f "$(command -v dotnet)")")}
# nethost's library and headers come with the SDK's host pack, one per runtime identifier.
native=$(ls -d "$DOTNET_ROOT"/packs/Microsoft.NETCore.App.Host.*/*/runtimes/*/native | sort -V | tail -n 1)

dotnet build "$here/../src" -c Release -o "$here/build/lib" -nologo -v quiet
cc -o "$here/build/host" "$here/host.c" -I"$native" -L"$native" -lnethost -ldl -Wl,-rpath,"$native"
"$here/build/host" "$here/build/lib" "${1:-Hello from the native side}"
