#!/usr/bin/env bash
# Stand-in for the channel server: builds the stand-in program (StandIn.cs) as the channel's setup,
# writes latest.yml for it (sha512 computed from the file) and serves the folder on 127.0.0.1.
# Usage: bash stubs/channel.sh [PORT]
set -euo pipefail
port="${1:-8080}"
dir="$(mktemp -d)"
setup="Setup_1.0.0.exe"

mcs -nologo -out:"$dir/$setup" "$(dirname "$0")/StandIn.cs"
sha512=$(python3 -c 'import base64, hashlib, sys; print(base64.b64encode(hashlib.sha512(open(sys.argv[1], "rb").read()).digest()).decode())' "$dir/$setup")

cat > "$dir/latest.yml" <<YML
version: 1.0.0
files:
  - url: $setup
    sha512: $sha512
path: $setup
sha512: $sha512
YML

echo "Kanal: http://127.0.0.1:$port/ (Ordner $dir)"
exec python3 -m http.server --bind 127.0.0.1 "$port" --directory "$dir"
