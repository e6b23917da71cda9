#!/usr/bin/env bash
# Starts prosody with stubs/prosody/prosody.cfg.lua in the background and makes the accounts the
# tests log in with (user / password): alice/tok-alice, bob/tok-bob, admin/tok-admin, and the
# AVL receiver avl@avl.localhost/tok-avl.
set -eu
here="$(cd "$(dirname "$0")" && pwd)"
mkdir -p /tmp/backend-prosody/data
if [ -f /tmp/backend-prosody/prosody.pid ] && kill -0 "$(cat /tmp/backend-prosody/prosody.pid)" 2>/dev/null; then
  exit 0
fi
# A prosody that the package started with its own settings would hold the port.
if [ -f /run/prosody/prosody.pid ] && kill -0 "$(cat /run/prosody/prosody.pid)" 2>/dev/null; then
  kill "$(cat /run/prosody/prosody.pid)"; sleep 1
fi
for user in alice bob admin; do
  prosodyctl --config "$here/prosody.cfg.lua" register "$user" localhost "tok-$user" >/dev/null
done
prosodyctl --config "$here/prosody.cfg.lua" register avl avl.localhost tok-avl >/dev/null
prosody --config "$here/prosody.cfg.lua" -D
for i in $(seq 50); do
  (exec 3<>/dev/tcp/127.0.0.1/5222) 2>/dev/null && exit 0
  sleep 0.2
done
echo "prosody did not start; see /tmp/backend-prosody/prosody.log" >&2
exit 1
