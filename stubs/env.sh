#!/bin/sh
# Sets what the stand-ins need, then runs the command given:
#   MONO_IOMAP         lets Mono take the Windows paths that DvbLinkConfig builds
#   MONO_REGISTRY_PATH where Mono keeps HKLM (DvbLink/register.sh writes DVBLink's keys there)
#   WMC_STORE_FILE     the starting content of the Media Center guide store
#   DVBLINK_DATA_FILE  the tuners and channels of the DVBLink server
stubs=$(cd "$(dirname "$0")" && pwd)
export MONO_IOMAP=all
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$stubs/../.registry}"
export WMC_STORE_FILE="${WMC_STORE_FILE:-$stubs/MediaCenter/store.xml}"
export DVBLINK_DATA_FILE="${DVBLINK_DATA_FILE:-$stubs/DvbLink/dvblink.txt}"
exec "$@"
