#!/usr/bin/env bash
# Builds every project of All.slnx and runs the tests. On a clean Debian machine it first
# installs what is missing.
set -euo pipefail
cd "$(dirname "$0")"

apt_install() { # installs the Debian packages given when their command is missing
	command -v apt-get >/dev/null || return 0
	[ "$(id -u)" = 0 ] && sudo= || sudo=sudo
	$sudo apt-get update -qq && $sudo apt-get install -y -qq --no-install-recommends "$@" >/dev/null
}

# DevCon (net48) runs under Mono on the SetupAPI stand-in, a C library built here with gcc.
command -v mono >/dev/null || apt_install mono-runtime libmono-system4.0-cil
command -v gcc >/dev/null || apt_install gcc libc6-dev
mkdir -p stubs/SetupAPI/bin
gcc -shared -fPIC -O2 -o stubs/SetupAPI/bin/libsetupapi.so stubs/SetupAPI/setupapi.c

# FFmpeg 7.1 for DraviZo, built once into a cache outside the checkout
export -f apt_install
bash 003_DraviZo/build-ffmpeg.sh

dotnet build All.slnx
dotnet test All.slnx --no-build
