#!/usr/bin/env bash
# Runs VallaDor Desktop on this machine against the stand-ins in stubs/:
#   ./run.sh cli    the --cli mode
#   ./run.sh gui    the GUI (under Xvfb when there is no display)
# It builds the solution, starts the stub server unless one answers on $STUB_PORT already, puts
# stubs/bin first on PATH and trusts the server's certificate through SSL_CERT_FILE.
set -euo pipefail
cd "$(dirname "$0")"
mode="${1:-cli}"
export STUB_PORT="${STUB_PORT:-5443}"
export STUB_CertPath="${STUB_CertPath:-${TMPDIR:-/tmp}/vallador-stub-cert.pem}"
dotnet build VallaDor.Desktop.sln -v q -nologo >&2

if ! (exec 3<>"/dev/tcp/127.0.0.1/$STUB_PORT") 2>/dev/null; then
  rm -f "$STUB_CertPath"
  dotnet stubs/server/bin/Debug/net10.0/VallaDor.StubServer.dll > "${TMPDIR:-/tmp}/vallador-stub-server.log" 2>&1 &
  echo "Stub server started (log: ${TMPDIR:-/tmp}/vallador-stub-server.log)" >&2
  for _ in $(seq 100); do [ -s "$STUB_CertPath" ] && (exec 3<>"/dev/tcp/127.0.0.1/$STUB_PORT") 2>/dev/null && break; sleep 0.2; done
fi

export PATH="$PWD/stubs/bin:$PATH"
export SSL_CERT_FILE="$STUB_CertPath"
export VALLADOR_VallaDor__ApiBaseUrl="https://localhost:$STUB_PORT"
export VALLADOR_VallaDor__WsBaseUrl="wss://localhost:$STUB_PORT"
app=001_VallaDorDesktop/bin/Debug/net10.0/VallaDor.Desktop

case "$mode" in
  cli) exec "$app" --cli ;;
  gui)
    if [ -z "${DISPLAY:-}" ]; then
      command -v xvfb-run >/dev/null || { echo "No display: install xvfb (apt-get install xvfb)" >&2; exit 1; }
      exec xvfb-run -a -s "-screen 0 1280x800x24" "$app"
    fi
    exec "$app" ;;
  *) echo "usage: $0 cli|gui" >&2; exit 2 ;;
esac
