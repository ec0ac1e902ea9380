#!/usr/bin/env bash
# Builds StraightShot and runs its tests: starts MariaDB on 127.0.0.1 with the schema first
# (installing it when absent); the tests start their own mail sink and hosts.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
"$top/scripts/start-mariadb.sh"
dotnet test "$top/tests/StraightShot.Tests" -nologo "$@"
