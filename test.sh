#!/bin/bash
# Builds everything, then runs all the tests (node's test runner) under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
bash build.sh
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :57 -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 &
  trap 'kill $!' EXIT
  export DISPLAY=:57
  sleep 1
fi
(cd tests && npm install --no-audit --no-fund --silent)
node --test --test-concurrency=1 tests/
