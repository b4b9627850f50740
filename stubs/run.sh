#!/bin/bash
# Runs ShortcutsWin here, under Mono, with the stand-ins of this folder in place of what Windows
# has: `bash stubs/run.sh` starts the program, `bash stubs/run.sh test` builds everything and runs
# the tests (both need an X display).
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
dotnet build "$stubs/System.Management" -nologo -v q
gcc -shared -fPIC -Wall -o "$stubs/user32/libuser32.so" "$stubs/user32/user32.c"
export MONO_PATH=$stubs/System.Management/bin/Debug/net48 MONO_IOMAP=all
export LD_LIBRARY_PATH=$stubs/user32 PATH=$stubs:$PATH WMI_REPOSITORY=${WMI_REPOSITORY:-$stubs/wmi}
cd "$stubs"
if [ "$1" = test ]
then
    exec dotnet test ../tests -nologo
fi
dotnet build ../src -nologo -v q
exec mono ../src/bin/Debug/net48/ShortcutsWin.exe
