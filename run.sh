#!/usr/bin/env bash
# Builds the project with its stand-ins and starts its parts; README.md tells each command.
set -euo pipefail
cd "$(dirname "$0")"
B=bin/Debug/net48
RUNNER=~/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe

build() {
    gcc -shared -fPIC -Wall -O2 -o stubs/User32/libUser32.so stubs/User32/User32.c
    dotnet build -nologo -v q StartDriverInstallation/tests
    dotnet build -nologo -v q Interfacing/tests
    dotnet build -nologo -v q Interfacing/example
}

# Windows Forms needs an X display; xvfb-run gives one when none is set.
with_display() {
    if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a "$@"; fi
}

case "${1:-}" in
test)
    build
    # -noshadow: Interfacing.dll must stay beside libUser32.so, which Mono looks for there.
    with_display mono "$RUNNER" StartDriverInstallation/tests/$B/StartDriverInstallation.Tests.dll \
        Interfacing/tests/$B/Interfacing.Tests.dll -noshadow
    ;;
helper)
    build
    inst=${2:-/tmp/sample-installation}
    rm -rf "$inst"
    mkdir -p "$inst/Driver"
    cp stubs/vapp/$B/vapp.exe "$inst/"
    echo "Setup" > "$inst/sysio.dat"
    cp StartDriverInstallation/src/$B/StartDriverInstallation.exe "$inst/Driver/"
    echo "1.0.0" > "$inst/Driver/DriverVersion.txt"
    cp stubs/DPInst/$B/DPInst.exe "$inst/Driver/DPInst.exe"
    cp stubs/DPInst/$B/DPInst.exe "$inst/Driver/DPInst64.exe"
    printf '[Version]\r\nClass=Sample\r\n' > "$inst/Driver/sample.inf"
    # The helper starts RuntimeEnvironment.GetRuntimeDirectory() + "ngen.exe".
    cp stubs/ngen/$B/ngen.exe "$(csharp -e 'print(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory() + "ngen.exe");')"
    mono stubs/monitor/$B/monitor.exe 8765 "$inst/monitor.log" &
    monitor=$!
    sleep 1
    (cd "$inst/Driver" && MONO_IOMAP=all http_proxy=http://127.0.0.1:8765/ with_display mono StartDriverInstallation.exe)
    kill $monitor
    for log in "$inst/monitor.log" "$inst"/Driver/*.log; do
        echo "== $log"
        cat "$log"
    done
    echo "== marker"
    ls -l /usr/share/EvsazoInstallInfo/1.0.0.dat
    ;;
vapp)
    build
    cd stubs/vapp/$B
    exec ./vapp vapp.exe
    ;;
example)
    build
    log=$(mktemp)
    (cd stubs/vapp/$B && exec ./vapp vapp.exe) > "$log" &
    vapp=$!
    trap 'kill $vapp; rm -f "$log"' EXIT
    until grep -q "^window" "$log"; do kill -0 $vapp; sleep 0.2; done
    mono Interfacing/example/$B/Example.exe ${2:+"$2"}
    ;;
*)
    echo "usage: bash run.sh test|helper [folder]|vapp|example [csv]" >&2
    exit 2
    ;;
esac
