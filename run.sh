#!/bin/sh
# Builds and tests the two programs, starts the stand-ins of stubs/ and the programs (see README.md).
# Usage: ./run.sh test | hosts | updater DATA | launcher TOKEN
set -e
top=$(cd "$(dirname "$0")" && pwd)
cd "$top"
export MONO_IOMAP=all PATH="$top/stubs:$PATH"

build() {
  dotnet build tests -nologo -v q
  # The launcher package that the CDN stand-in serves: the built launcher, as the entry BfLauncher.exe.
  python3 -c "import sys, zipfile; zipfile.ZipFile(sys.argv[1], 'w').write(sys.argv[2], 'BfLauncher.exe')" \
    stubs/www/bf/patch/bflauncher2.zip 001_BfLauncher/src/bin/Debug/net48/bflauncher.exe
}

# Runs "$@" on the display, or on a new Xvfb server when there is none; waits for every process
# started from the folder $dir (a launcher that updated itself goes on in a new process).
on_display() {
  if [ -z "$DISPLAY" ]; then
    Xvfb :77 -screen 0 1024x768x24 & xvfb=$!
    export DISPLAY=:77; sleep 1
  fi
  "$@" || true
  while pgrep -f "$dir/" > /dev/null; do sleep 1; done
  [ -z "$xvfb" ] || kill $xvfb
}

case "$1" in
  test)
    build
    python3 stubs/hosts.py & hosts=$!
    trap 'kill $hosts' EXIT
    sleep 1
    # Its own HOME: the Mono registry that the launcher writes is the test run's.
    HOME=$(mktemp -d) DOTNET_CLI_HOME="$HOME" xvfb-run -a dotnet test tests --no-build -nologo
    ;;
  hosts)
    exec python3 stubs/hosts.py
    ;;
  updater)
    dir="$top/run/updater"
    mkdir -p "$dir"
    cp 002_FDownload/src/bin/Debug/net48/*.exe 002_FDownload/src/bin/Debug/net48/*.dll stubs/PellarelLogin.exe "$dir"
    cd "$dir" && on_display mono FDownload.exe "$2"
    ;;
  launcher)
    # The game folder: the launcher as bflauncher.exe, its libraries, and the game stand-in.
    dir="$top/run/game"
    mkdir -p "$dir"
    cp 001_BfLauncher/src/bin/Debug/net48/bflauncher.exe 001_BfLauncher/src/bin/Debug/net48/*.dll stubs/BrickForce.exe "$dir"
    cd "$dir" && on_display mono bflauncher.exe "$2"
    ;;
  *)
    echo "usage: $0 test | hosts | updater DATA | launcher TOKEN" >&2; exit 2
    ;;
esac
