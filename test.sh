#!/usr/bin/env bash
# Builds everything and runs the tests, with the stand-in server and Xvfb started for them and
# stopped after.
set -eu
. "$(dirname "$0")/scripts/env.sh"
nshl_setup Nashlyakvachat.slnx
nshl_server
nshl_display
dotnet test "$ROOT/Nashlyakvachat.slnx" -c Release --no-build
