#!/usr/bin/env bash
# Starts the launcher as a player does, against the stand-ins of stubs/: builds the launcher, the
# stand-in portal (with its relay and game server) and the stand-in game client, assembles a small
# release in run/release, starts the portal on http://127.0.0.1:8080/ and then the launcher under
# Mono, with a state folder and a game folder of its own under run/. The game folder is prepared
# with an rfclient.ini that points the game server at this machine (and an _update folder, so that
# the launcher takes it for a game folder). Extra arguments go to the launcher.
set -euo pipefail
cd "$(dirname "$0")"
for p in src stubs/Portal stubs/RFClient; do dotnet build "$p" -nologo -v q; done
rel=run/release
rm -rf "$rel" && mkdir -p "$rel/files/RFClient_Data" "$rel/groups/hd_chars/RFClient_Data/hd" run/state run/game/_update
echo 1.0.0 > "$rel/version.txt"
cp stubs/RFClient/bin/Debug/net48/RFClient.exe "$rel/files/"
head -c 3000000 < <(yes 'RF Unity game data') > "$rel/files/RFClient_Data/data.bin"
head -c 200000 /dev/zero > "$rel/groups/hd_chars/RFClient_Data/hd/chars.bin"
[ -f run/game/rfclient.ini ] || printf 'host = 127.0.0.1\r\nport = 10001\r\n' > run/game/rfclient.ini
dotnet stubs/Portal/bin/Debug/net10.0/Portal.dll --release "$rel" --data run/portal-data > run/portal.log 2>&1 &
portal=$!
trap 'kill $portal' EXIT
until grep -q '^ready' run/portal.log; do kill -0 $portal; sleep 0.2; done
mono src/bin/Debug/net48/AldaRio.exe --rfu-state run/state --rfu-dir run/game --portal http://127.0.0.1:8080/ "$@"
