#!/usr/bin/env bash
# Starts the launcher as a player does: builds it, then runs it under Mono with a state folder and
# a game folder of its own under run/. The game folder's rfclient.ini points the game server at
# this machine. Extra arguments go to the launcher.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src -nologo -v q
mkdir -p run/state run/game
[ -f run/game/rfclient.ini ] || printf 'host = 127.0.0.1\r\nport = 10001\r\n' > run/game/rfclient.ini
exec mono src/bin/Debug/net48/AldaRio.exe --rfu-state run/state --rfu-dir run/game --portal http://127.0.0.1:8080/ "$@"
