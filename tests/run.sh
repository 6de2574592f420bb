#!/bin/sh
# Builds everything, then runs all tests inside a private network namespace (loopback only, with
# multicast routed there), with PostgreSQL started inside it too: camera stand-ins, mDNS and the
# database stay on this machine.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/CyveLioViewer.Tests
pg_ctlcluster 15 main stop 2>/dev/null || true
exec unshare -n sh -c 'ip link set lo up && ip route add 224.0.0.0/4 dev lo src 127.0.0.1 && pg_ctlcluster 15 main start &&
  { dotnet test tests/CyveLioViewer.Tests --no-build; rc=$?; pg_ctlcluster 15 main stop; exit $rc; }'
