#!/bin/sh
# Stand-in for the Windows window API (user32.dll): builds libuser32.so from user32.c with gcc.
# Mono maps "user32.dll" to it through Cyvovel.SapGui.dll.config (a dllmap), both copied next to
# Cyvovel.SapGui.dll. Run before building the solution: sh stubs/user32/build.sh
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o libuser32.so user32.c
