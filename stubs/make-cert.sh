#!/usr/bin/env bash
# Makes the certificate that the https stand-ins serve for 127.0.0.1 (stubs/.cert/standin.pfx)
# and has this machine and Mono trust it (the system CA store, then cert-sync). Needs root.
set -euo pipefail
dir="$(cd "$(dirname "$0")" && pwd)/.cert"
trusted=/usr/local/share/ca-certificates/pelsaro-standin.crt
if [ ! -f "$dir/standin.pfx" ]; then
  mkdir -p "$dir"
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost" -keyout "$dir/standin.key" -out "$dir/standin.crt" 2>/dev/null
  openssl pkcs12 -export -passout pass: -inkey "$dir/standin.key" -in "$dir/standin.crt" -out "$dir/standin.pfx"
fi
if ! cmp -s "$dir/standin.crt" "$trusted"; then
  cp "$dir/standin.crt" "$trusted"
  update-ca-certificates >/dev/null
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
