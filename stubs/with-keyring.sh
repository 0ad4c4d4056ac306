#!/usr/bin/env bash
# Runs a command inside a D-Bus session with an unlocked gnome-keyring, where the MSAL token cache
# of LMS_framework lives on Linux. Usage: bash stubs/with-keyring.sh <command> [args...]
exec dbus-run-session -- bash -c 'eval "$(printf %s program-keyring | gnome-keyring-daemon --unlock --components=secrets)"; exec "$@"' keyring "$@" 2> >(grep -v -e dbus-daemon -e gcr-prompter -e "cannot open display" -e '^$' >&2)
