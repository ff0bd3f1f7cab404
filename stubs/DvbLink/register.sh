#!/bin/sh
# Stand-in for the registry keys a DVBLink installation writes, in Mono's
# file registry (HKLM\SOFTWARE\DVBLogic\DVBLink2 under $MONO_REGISTRY_PATH):
#   Install Path = <install-dir> (the folder holding MCConfigProvider.dll)
#   Sinks\<device> with SAT Name, for every tuner in $DVBLINK_DATA_FILE
#   Sources\source<n>\Sinks\<device>, for the alive tuners only
# Usage: MONO_REGISTRY_PATH=<dir> DVBLINK_DATA_FILE=<file> register.sh <install-dir>
# Run it again to start anew: it removes what it wrote before.
set -e
[ -n "$1" ] && [ -n "$MONO_REGISTRY_PATH" ] && [ -r "$DVBLINK_DATA_FILE" ] || {
    echo "usage: MONO_REGISTRY_PATH=<dir> DVBLINK_DATA_FILE=<file> $0 <install-dir>" >&2; exit 1; }
root="$MONO_REGISTRY_PATH/LocalMachine/software/dvblogic/dvblink2"
value() { # <key dir> <name> <string>
    mkdir -p "$1"
    v=$(printf '%s' "$3" | sed 's/&/\&amp;/g; s/</\&lt;/g; s/>/\&gt;/g')
    printf '<values>\n<value name="%s"\ntype="string">%s</value>\n</values>\n' "$2" "$v" > "$1/values.xml"
}
rm -rf "$root"
value "$root" "Install Path" "$(realpath -m "$1")"
n=0
while IFS='|' read -r kind name sat alive rest || [ -n "$kind" ]; do
    [ "$kind" = tuner ] || continue
    dev=$(printf '%s' "$name" | tr '[:upper:]' '[:lower:]')
    value "$root/sinks/$dev" "SAT Name" "$sat"
    if [ "$alive" = 1 ]; then
        n=$((n + 1))
        mkdir -p "$root/sources/source$n/sinks/$dev"
    fi
done < "$DVBLINK_DATA_FILE"
