#!/usr/bin/env bash
# Installs and starts what the build, the tests and the program need here; as root, idempotent.
# Mono with Mono.Data.Sqlite; CUPS, with the raw queue ZDesigner_GK420d that sends its jobs to
# the stand-in label printer on 127.0.0.1:9100.
set -euo pipefail
packages="mono-complete libmono-sqlite4.0-cil cups cups-client cups-bsd"
if ! dpkg -s $packages >/dev/null 2>&1; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
lpstat -p ZDesigner_GK420d >/dev/null 2>&1 ||
	lpadmin -p ZDesigner_GK420d -E -v socket://127.0.0.1:9100 -D "ZDesigner GK420d"
