#!/usr/bin/env bash
# Starts the stand-ins (see README): maps the hosts the code names to this machine, makes and trusts
# the stand-ins' certificate, then starts nats-server (port 4444), Azurite (blob storage, port
# 10000) and the stand-in web server in the background, whose process id goes to standin.pid.
# STANDIN_DIR (default /tmp/standin) is its working folder: files/ is served, records/ is written.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
dir=${STANDIN_DIR:-/tmp/standin}
mkdir -p "$dir"

for host in login.vendor.example dev.login.vendor.example ping.vendor.example mpdis.vendor.example \
            www.vendoronline.example ecm.example broker.example batch.example; do
  grep -q "[[:space:]]$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done

if [ ! -f "$dir/standin.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,DNS:login.vendor.example,DNS:dev.login.vendor.example,DNS:ping.vendor.example,IP:127.0.0.1" \
    -keyout "$dir/standin.key" -out "$dir/standin.crt" 2>/dev/null
  cp "$dir/standin.crt" /usr/local/share/ca-certificates/standin.crt
  update-ca-certificates >/dev/null
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi

up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
if ! up 4444; then
  nohup nats-server -a 127.0.0.1 -p 4444 > "$dir/nats.log" 2>&1 &
fi
if ! up 10000; then
  mkdir -p "$dir/azurite"
  nohup azurite-blob --blobHost 127.0.0.1 --blobPort 10000 --location "$dir/azurite" --silent \
    --skipApiVersionCheck > "$dir/azurite.log" 2>&1 &
fi

# Stops only the stand-in this script started earlier (its id is kept in standin.pid).
pid=$(cat "$dir/standin.pid" 2>/dev/null || true)
if [ -n "$pid" ] && grep -qa StandIn.dll "/proc/$pid/cmdline" 2>/dev/null; then
  kill "$pid"
  while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
fi
dotnet build -nologo -v q "$root/stubs/StandIn/StandIn.csproj" >/dev/null
STANDIN_DIR="$dir" nohup dotnet "$root/stubs/StandIn/bin/Debug/net10.0/StandIn.dll" > "$dir/standin.log" 2>&1 &
echo $! > "$dir/standin.pid"
for port in 4444 10000 80 8443 443 1777 9000; do
  for _ in $(seq 60); do up "$port" && break; sleep 1; done
done
curl -sf https://localhost:8443/realms/VENDOR/.well-known/openid-configuration >/dev/null
echo "stand-ins ready (STANDIN_DIR=$dir)"
