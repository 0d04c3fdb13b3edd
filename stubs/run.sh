#!/bin/sh
# Start script of the stand-in run: builds the stand-ins and HIUpdater, lays out run/app (the
# build output, the demo firmware bundle and the tool stand-ins beside the exe) and starts
# "mono HIUpdater.exe" on the current DISPLAY; "stubs/run.sh example ARGS" builds and runs the
# Valvorix example instead. Attached devices are the files in $STANDIN_DEVICES (default run/devices).
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
run="$root/run"
"$root/stubs/build.sh"
STANDIN_DEVICES=${STANDIN_DEVICES:-$run/devices}
mkdir -p "$STANDIN_DEVICES"
export STANDIN_DEVICES MONO_CONFIG="$root/stubs/bin/mono.config"
if [ "$1" = example ]; then
    shift
    dotnet build "$root/examples/Example.csproj" -nologo -v q
    exec mono "$root/examples/bin/Debug/net48/Example.exe" "$@"
fi
dotnet build "$root/001_HIUpdater/HIUpdater.csproj" -nologo -v q
mkdir -p "$run/app"
cp -r "$root/001_HIUpdater/bin/Debug/net48/." "$run/app/"
cp "$root/stubs/bundle/"* "$root/stubs/tools/"* "$run/app/"
cd "$run/app"
exec mono HIUpdater.exe
