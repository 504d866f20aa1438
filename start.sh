#!/usr/bin/env bash
# Runs Draderel against the stand-ins in stubs/ (for the local Ollama host and the paper-search
# API): builds them and the app, starts both stand-ins on 127.0.0.1, runs the app in the
# foreground with any extra arguments, and stops the stand-ins when the app exits.
set -euo pipefail
cd "$(dirname "$(readlink -f "${BASH_SOURCE[0]}")")"

export AVALONIA_TELEMETRY_OPTOUT=1
LLM_URL="http://127.0.0.1:11434"
PAPER_SEARCH_URL="http://127.0.0.1:8765"
APP_PROJECT="src/Draderel.Desktop/Draderel.Desktop.csproj"

dotnet build stubs/llm-server/llm-server.csproj
dotnet build stubs/paper-search/paper-search.csproj
dotnet build "$APP_PROJECT"

LOG_DIR="$(mktemp -d "${TMPDIR:-/tmp}/draderel-stubs.XXXXXX")"
PIDS=()
stop_stubs() {
    for pid in "${PIDS[@]}"; do
        kill "$pid" 2>/dev/null || true
    done
    for pid in "${PIDS[@]}"; do
        wait "$pid" 2>/dev/null || true
    done
}
trap stop_stubs EXIT
trap 'exit 130' INT
trap 'exit 143' TERM

# Starts a stand-in dll in the background and waits until its port answers.
start_stub() {
    local name="$1" dll="$2" url="$3"
    local port="${url##*:}"
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
        echo "start.sh: port $port is already taken; stop what runs there first" >&2
        exit 1
    fi
    dotnet "$dll" --urls "$url" >"$LOG_DIR/$name.log" 2>&1 &
    local pid=$!
    PIDS+=("$pid")
    for _ in $(seq 1 60); do
        if ! kill -0 "$pid" 2>/dev/null; then
            echo "start.sh: $name stopped at start (port $port taken?); see $LOG_DIR/$name.log" >&2
            cat "$LOG_DIR/$name.log" >&2
            exit 1
        fi
        if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
            echo "start.sh: $name answers on $url (log: $LOG_DIR/$name.log)"
            return 0
        fi
        sleep 0.5
    done
    echo "start.sh: $name did not answer on $url in time; see $LOG_DIR/$name.log" >&2
    exit 1
}

start_stub llm-server stubs/llm-server/bin/Debug/net10.0/llm-server.dll "$LLM_URL"
start_stub paper-search stubs/paper-search/bin/Debug/net10.0/paper-search.dll "$PAPER_SEARCH_URL"

export PATH="$PWD/stubs/llm-server/bin:$PATH"
export DRADEREL_LLM_URL="$LLM_URL"
export DRADEREL_S2_URL="$PAPER_SEARCH_URL/graph/v1"

status=0
dotnet run --no-build --project "$APP_PROJECT" -- "$@" || status=$?
exit "$status"
