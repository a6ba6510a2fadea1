#!/usr/bin/env bash
# Certificates for the e-catch service stand-in (run as root; safe to run twice):
# a test CA, the server certificate for localhost, and the client certificate
# CN=ClientByECatchCertificateCA; trusts the CA (update-ca-certificates, and cert-sync for Mono)
# and puts the client certificate with its key into Mono's machine My store.
set -euo pipefail
dir="${1:-$(cd "$(dirname "$0")" && pwd)/certs}"
mkdir -p "$dir"
cd "$dir"
if [ ! -f ca.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ECatch Test CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout ca.key -out ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile server.ext -out server.crt 2>/dev/null
  openssl pkcs12 -export -inkey server.key -in server.crt -passout pass:ecatch -out server.p12
  # Mono hands a stored key to its TLS with each field padded to full length, which is refused when
  # a field is shorter (a leading zero byte): draw the client key until none is.
  while :; do
    openssl genrsa -traditional -out client.key 2048 2>/dev/null
    lengths=$(openssl rsa -in client.key -traditional -outform DER 2>/dev/null | openssl asn1parse -inform DER | awk '/INTEGER/ { sub(/.* l= */, ""); printf "%s ", $1 }')
    set -- $lengths
    [ "$4" -ge 256 ] && [ "$5" -ge 128 ] && [ "$6" -ge 128 ] && [ "$7" -ge 128 ] && [ "$8" -ge 128 ] && [ "$9" -ge 128 ] && break
  done
  openssl req -new -key client.key -subj "/CN=ClientByECatchCertificateCA" -out client.csr
  printf 'extendedKeyUsage=clientAuth\n' > client.ext
  openssl x509 -req -in client.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile client.ext -out client.crt 2>/dev/null
  openssl pkcs12 -export -inkey client.key -in client.crt -passout pass:ecatch \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -out client.p12
fi
cp ca.crt /usr/local/share/ca-certificates/ecatch-test-ca.crt
update-ca-certificates >/dev/null
# The hook syncs Mono only when the file set changes, not when a new CA replaces an old one.
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
# Replace any client certificate left by an earlier run, then add this one with its key.
for hash in $(certmgr -list -c -m My 2>/dev/null | awk '/Subject Name:.*ClientByECatchCertificateCA/ { f = 1 } f && /Unique Hash:/ { print $3; f = 0 }'); do
  certmgr -del -c -m My "$hash" >/dev/null
done
certmgr -add -c -m My client.crt >/dev/null
certmgr -importKey -c -m -p ecatch My client.p12 >/dev/null
echo "certificates in $dir"
