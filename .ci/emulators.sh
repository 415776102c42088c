#!/usr/bin/env bash
# Local storage emulators for the cloud tests, from the npm registry: azurite (Azure Blob storage)
# and s3rver (S3). Both listen on 127.0.0.1 only and keep their data in a temporary folder.
#   .ci/emulators.sh start   install (into .ci/emulators/, not committed) and start both
#   .ci/emulators.sh stop    stop the two processes this script started and remove their data
# Settings come from the environment (.ci/run sets them); the defaults below are used otherwise.
# start writes the variables the clients need to .ci/emulators/env (the tests read it when unset).
set -euo pipefail
cd "$(dirname "$0")/.."

DIR=$PWD/.ci/emulators
S3_PORT=${CYVELIO_S3_PORT:-4568}
AZURE_PORT=${CYVELIO_AZURE_PORT:-10000}
AZURE_ACCOUNT=${CYVELIO_AZURE_ACCOUNT:-cyvelio}
# Any base64 string is a valid account key for azurite.
AZURE_KEY=${CYVELIO_AZURE_KEY:-Y3l2ZWxpby1sb2NhbC1lbXVsYXRvci1rZXk=}

wait_port() {
    for _ in $(seq 1 60); do
        if (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; then return 0; fi
        sleep 0.5
    done
    echo "emulators: nothing listens on 127.0.0.1:$1" >&2
    return 1
}

start() {
    mkdir -p "$DIR"
    if [ ! -x "$DIR/node_modules/.bin/azurite-blob" ] || [ ! -x "$DIR/node_modules/.bin/s3rver" ]; then
        npm install --prefix "$DIR" --no-audit --no-fund --loglevel=error azurite@3.37.0 s3rver@3.7.1
    fi
    local data
    data=$(mktemp -d)
    echo "$data" > "$DIR/data.path"
    mkdir -p "$data/s3" "$data/azure"

    nohup "$DIR/node_modules/.bin/s3rver" -d "$data/s3" -a 127.0.0.1 -p "$S3_PORT" --silent \
        > "$data/s3rver.log" 2>&1 &
    echo $! > "$DIR/s3rver.pid"

    (cd "$data/azure" && AZURITE_ACCOUNTS="$AZURE_ACCOUNT:$AZURE_KEY" exec nohup "$DIR/node_modules/.bin/azurite-blob" \
        --blobHost 127.0.0.1 --blobPort "$AZURE_PORT" --loose --skipApiVersionCheck \
        --inMemoryPersistence --disableTelemetry --silent \
        > "$data/azurite.log" 2>&1) &
    echo $! > "$DIR/azurite.pid"

    wait_port "$S3_PORT"
    wait_port "$AZURE_PORT"
    # s3rver's own keys.
    printf '%s\n' "AWS_ENDPOINT_URL_S3=http://127.0.0.1:$S3_PORT" CYVELIO_S3_ACCESS_KEY=S3RVER CYVELIO_S3_SECRET_KEY=S3RVER \
        "CYVELIO_AZURE_ACCOUNT=$AZURE_ACCOUNT" "CYVELIO_AZURE_KEY=$AZURE_KEY" \
        "CYVELIO_AZURE_BLOB_ENDPOINT=http://127.0.0.1:$AZURE_PORT/$AZURE_ACCOUNT" > "$DIR/env"
    echo "emulators: s3rver on 127.0.0.1:$S3_PORT, azurite-blob on 127.0.0.1:$AZURE_PORT"
}

stop() {
    for name in s3rver azurite; do
        if [ -f "$DIR/$name.pid" ]; then
            pid=$(cat "$DIR/$name.pid")
            kill "$pid" 2>/dev/null || true
            for _ in $(seq 1 20); do kill -0 "$pid" 2>/dev/null || break; sleep 0.25; done
            rm -f "$DIR/$name.pid"
        fi
    done
    if [ -f "$DIR/data.path" ]; then
        rm -rf "$(cat "$DIR/data.path")"
        rm -f "$DIR/data.path"
    fi
    rm -f "$DIR/env"
}

case "${1:-}" in
    start) start ;;
    stop) stop ;;
    *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
