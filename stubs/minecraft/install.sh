#!/bin/sh
# Builds the stand-in Forge 1.20.1 game and installs it as a version into a .minecraft folder,
# by default Mono's ApplicationData/.minecraft: sh install.sh [.minecraft folder]
set -e
here=$(cd "$(dirname "$0")" && pwd)
mc=${1:-${XDG_CONFIG_HOME:-$HOME/.config}/.minecraft}
version=1.20.1-forge-47.3.0
library=$mc/libraries/net/survivalproject/game/1.0
classes=$(mktemp -d)
javac -d "$classes" "$here/Game.java"
mkdir -p "$mc/versions/$version" "$library"
jar cf "$library/game-1.0.jar" -C "$classes" .
cp "$library/game-1.0.jar" "$mc/versions/$version/$version.jar"
cp "$here/$version.json" "$mc/versions/$version/"
rm -r "$classes"
