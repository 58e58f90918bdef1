#!/usr/bin/env bash
# Startet TalnoTor auf dieser Maschine (Mono, auf $DISPLAY, sonst unter xvfb-run) mit den
# Stand-ins aus stubs/. Daten und Karte liegen, wenn nicht anders gesetzt, in daten/ und karte/.
set -euo pipefail
cd "$(dirname "$0")"
export TALNOTOR_DATEN=${TALNOTOR_DATEN:-$PWD/daten}
export TALNOTOR_KARTE=${TALNOTOR_KARTE:-$PWD/karte}
[ -f "$TALNOTOR_KARTE/zertifikat.der" ] || stubs/Signaturkarte/neue-karte "$TALNOTOR_KARTE"
dotnet build src -nologo -v q
$([ -n "${DISPLAY:-}" ] || echo xvfb-run -a) mono src/bin/Debug/net48/TalnoTor.exe
