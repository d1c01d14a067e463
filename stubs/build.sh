#!/usr/bin/env bash
# Builds the stand-ins for Windows and lays them beside the program in the folder $1, for runs and tests here only.
set -e
out=$(cd "$1" && pwd)
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -o "$out/libuser32.so" win32.c -ldl -lpthread
mcs -nologo -target:library -out:"$out/UIAutomationClient.dll" UIAutomationClient/AutomationElement.cs
cp PelvoLin.exe.config "$out/"
