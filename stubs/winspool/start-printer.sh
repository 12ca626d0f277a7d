#!/bin/bash
# Stand-in printer setup: CUPS queue POS-80 (lists it in PrinterSettings.InstalledPrinters) + winspool.drv stand-in writing jobs to $PRINTBRIDGE_SPOOL_DIR/POS-80.
set -e
: "${PRINTBRIDGE_SPOOL_DIR:?set PRINTBRIDGE_SPOOL_DIR}"
cd "$(dirname "$0")"
[ winspool.c -nt libwinspool.Drv.so ] && gcc -shared -fPIC -O2 -o libwinspool.Drv.so winspool.c
up() { LC_ALL=C lpstat -r 2>/dev/null | grep -q "is running"; }
up || /usr/sbin/cupsd
for i in $(seq 50); do up && break; sleep 0.2; done
lpstat -p POS-80 >/dev/null 2>&1 || lpadmin -p POS-80 -E -v file:///dev/null
mkdir -p "$PRINTBRIDGE_SPOOL_DIR/POS-80"
