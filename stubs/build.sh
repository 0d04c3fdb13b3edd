#!/bin/sh
# Builds the stand-ins into stubs/bin: the Windows device API library (C) and the Mono config
# that points the project's Windows DLL imports at it.
set -e
here=$(cd "$(dirname "$0")" && pwd)
out="$here/bin"
mkdir -p "$out"
gcc -O2 -Wall -Wno-format-truncation -shared -fPIC -o "$out/libwinapi.so" "$here"/winapi/*.c -lX11 -lpthread -lm
lib="$out/libwinapi.so"
{
    sed -e "s|<dllmap dll=\"i:kernel32.dll\">|<dllmap dll=\"i:kernel32.dll\" target=\"$lib\">|" \
        -e '/<\/configuration>/d' /etc/mono/config
    for dll in setupapi.dll setupapi hid.dll user32.dll advapi32.dll; do
        echo "	<dllmap dll=\"i:$dll\" target=\"$lib\" />"
    done
    echo "</configuration>"
} > "$out/mono.config"
