#!/usr/bin/env bash
# Stand-in server setup: a local CA and a certificate for localhost and the update/crash host names, trusted by this
# machine, and those names mapped to 127.0.0.1. Run as root. The files go to stubs/Server/certs (not in git).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
certs="$here/certs"
names=(localhost download.updates.example updates.example)
mkdir -p "$certs"
cd "$certs"
if [ ! -f server.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=GalteVan stand-in CA $(echo "$here" | md5sum | cut -c1-8)" \
        -keyout ca.key -out ca.crt 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr 2>/dev/null
    san=$(printf 'DNS:%s,' "${names[@]}")
    printf 'subjectAltName=%sIP:127.0.0.1\nextendedKeyUsage=serverAuth\n' "$san" > server.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 3650 -extfile server.ext \
        -out server.crt 2>/dev/null
fi
# Named by the CA's hash (of its name, which holds the checkout's), so the CAs of several checkouts are trusted side by side.
cp ca.crt "/usr/local/share/ca-certificates/galtevan-stand-in-ca-$(openssl x509 -in ca.crt -noout -hash).crt"
update-ca-certificates >/dev/null 2>&1 || true
for name in "${names[@]:1}"; do
    awk -v n="$name" '$1 == "127.0.0.1" { for (i = 2; i <= NF; i++) if ($i == n) found = 1 } END { exit !found }' /etc/hosts \
        || echo "127.0.0.1 $name" >> /etc/hosts
done
echo "certificates in $certs; $(IFS=,; echo "${names[*]}") trusted and mapped to 127.0.0.1"
