#!/usr/bin/env bash
# Setup for this machine and CI (as root, idempotent): Debian packages, test CA and the relay
# stand-in's certificate (certs/, git-ignored), the CA trusted system-wide, gateway.example -> 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")"

if ! dpkg -s mono-complete ca-certificates-mono xvfb xauth socat openssl >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete ca-certificates-mono xvfb xauth socat openssl >/dev/null
fi

mkdir -p certs
if [ ! -f certs/relay.pfx ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=RdpRelay Test CA" \
    -keyout certs/ca.key -out certs/ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=gateway.example" \
    -keyout certs/relay.key -out certs/relay.csr 2>/dev/null
  printf 'subjectAltName=DNS:gateway.example,DNS:localhost\nextendedKeyUsage=serverAuth\n' > certs/relay.ext
  openssl x509 -req -in certs/relay.csr -CA certs/ca.crt -CAkey certs/ca.key -CAcreateserial \
    -days 825 -extfile certs/relay.ext -out certs/relay.crt 2>/dev/null
  # Haslo zgodne z stubs/relay/relay.json.
  openssl pkcs12 -export -inkey certs/relay.key -in certs/relay.crt -out certs/relay.pfx -passout pass:rdprelay-dev
fi
cp certs/ca.crt /usr/local/share/ca-certificates/rdprelay-test-ca.crt
update-ca-certificates >/dev/null
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null

grep -q 'gateway\.example' /etc/hosts || echo '127.0.0.1 gateway.example' >> /etc/hosts
mkdir -p "$HOME/Desktop"
echo "setup: gotowe"
