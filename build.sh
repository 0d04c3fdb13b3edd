#!/bin/sh
# ./build.sh test          build everything and run all tests (under Xvfb)
# ./build.sh run           start HIUpdater on the stand-ins (see stubs/run.sh)
# ./build.sh example ARGS  run the Valvorix example on the stand-ins
set -e
root=$(cd "$(dirname "$0")" && pwd)
case "$1" in
    test)
        "$root/stubs/build.sh"
        MONO_CONFIG="$root/stubs/bin/mono.config" xvfb-run -a -s "-screen 0 1024x768x24" dotnet test "$root/tests/Tests.csproj" -nologo
        ;;
    run)
        shift
        exec "$root/stubs/run.sh" "$@"
        ;;
    example)
        shift
        exec "$root/stubs/run.sh" example "$@"
        ;;
    *)
        echo "usage: $0 test | run | example ARGS" >&2
        exit 2
        ;;
esac
