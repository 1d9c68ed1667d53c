#!/usr/bin/env bash
# Starts the stand-ins, as root: the ZALTEREL cloud (cloud/) at https://companion-cloud.example,
# served on 127.0.0.1:443 with a CA of our own that the system and Mono trust, and the browser
# (browser), made reachable for Mono's Process.Start(url) as run/bin/https:/companion-cloud.example/app.html.
# Put run/bin on PATH for the Companion. Everything it makes stays in run/, out of git.
set -euo pipefail
cd "$(dirname "$0")"
run="$PWD/run"
mkdir -p "$run/bin/https:/companion-cloud.example" "$run/data/packages"
ln -sfn "$PWD/browser" "$run/bin/https:/companion-cloud.example/app.html"

if [ ! -f "$run/server.crt" ]; then
  # A name of its own, since Mono keeps one trusted CA per name.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ZALTEREL stand-in CA $(date +%s%N)" \
    -keyout "$run/ca.key" -out "$run/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=companion-cloud.example" \
    -keyout "$run/server.key" -out "$run/server.csr" 2>/dev/null
  openssl x509 -req -in "$run/server.csr" -CA "$run/ca.crt" -CAkey "$run/ca.key" -CAcreateserial -days 825 \
    -extfile <(printf 'subjectAltName=DNS:companion-cloud.example\nextendedKeyUsage=serverAuth\n') \
    -out "$run/server.crt" 2>/dev/null
fi

trusted="/usr/local/share/ca-certificates/zalterel-stand-in-$(cksum < "$run/ca.crt" | cut -d' ' -f1).crt"
if [ ! -f "$trusted" ]; then
  cp "$run/ca.crt" "$trusted"
  update-ca-certificates > /dev/null
fi

grep -q " companion-cloud.example" /etc/hosts || echo "127.0.0.1 companion-cloud.example" >> /etc/hosts

answers() { curl -sf -o /dev/null https://companion-cloud.example/api/addon/manifest; }

if ! answers; then
  dotnet build cloud -v q -o "$run/cloud" > "$run/build.log" || { cat "$run/build.log"; exit 1; }
  Kestrel__Certificates__Default__Path="$run/server.crt" Kestrel__Certificates__Default__KeyPath="$run/server.key" \
    nohup dotnet "$run/cloud/ZALTEREL.CloudStub.dll" --urls https://127.0.0.1:443 --data "$run/data" \
    > "$run/cloud.log" 2>&1 &

  for _ in $(seq 60); do answers && break; sleep 1; done
  answers || { cat "$run/cloud.log"; exit 1; }
fi

echo "Cloud stand-in: https://companion-cloud.example (packages in $run/data/packages)"
