#!/usr/bin/env bash
# Starts Нашляквачът under Mono with what it needs from stubs/: bash start.sh [--resume |
# --state-check | --ps-check | --selftest EMAIL ANSWERS.json]. Against the stand-in server unless
# NSHL_SERVER names another; under Xvfb when there is no display.
set -eu
. "$(dirname "$0")/scripts/env.sh"
nshl_setup src stubs/installer
nshl_server
case "${1:-}" in --state-check|--ps-check|--selftest) ;; *) nshl_display ;; esac
set +e
mono "$EXE" "$@"
