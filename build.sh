#!/bin/bash
# Builds the shell link stand-in, Doma.exe (with the WebView2 stand-in off Windows), the cleanup
# program and Setup.exe with its payload, into each project's bin/Release/net48.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o stubs/ole32/libole32.so stubs/ole32/ole32.c
dotnet build 001_AlreNor/Setup.csproj -c Release -nologo -v:q
