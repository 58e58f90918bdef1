#!/usr/bin/env bash
# Startet TalnoTor auf dieser Maschine (Mono, auf $DISPLAY, sonst unter xvfb-run) mit den
# Stand-ins aus stubs/: dem Selvoto-Server im Hintergrund und einer Signaturkarte. Daten, Karte und
# Downloads liegen, wenn nicht anders gesetzt, in daten/, karte/ und downloads/.
set -euo pipefail
cd "$(dirname "$0")"
export TALNOTOR_DATEN=${TALNOTOR_DATEN:-$PWD/daten}
export TALNOTOR_KARTE=${TALNOTOR_KARTE:-$PWD/karte}
port=${SELVOTO_PORT:-5080}
dotnet build stubs/Selvoto -nologo -v q
dotnet build src -nologo -v q
dotnet stubs/Selvoto/bin/Debug/net10.0/Selvoto.dll --port "$port" --token "${SELVOTO_TOKEN:-inhaber}" \
    --downloads "${SELVOTO_DOWNLOADS:-$PWD/downloads}" &
server=$!
trap 'kill $server' EXIT
[ -f "$TALNOTOR_KARTE/zertifikat.der" ] || stubs/Signaturkarte/neue-karte "$TALNOTOR_KARTE"
mkdir -p "$TALNOTOR_DATEN"
[ -f "$TALNOTOR_DATEN/einstellungen.json" ] || printf '{"Server":"http://localhost:%s"}\n' "$port" > "$TALNOTOR_DATEN/einstellungen.json"
$([ -n "${DISPLAY:-}" ] || echo xvfb-run -a) mono src/bin/Debug/net48/TalnoTor.exe
