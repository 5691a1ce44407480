#!/usr/bin/env bash
# Stand-in for LanteMex's release server (https://updates.example/codes/latest.txt) and for the
# publisher's signing key, which can't be had here. Told a program file, a version and a note, it
# makes a release folder with its own RSA key (made once, kept there), the program file and
# latest.txt signed the way Updater.Read checks it; prints the LANTEMEX_UPDATE_URL and
# LANTEMEX_UPDATE_KEY to start LanteMex with (beside LANTEMEX_TEST_ROOT); and serves the
# release on 127.0.0.1 until stopped.
#   usage: serve.sh PROGRAM.exe VERSION NOTE [PORT]   (folder: $RELEASE_DIR, else out/release)
set -euo pipefail
[ $# -ge 3 ] || { echo "usage: $0 PROGRAM.exe VERSION NOTE [PORT]" >&2; exit 2; }
program=$1 version=$2 note=$3 port=${4:-8765}
dir=${RELEASE_DIR:-$(cd "$(dirname "$0")/../.." && pwd)/out/release}
mkdir -p "$dir/site"
[ -f "$dir/key.pem" ] || openssl genrsa -out "$dir/key.pem" 2048 2>/dev/null

# The served files; the key stays outside them.
name=$(basename "$program")
cp "$program" "$dir/site/$name"
size=$(stat -c %s "$dir/site/$name")
sha=$(sha256sum "$dir/site/$name" | cut -d' ' -f1)
printf 'QUAMEDOR-UPDATE 1\napp lantemex\nversion %s\ndate %s\nnote %s\nwindows %s %s %s\n' \
  "$version" "$(date -u +%Y-%m-%d)" "$note" "$name" "$size" "$sha" > "$dir/signed"
sig=$(openssl dgst -sha256 -sign "$dir/key.pem" "$dir/signed" | base64 -w0)
{ cat "$dir/signed"; printf 'sig %s\n' "$sig"; } > "$dir/site/latest.txt"
rm "$dir/signed"

# The public key as RSAParameters wants it: modulus and exponent, big-endian, in base64.
modulus=$(openssl rsa -in "$dir/key.pem" -noout -modulus | cut -d= -f2)
echo "LANTEMEX_UPDATE_URL=http://127.0.0.1:$port/latest.txt"
echo "LANTEMEX_UPDATE_KEY=$(python3 -c 'import base64, sys; print(base64.b64encode(bytes.fromhex(sys.argv[1])).decode())' "$modulus"),AQAB"
exec python3 -m http.server --bind 127.0.0.1 --directory "$dir/site" "$port"
