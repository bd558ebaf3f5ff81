#!/usr/bin/env bash
# Installs what is missing, builds webcamapp and its tests, and runs them under mono with an X display.
set -euo pipefail
cd "$(dirname "$0")/.."
missing=()
for package in mono-devel libgdiplus xvfb xauth; do
  dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if ((${#missing[@]})); then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi
dotnet build tests/CameraApp.Tests.csproj -c Release -nologo -v q
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
xvfb-run -a mono "$runner" tests/bin/Release/net48/CameraApp.Tests.dll -parallel none
