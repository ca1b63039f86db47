#!/usr/bin/env bash
# Starts the PC/SC reader the card stand-in plugs into: Debian's pcscd with the vsmartcard-vpcd
# driver, which lists "Virtual PCD 00 00" and "Virtual PCD 00 01" and waits for a card on TCP
# 35963 and 35964 of this machine. Installs the two packages where missing, starts pcscd (a running
# one is left alone) and waits until its socket is up. Run as root.
set -eu

missing=()
command -v pcscd >/dev/null 2>&1 || missing+=(pcscd)
[ -e /etc/reader.conf.d/vpcd ] || missing+=(vsmartcard-vpcd)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${missing[@]}"
fi

socket=/run/pcscd/pcscd.comm
if pgrep -x pcscd >/dev/null 2>&1 && [ -S "$socket" ]; then
  echo "pcscd already running"
  exit 0
fi

mkdir -p /run/pcscd
pcscd
for _ in $(seq 1 50); do
  if [ -S "$socket" ]; then
    echo "pcscd started"
    exit 0
  fi
  sleep 0.2
done
echo "pcscd did not come up" >&2
exit 1
