#!/usr/bin/env bash
# Starts the launcher here as its users start it: the installed copy in the home folder, or the
# built one when nothing is installed yet, against the stand-in update server, which publishes
# the stand-in game and the built launcher. Arguments pass on to the launcher:
#   ./start.sh    ./start.sh --uninstall    ./start.sh --shot Downloading x.png
# BOMBCLASH_HOME is the home folder (default ~/BombClash), BOMBCLASH_PORT the server's port.
set -e
# With no display, the whole run goes under Xvfb, so a launcher that restarts itself keeps it.
[ -n "$DISPLAY" ] || exec xvfb-run -a -s "-screen 0 1280x800x24" "$0" "$@"
. "$(dirname "$0")/stubs/env.sh"
home=${BOMBCLASH_HOME:-$HOME/BombClash}

# The sample game folder: the stand-in game as its exe and blank engine files (Updater.KeyFiles),
# GameAssembly.dll of random bytes, large enough that the download shows its progress.
game=$stubs/bin/game
if [ ! -d "$game" ]; then
    mkdir -p "$game/BombGame_Data/il2cpp_data/Metadata"
    head -c 24M /dev/urandom >"$game/GameAssembly.dll"
    head -c 1M /dev/zero >"$game/UnityPlayer.dll"
    head -c 64K /dev/zero >"$game/BombGame_Data/il2cpp_data/Metadata/global-metadata.dat"
fi
cp "$stubs/bin/BombGame.exe" "$game/"

log=$stubs/bin/updateserver.log
rm -f "$log"
mono "$server" "${BOMBCLASH_PORT:-8750}" "$game" "$launcher" "$(date +%s)" 1.0.0 \
    "Bản chạy thử trên máy chủ thay thế" BombGame.exe >"$log" 2>&1 &
server_pid=$!
trap 'kill $server_pid 2>/dev/null' EXIT
until grep -qs '^listening' "$log"; do
    kill -0 $server_pid 2>/dev/null || { cat "$log"; exit 1; }
    sleep 0.2
done

exe=$home/BombClash.exe
[ -f "$exe" ] || exe=$launcher
mono "$exe" --dir "$home" "$@"
# A launcher that replaced itself goes on in a new process; the server stays up for it.
while pgrep -f "$home/BombClash.exe" >/dev/null; do sleep 1; done
