#!/usr/bin/env bash
# UPS stand-in: starts or stops Debian snmpd agents that play the UPS units for the tests and the
# example host. Each unit has a loopback address and port of its own:
#   standard  127.0.0.1:16161  answers the standard status and identity lists (standard.conf)
#   vendor    127.0.0.2:16162  answers only the vendor lists (vendor.conf)
#   bare      127.0.0.3:16163  an agent that holds no UPS values (bare.conf), also on port 16164
# Read community "public", write community "private". Usage: ups.sh start|stop [unit ...]
set -u
here=$(cd "$(dirname "$0")" && pwd)
run=${UPS_RUN_DIR:-/tmp/solnotec-ups}
mkdir -p "$run"
declare -A addr=([standard]=127.0.0.1:16161 [vendor]=127.0.0.2:16162 [bare]=127.0.0.3:16163) also=([bare]=,udp:127.0.0.3:16164)
cmd=${1:-}; shift || true
units=("$@"); [ ${#units[@]} -gt 0 ] || units=(standard vendor bare)
for u in "${units[@]}"; do
  pid="$run/$u.pid"
  old=$(cat "$pid" 2>/dev/null) && kill "$old" 2>/dev/null && while kill -0 "$old" 2>/dev/null && [ -e "/proc/$old/exe" ]; do sleep 0.1; done
  rm -f "$pid"
  if [ "$cmd" = start ]; then
    MIBS= MIBDIRS=/nonexistent SNMP_PERSISTENT_DIR="$run/$u" snmpd -C -c "$here/$u.conf" -p "$pid" -Lf "$run/$u.log" "udp:${addr[$u]}${also[$u]:-}" || exit 1
  elif [ "$cmd" != stop ]; then
    echo "usage: $0 start|stop [standard|vendor|bare ...]" >&2; exit 2
  fi
done
if [ "$cmd" = start ]; then
  for u in "${units[@]}"; do
    for i in $(seq 50); do snmpget -v2c -c public -t 0.2 -r 0 "${addr[$u]}" 1.3.6.1.2.1.1.3.0 >/dev/null 2>&1 && break; sleep 0.1; done
  done
fi
