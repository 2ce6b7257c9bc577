#!/usr/bin/env bash
# The README's start: builds everything, makes a sample release from the game stand-in (once; `rm
# -rf run` starts over), serves it with the patch-server stand-in on port 18080, installs the
# launcher in run/install with a launcher.cfg pointing at that server on 127.0.0.1, and runs it
# with Mono on the display given as the first argument (default: $DISPLAY). The server stops when
# the launcher does.
set -euo pipefail
cd "$(dirname "$0")/.."
export DISPLAY="${1:-${DISPLAY:?give the X display, e.g. bash stubs/start.sh :1}}"
dotnet build Launcher.sln -v q -nologo
tool=stubs/PatchServer/bin/Debug/net48/PatchServer.exe
if [ ! -f run/server/live/manifest.json ]; then
  rm -rf run/game run/server
  mkdir -p run/game/Binaries run/game/Data run/server
  cp stubs/Game/bin/Debug/net48/valvoVex_Game.exe run/game/Binaries/
  echo "sample game data" > run/game/Data/readme.txt
  printf '[game]\nlanguage=en\n' > run/game/Data/game.ini
  # One large pack, so that the release cuts it into chunks.
  head -c 6000000 /dev/urandom > run/game/Data/world.pck
  mono "$tool" release run/game run/server 1.0 1 --game-exe Binaries/valvoVex_Game.exe --notes "Sample release"
  cp stubs/sample-news.json run/server/news.json
fi
mkdir -p run/install
cp -r src/bin/Debug/net48/. run/install/
printf 'url=http://127.0.0.1:18080/\nnews_url=http://127.0.0.1:18080/news.json\nhomepage=http://127.0.0.1:18080/\n' > run/install/launcher.cfg
mono "$tool" serve run/server 18080 </dev/null &
server=$!
trap 'kill $server' EXIT
sleep 1
cd run/install && mono Launcher.exe
