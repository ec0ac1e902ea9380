#!/usr/bin/env bash
# Starts StraightShot through the headless host (stubs/HeadlessHost), with what it needs on this
# machine: MariaDB on 127.0.0.1 (scripts/start-mariadb.sh) and the mail sink (stubs/MailSink) on
# 127.0.0.1:2525, keeping mail in ./mail. The app is pointed at both; other arguments (--data DIR,
# key=value settings) go to the host. Commands are read from stdin.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
"$top/scripts/start-mariadb.sh" >&2
log=$(mktemp)
for project in HeadlessHost MailSink; do
  dotnet build "$top/stubs/$project" -v q -nologo >"$log" 2>&1 || { cat "$log" >&2; exit 1; }
done
if ! (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null; then
  nohup dotnet "$top/stubs/MailSink/bin/Debug/net10.0/MailSink.dll" --port 2525 --dir "$PWD/mail" >"$PWD/mailsink.log" 2>&1 &
  for _ in $(seq 1 40); do (exec 3<>/dev/tcp/127.0.0.1/2525) 2>/dev/null && break; sleep 0.25; done
fi
exec dotnet "$top/stubs/HeadlessHost/bin/Debug/net10.0/HeadlessHost.dll" \
  db_ip_address=127.0.0.1 smtp_host=127.0.0.1 smtp_port=2525 smtp_ssl=false "$@"
