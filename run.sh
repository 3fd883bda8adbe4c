#!/usr/bin/env bash
# Builds Valberio and the stand-in music service (stubs/FenredorService), starts the service, then
# the program at its design size (Xresources); the service ends when the program exits. Needs
# DISPLAY (xvfb-run -a ./run.sh).
set -e
cd "$(dirname "$0")"
dotnet build Valberio.sln -nologo -v q
mono stubs/FenredorService/bin/Debug/net48/FenredorService.exe &
service=$!
trap 'kill $service' EXIT
xenvironment="$PWD/Xresources"
cd Valberio/bin/Debug/net48
XENVIRONMENT="$xenvironment" mono Valberio.exe
