#!/usr/bin/env bash
# Builds the library, its native stand-ins, the other stand-ins, the tests and the example, then runs every test under Mono.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build tests/Melretro.SQLsafe.Shared.Tests -c Release -nologo -v q
dotnet build examples/PolicyExample -c Release -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
mono "$runner" tests/Melretro.SQLsafe.Shared.Tests/bin/Release/net48/Melretro.SQLsafe.Shared.Tests.dll -noshadow "$@"
