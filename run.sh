#!/usr/bin/env bash
# Builds, starts the stand-in server (stubs/StandInServer) with stubs/data.json on 127.0.0.1:18620,
# points http_proxy at it, runs the trade client with config.json (or the settings file given)
# in the folder run/, and stops the server when the client ends.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Belmevel.slnx -v quiet -nologo
dotnet stubs/StandInServer/bin/Debug/net10.0/StandInServer.dll 18620 stubs/data.json &
server=$!
trap 'kill $server' EXIT
sleep 1
mkdir -p run
config=$(realpath "${1:-TradeClient/config.json}")
cd run
http_proxy=http://127.0.0.1:18620 dotnet ../TradeClient/bin/Debug/net10.0/Belmevel.TradeClient.dll "$config"
