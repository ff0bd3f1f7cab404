#!/bin/sh
# Starts the example host: builds it, registers the DVBLink stand-in for its output folder,
# then runs it under Xvfb (the add-in pumps Windows Forms events, which need a display).
set -e
cd "$(dirname "$0")/../.."
dotnet build stubs/Host
out=stubs/Host/bin/Debug/net48
exec stubs/env.sh sh -c "stubs/DvbLink/register.sh $out && exec xvfb-run -a mono $out/MediaCenterHost.exe"
