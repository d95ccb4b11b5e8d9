#!/usr/bin/env bash
# ./launcher.sh start [arguments]: builds if needed, starts the stand-in services and runs the launcher (example/).
# ./launcher.sh test: builds everything and runs all tests against the same services.
# Installs Mono and the services' node packages when they are missing; stops the services on exit.
set -euo pipefail
cd "$(dirname "$0")"
here=$(pwd)

command -v mcs >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel >/dev/null; }
[ -d stubs/services/node_modules ] || npm ci --prefix stubs/services --no-audit --no-fund >/dev/null

export DYNAMO_PORT=${DYNAMO_PORT:-4567} CDN_PORT=${CDN_PORT:-4568}
export AWS_ENDPOINT_URL_DYNAMODB=http://127.0.0.1:$DYNAMO_PORT CDN=http://127.0.0.1:$CDN_PORT
export PATH=$here/stubs/bin:$PATH

log=$(mktemp)
node stubs/services/services.js > "$log" 2>&1 &
services=$!
trap 'kill $services 2>/dev/null; rm -f "$log"' EXIT
until grep -q "services: ready" "$log"; do
    kill -0 $services 2>/dev/null || { cat "$log"; exit 1; }
    sleep 0.2
done

case "${1:-start}" in
    start)
        shift || true
        dotnet build example -nologo -v q
        mono example/bin/Debug/net48/RealityLauncher.Example.exe -versionURI "$CDN/Launcher/Mac/RealityLauncher.version" \
            -newsURI "$CDN/Launcher/WhatsNewImages/DWWA_Production_Placeholder.png" -ptrNewsURI "$CDN/Launcher/WhatsNewImages/DWWA_PTR_Placeholder.png" "$@" ;;
    test)
        shift
        dotnet test tests -nologo "$@" ;;
esac
