#!/usr/bin/env bash
# Stand-in for the portal's cash-register certificate (a playground-like .p12 with its password),
# for trying the wizard and the example; not a real certificate.
# Usage: certifikat-playground.sh [EIC (default CZ00000019)] [folder (default .)]
set -euo pipefail
EIC="${1:-CZ00000019}"
CIL="${2:-.}"
T="$(mktemp -d)"
trap 'rm -rf "$T"' EXIT

openssl req -x509 -newkey rsa:2048 -nodes -days 365 -keyout "$T/ca.key" -out "$T/ca.crt" \
  -subj "/O=Stand-in/CN=EET Playground CA (stand-in)" 2>/dev/null
openssl req -new -newkey rsa:2048 -nodes -keyout "$T/leaf.key" -out "$T/leaf.csr" -subj "/CN=$EIC" 2>/dev/null
printf 'basicConstraints=critical,CA:FALSE\nkeyUsage=critical,digitalSignature\n' > "$T/leaf.ext"
openssl x509 -req -in "$T/leaf.csr" -CA "$T/ca.crt" -CAkey "$T/ca.key" -set_serial "0x$(openssl rand -hex 8)" \
  -days 365 -extfile "$T/leaf.ext" -out "$T/leaf.crt" 2>/dev/null

HESLO="$(openssl rand -hex 8)"
mkdir -p "$CIL"
P12="$(cd "$CIL" && pwd)/pokladni-certifikat.p12"
openssl pkcs12 -export -inkey "$T/leaf.key" -in "$T/leaf.crt" -certfile "$T/ca.crt" -out "$P12" \
  -passout "pass:$HESLO" -certpbe AES-256-CBC -keypbe AES-256-CBC -macalg sha256
echo "certifikát: $P12"
echo "heslo: $HESLO"
