#!/usr/bin/env bash
# Stands in for a certificate authority: makes a self-signed certificate for IP 127.0.0.1 (kept if
# DIR already holds one), writes DIR/cert.pem and DIR/key.pem, and puts the certificate into the
# system trust store (run as root). Idempotent.   usage: trust-certificate.sh DIR
set -eu
dir="${1:?usage: trust-certificate.sh DIR}"
mkdir -p "$dir"
if ! openssl x509 -in "$dir/cert.pem" -noout -checkend 86400 >/dev/null 2>&1 || [ ! -s "$dir/key.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1" -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
fi
install -m 644 "$dir/cert.pem" /usr/local/share/ca-certificates/alsanor-stub-127.0.0.1.crt
update-ca-certificates >/dev/null
