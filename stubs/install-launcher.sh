#!/usr/bin/env bash
# Stands in for the launcher's installer: lays out an installed launcher in DIR.
#   DIR/Alsanor     the self-updater (the stubs/Services build output, apphost renamed)
#   DIR/runtime/    the engine stand-in host in export form, the launcher's resources,
#                   Alsanor.Bootstrap and launcher-config.json
# usage: install-launcher.sh DIR ENDPOINT [BUILD [VERSION [REVISION]]]
#   BUILD defaults to 1, VERSION to 0.9.BUILD, REVISION (40 hex) to the SHA-1 of "launcher BUILD".
set -euo pipefail
[ $# -ge 2 ] || { echo "usage: $0 DIR ENDPOINT [BUILD [VERSION [REVISION]]]" >&2; exit 2; }
root=$(cd "$(dirname "$0")/.." && pwd)
dir=$1 endpoint=$2 build=${3:-1} version=${4:-0.9.${3:-1}}
revision=${5:-$(printf 'launcher %s' "$build" | sha1sum | cut -c1-40)}
for built in stubs/Services stubs/Godot src/Bootstrap; do
  [ -d "$root/$built/bin/Debug/net10.0" ] || { echo "build $built first" >&2; exit 1; }
done
mkdir -p "$dir/runtime"
cp -r "$root/stubs/Services/bin/Debug/net10.0/." "$dir/"
cp "$dir/alsanor-stubs" "$dir/Alsanor"
cp -r "$root/stubs/Godot/bin/Debug/net10.0/." "$root/src/Bootstrap/bin/Debug/net10.0/." "$dir/runtime/"
cp -r "$root/src/project.godot" "$root/src/UI" "$root/src/Assets" "$dir/runtime/"
python3 - "$dir/runtime/launcher-config.json" "$endpoint" "$build" "$version" "$revision" <<'PY'
import json, sys
path, endpoint, build, version, revision = sys.argv[1:]
json.dump({"releaseEndpoint": endpoint, "displayVersion": version, "buildSequence": int(build),
           "sourceRevision": revision}, open(path, "w"), indent=1)
PY
echo "installed launcher build $build in $dir"
