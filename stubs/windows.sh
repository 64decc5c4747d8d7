#!/bin/sh
# Stands in for Windows: builds the Shell32.dll stand-in into DIR ($1) and creates the
# HKCU Run key that Windows always has in Mono's registry.
set -e
cc -shared -fPIC -o "$1/libShell32.so" "$(dirname "$0")/Shell32.c"
mkdir -p ~/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run
