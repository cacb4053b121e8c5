#!/usr/bin/env bash
# Builds the program, starts the local stand-in server (translation API and update files) in the
# background, points the settings at it and runs the program under Mono; the server stops when the
# program exits.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build TelegramClient.sln -nologo -v:q -clp:ErrorsOnly

port="${STANDIN_PORT:-18080}"
mkdir -p updates
mono stubs/StandInServer/bin/Debug/net48/StandInServer.exe "$port" updates &
server=$!
trap 'kill $server 2>/dev/null' EXIT

export TELEGRAMCLIENT_TRANSLATION_ENDPOINT="http://127.0.0.1:$port"
export TELEGRAMCLIENT_UPDATE_URL="http://127.0.0.1:$port/update/update.json"
# explorer.exe (document folders) resolves to the stand-in in stubs/bin
export PATH="$PWD/stubs/bin:$PATH"
export MONO_IOMAP=all
# the Windows fonts the forms name resolve to the CJK font installed here (stubs/fonts.conf)
export FONTCONFIG_FILE="$PWD/stubs/fonts.conf"

mono src/bin/Debug/net48/TelegramClient.exe
