#!/usr/bin/env bash
# Builds the updater, serves a releases folder of its own through stubs/github.py and runs the built program in fresh working folders.
set -u
cd "$(dirname "$0")/.."
dotnet build src -c Release -v q -nologo || exit 1
APP=$PWD/src/bin/Release/net10.0/EmoCheckUpdater
T=$(mktemp -d)
cp -a stubs/releases "$T/releases" && touch -d 2020-01-01 "$T/releases/v2.4.0"
PORT=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 stubs/github.py "$PORT" "$T/releases" 2>/dev/null & SERVER=$!
trap 'kill $SERVER; rm -rf "$T"' EXIT
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null && break; sleep 0.1; done
URL=http://127.0.0.1:$PORT
pass=0 fail=0
ok() { if "$@"; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL: $name: $*"; fi; }
logged() { grep -qF -- "$1" "$W/emocheckupdater.log"; }
folder() { W=$(mktemp -d -p "$T"); install -m 755 /dev/null "$W/emocheck.exe"; }
local_emocheck() { printf '#!/bin/sh\nsleep %s\necho local "$@" >> emocheck_report.txt\n' "$1" > "$W/emocheck.exe"; echo '{"CurrentTagName":"v2.4.0"}' > "$W/updateinfo.json"; }
release() { mkdir "$T/releases/$1"; for a in "${@:3}"; do cp -p stubs/releases/v2.4.0/emocheck_v2.4.0_$a.exe "$T/releases/$1/emocheck_$1_$a.exe"; done; touch -d "$2" "$T/releases/$1"; }
run() { (cd "$W" && PROCESSOR_ARCHITECTURE=$ARCH EMOCHECK_API_URL=${API:-$URL/repos/JPCERTCC/EmoCheck/releases/latest} "$APP" "$@"); rc=$?; }

name="new release"; folder; ARCH=AMD64 run /quiet /json /output "my dir"
ok [ $rc = 0 ]
ok logged "Downloaded the latest version of EmoCheck. ($URL/download/v2.4.0/emocheck_v2.4.0_x64.exe)"
ok cmp -s "$W/emocheck.exe" stubs/releases/v2.4.0/emocheck_v2.4.0_x64.exe
ok [ "$(cat "$W/updateinfo.json")" = '{"CurrentTagName":"v2.4.0"}' ]
ok [ "$(cat "$W/emocheck_report.txt")" = "x64 [/quiet][/json][/output][my dir] nice=19" ]
ok logged "EmoCheckUpdater has completed."
NEW=$W

name="x86 takes the x86 build"; folder; ARCH=x86 run
ok [ $rc = 0 ]
ok [ "$(cat "$W/emocheck_report.txt")" = "x86 [] nice=19" ]

name="unchanged tag"; folder; local_emocheck 1; ARCH=AMD64 run /a
ok [ $rc = 0 ]
ok [ "$(cat "$W/emocheck_report.txt")" = "local /a" ]
ok [ "$(grep -c Downloaded "$W/emocheckupdater.log")" = 0 ]

name="one instance"; folder; local_emocheck 3; (ARCH=AMD64 run) & FIRST=$!
for i in $(seq 100); do [ -f "$W/emocheckupdater.log" ] && logged "EmoCheck has started." && break; sleep 0.1; done
ARCH=AMD64 run
ok [ $rc = 255 ]
ok logged "EmoCheckUpdater is already running."
wait $FIRST
ok [ "$(cat "$W/emocheck_report.txt")" = "local" ]

name="unsupported processor"; folder; ARCH=ARM64 run
ok [ $rc = 255 ]
ok logged "Unsupported processor architecture."

name="newer release"; W=$NEW; release v2.5.0 2021-01-01 x64; ARCH=AMD64 run
ok [ $rc = 0 ]
ok logged "Downloaded the latest version of EmoCheck. ($URL/download/v2.5.0/emocheck_v2.5.0_x64.exe)"
ok [ "$(cat "$W/updateinfo.json")" = '{"CurrentTagName":"v2.5.0"}' ]

name="failures: updateinfo.json holding null"; folder; echo null > "$W/updateinfo.json"; ARCH=AMD64 run
ok [ $rc = 255 ]
ok logged "'updateinfo.json' is invalid data structure."
name="failures: no assets"; folder; release v3.0.0 2022-01-01; ARCH=AMD64 run
ok [ $rc = 255 ]
ok logged "Failed to get the tag information of EmoCheck."
name="failures: no asset for this processor"; folder; release v4.0.0 2023-01-01 x86; ARCH=AMD64 run
ok [ $rc = 255 ]
ok logged "Failed to get EmoCheck download URL."
name="failures: 404"; folder; API=$URL/repos/JPCERTCC/EmoCheck/releases/none ARCH=AMD64 run
ok [ $rc = 255 ]
ok logged "An unexpected error has occurred. (One or more errors occurred. (Response status code does not indicate success: 404 (Not Found).))"

echo "$pass passed, $fail failed"
[ $fail = 0 ]
