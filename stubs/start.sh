#!/usr/bin/env bash
# The README's start command: builds, starts the video site's stand-in (stubs/VideoSite) on
# 127.0.0.1:$PORT, then the program with http_proxy pointing at it, and stops the stand-in by its
# id when the program ends. PORT (default 8123) and RATE (bytes a second) may be set.
set -e
cd "$(dirname "$0")/.."
dotnet build YoutubeNet.slnx -nologo -v q >/dev/null
PORT=${PORT:-8123}
mono stubs/VideoSite/bin/Debug/net48/VideoSite.exe --port "$PORT" ${RATE:+--rate "$RATE"} &
site=$!
trap 'kill $site' EXIT
until (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; do sleep 0.2; done
http_proxy=http://127.0.0.1:$PORT MONO_IOMAP=all mono src/bin/Debug/net48/YoutubeNet.exe
