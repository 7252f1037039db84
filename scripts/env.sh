# Sourced by start.sh and test.sh: installs what this machine lacks (Debian's mono-complete and
# xvfb, the PowerShell dotnet tool into .tools/), builds, and starts the stand-ins they need.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
EXE="$ROOT/src/bin/Release/net48/Nashlyakvachat.exe"
PIDS=()
trap 'for p in "${PIDS[@]}"; do kill "$p" 2>/dev/null; done' EXIT

nshl_setup() {
  local need=()
  command -v mono >/dev/null || need+=(mono-complete)
  command -v Xvfb >/dev/null || need+=(xvfb)
  if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
  fi
  [ -x "$ROOT/.tools/pwsh" ] || dotnet tool install PowerShell --version 7.6.10 --tool-path "$ROOT/.tools" >/dev/null
  # stubs/ stands in for the Windows programs the code runs by name, and for the ScheduledTasks module.
  export PATH="$ROOT/stubs:$PATH" PSModulePath="$ROOT/stubs"
  for p in "$@"; do dotnet build "$ROOT/$p" -c Release -v q -nologo >/dev/null || { dotnet build "$ROOT/$p" -c Release -nologo; return 1; }; done
}

# The stand-in server on a free port of 127.0.0.1, unless NSHL_SERVER already names a server.
nshl_server() {
  [ -n "${NSHL_SERVER:-}" ] && return
  local port
  port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
  python3 "$ROOT/stubs/server.py" "$port" "$ROOT/stubs/installer/bin/Release/net48/Setup.exe" > "${TMPDIR:-/tmp}/nshl-server.log" 2>&1 &
  PIDS+=($!)
  export NSHL_SERVER="http://127.0.0.1:$port"
  for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && return; sleep 0.1; done
  echo "the stand-in server did not start: see ${TMPDIR:-/tmp}/nshl-server.log" >&2; return 1
}

# Xvfb on a free display, unless there is a display already.
nshl_display() {
  [ -n "${DISPLAY:-}" ] && return
  local f; f=$(mktemp)
  Xvfb -displayfd 3 -screen 0 1280x800x24 -nolisten tcp 3>"$f" >/dev/null 2>&1 &
  PIDS+=($!)
  for _ in $(seq 50); do [ -s "$f" ] && break; sleep 0.1; done
  export DISPLAY=":$(cat "$f")"; rm -f "$f"
}
