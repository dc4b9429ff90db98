#!/usr/bin/env bash
# Installs what the game, its content build and its tests need on a Debian machine (run as root).
set -e
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
apt-get update -q
apt-get install -y -q libsdl2-2.0-0 libopenal1 libopenal-dev libgl1-mesa-dri xvfb xauth \
	libfreeimage-dev libfreetype-dev fontconfig fonts-dejavu-core ffmpeg libassimp5
dotnet tool restore
# MGCB runs ffmpeg/ffprobe under these names
ln -sf "$(command -v ffmpeg)" /usr/local/bin/mgcb-ffmpeg
ln -sf "$(command -v ffprobe)" /usr/local/bin/mgcb-ffprobe
# The tool's own libassimp needs a newer glibc: put Debian's beside mgcb.dll
for dir in ~/.nuget/packages/dotnet-mgcb/*/tools/*/any; do
	ln -sf "$(ls /usr/lib/*-linux-gnu/libassimp.so.5 | head -n 1)" "$dir/libassimp.so"
done
