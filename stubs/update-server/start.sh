#!/usr/bin/env bash
# Stand-in update server: points it.updates.example at this machine, trusts a self-signed certificate for it and serves on 127.0.0.1:443 (as root).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=/var/lib/dordevia-update-server
mkdir -p "$state"
grep -q ' it.updates.example$' /etc/hosts || echo '127.0.0.1 it.updates.example' >> /etc/hosts
if [ ! -f "$state/server.pfx" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj /CN=it.updates.example -addext subjectAltName=DNS:it.updates.example \
    -keyout "$state/key.pem" -out "$state/cert.pem" 2>/dev/null
  openssl pkcs12 -export -inkey "$state/key.pem" -in "$state/cert.pem" -out "$state/server.pfx" -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
  cp "$state/cert.pem" /usr/local/share/ca-certificates/it-updates-example.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi
dotnet build "$here/update-server.csproj" -nologo -v q
exec mono "$here/bin/Debug/net48/update-server.exe" "$state/server.pfx" "${1:-$here/data.json}" 127.0.0.1:443
