#!/usr/bin/env bash
# Derler, demo/srv altina ornek sunucu klasoru kurar, stand-in yama sunucusunu 127.0.0.1'de
# baslatir ve demo/app/Launcher.exe'yi PATCH_BASE ile ona yoneltip calistirir.
set -e
cd "$(dirname "$0")"
for p in src stubs/PatchServer stubs/Game; do dotnet build "$p" -nologo -v q >/dev/null; done
PORT=${PORT:-8642}
rm -rf demo
mkdir -p demo/app demo/srv/files/Game/Game_Data
cp src/bin/Debug/net48/Launcher.exe demo/app/
cp stubs/Game/bin/Debug/net48/Game.exe demo/srv/files/Game/
echo "ornek veri" > demo/srv/files/Game/Game_Data/level0
mono stubs/PatchServer/bin/Debug/net48/PatchServer.exe "$PORT" demo/srv "# game3=Game/Game.exe" &
SRV=$!
trap 'kill $SRV' EXIT
sleep 1
PATCH_BASE="http://127.0.0.1:$PORT/patch/win/" mono demo/app/Launcher.exe
ls -R demo/app
