#!/usr/bin/env bash
# Lets the service reach the Azure stand-ins of stubs/StandIn on this machine (run as root):
# makes a local CA and a server certificate for management.azure.com, login.microsoftonline.com,
# localhost and 127.0.0.1 in the folder given (default: .tls at the repository root), writes
# bundle.crt (the system's CAs plus this CA: start the service with SSL_CERT_FILE=<folder>/bundle.crt),
# and adds "127.0.0.1 management.azure.com login.microsoftonline.com" to /etc/hosts when missing.
# Files already made are kept.
set -e
dir="${1:-$(cd "$(dirname "$0")/.." && pwd)/.tls}"
mkdir -p "$dir"
cd "$dir"
if [ ! -f server.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=StandIn Local CA" \
        -keyout ca.key -out ca.crt 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=management.azure.com" \
        -keyout server.key -out server.csr 2>/dev/null
    printf 'subjectAltName=DNS:management.azure.com,DNS:login.microsoftonline.com,DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > server.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 \
        -extfile server.ext -out server.crt 2>/dev/null
fi
cat /etc/ssl/certs/ca-certificates.crt ca.crt > bundle.crt
if ! grep -q "^127.0.0.1 management.azure.com login.microsoftonline.com$" /etc/hosts; then
    echo "127.0.0.1 management.azure.com login.microsoftonline.com" >> /etc/hosts
fi
echo "$dir"
