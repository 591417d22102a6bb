#!/bin/bash
# SYSANO on this machine: ./sysano.sh test | start | stop
# start: builds, writes the registry value Path, starts the stand-in terminal and the serial line
# that config.xml points at, and runs SYSANO.exe under mono-service. stop: ends them all.
set -e
cd "$(dirname "$0")"
RUN=$PWD/.run
OUT=$PWD/src/bin/Release/net48

build() {
    dotnet build SYSANO.slnx -c Release -v q --nologo
    mkdir -p "$RUN"
    gcc -shared -fPIC -O2 -o "$RUN/ptyioctl.so" stubs/ptyioctl.c -ldl
}
setting() { sed -n "s|.*<$1>\(.*\)</$1>.*|\1|p" "$OUT/config.xml"; }
stop() { [ -f "$RUN/$1.pid" ] && kill "$(cat "$RUN/$1.pid")" 2>/dev/null; rm -f "$RUN/$1.pid"; }

case "$1" in
test)
    build
    LD_PRELOAD=$RUN/ptyioctl.so dotnet test SYSANO.slnx -c Release --no-build
    ;;
start)
    build
    export MONO_REGISTRY_PATH=$RUN/registry MONO_EVENTLOG_TYPE=local:$RUN/eventlog
    key="$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows/currentversion/app paths/sysano.exe"
    mkdir -p "$key" "$RUN/eventlog"
    printf '<values>\n<value name="Path"\ntype="string">%s</value>\n</values>\n' "$OUT/" > "$key/values.xml"
    mono stubs/Terminal/bin/Release/net48/Terminal.exe "$(setting TerminalPort)" "$(setting SocketServerPort)" \
        "$(setting NMIUrl | sed 's|^[a-z]*://[^:/]*:\([0-9]*\).*|\1|')" > "$RUN/terminal.log" 2>&1 &
    echo $! > "$RUN/terminal.pid"
    sleep 2
    socat "pty,link=$(setting COMPort),raw,echo=0" "tcp:127.0.0.1:$(setting SocketServerPort)" &
    echo $! > "$RUN/socat.pid"
    LD_PRELOAD=$RUN/ptyioctl.so mono-service "-l:$RUN/sysano.pid" "-d:$OUT" SYSANO.exe
    ;;
stop)
    stop sysano; stop socat; stop terminal
    ;;
*)
    echo "usage: $0 test | start | stop" >&2
    exit 2
    ;;
esac
