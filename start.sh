#!/usr/bin/env bash
# Arranca PrintBridge aquí (Mono, Xvfb) con sus sustitutos: impresora POS-80 (CUPS + stubs/winspool)
# y servidor central en 127.0.0.1:8765 (stubs/server.py). Argumentos: los del programa (p. ej. --piloto).
set -e
cd "$(dirname "$0")"
export PRINTBRIDGE_SPOOL_DIR=${PRINTBRIDGE_SPOOL_DIR:-/tmp/printbridge-spool}
export LD_LIBRARY_PATH=$PWD/stubs/winspool${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
dotnet build PrintBridge.csproj -nologo -v q
bash stubs/winspool/start-printer.sh
python3 stubs/server.py --port 8765 --data /tmp/printbridge-server.json --token pb-demo-token-2024 \
    --installer bin/Debug/net48/PrintBridge.exe --version "${UPDATE_VERSION:-2.8.0}" ${UPDATE_SHA256:+--sha256-override $UPDATE_SHA256} &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
if [ -z "$DISPLAY" ]; then
    export DISPLAY=:99
    Xvfb :99 -screen 0 1280x800x24 -nolisten tcp & sleep 1
fi
command -v trayer >/dev/null && { trayer --edge top --align right --widthtype request --height 24 & }
app=$PWD/bin/Debug/net48/PrintBridge.exe
cd /tmp  # las rutas C:\... de Windows quedan fuera del repositorio
mono "$app" "$@"
