#!/usr/bin/env bash
# Stand-in run of the collect service (001-005): builds the service and its stand-ins (cloud API, UDP push server,
# SQL Server, updater), writes the stand-in config into the service's build output (exe.config with the SQL stand-in's
# SqlClient registration and the cloud API's public key, Config/client.xml ConfigHost, kemaimsg/db.xml with two
# POS databases), starts the cloud API and UDP push stand-ins and then the service under mono-service.
# Ctrl+C stops them all. Environment: CLOUD_PORT (18080), UDP_PORT (18090; 0: no UDP server), CLOUD_DATA and
# UDP_DATA (the stand-ins' data folders; pushes: a line "upload_log ALL" etc. in $UDP_DATA/push.txt), CONFIGURATION (Debug).
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
cfg=${CONFIGURATION:-Debug}
port=${CLOUD_PORT:-18080}
udp=${UDP_PORT:-18090}
out="$root/001_vallanorcollectplugins/bin/$cfg/net48"
cloud="$root/stubs/CloudApiStandIn/bin/$cfg/net48"
sql="$root/stubs/SqlServerStandIn/bin/$cfg/net48"
data="${CLOUD_DATA:-$cloud/data}"
udpbin="$root/stubs/UdpPushStandIn/bin/$cfg/net48"

for project in 001_vallanorcollectplugins/vallanor.collect.plugins.csproj stubs/CloudApiStandIn/CloudApiStandIn.csproj stubs/UdpPushStandIn/UdpPushStandIn.csproj \
               stubs/SqlServerStandIn/SqlServerStandIn.csproj stubs/AutoUpdateStandIn/AutoUpdateStandIn.csproj; do
  dotnet build "$root/$project" -c "$cfg" -nologo -v q
done

# stand-ins beside the service: the SQL provider with its seed scripts, the updater under update/
cp "$sql/SqlServerStandIn.dll" "$out/"
rm -rf "$out/seed" && cp -r "$sql/seed" "$out/seed"
mkdir -p "$out/update" "$out/Config" "$out/kemaimsg"
cp "$root/stubs/AutoUpdateStandIn/bin/$cfg/net48/vallanor.collect.plugins.autoupdate.exe" "$out/update/"

cat > "$out/Config/client.xml" <<EOF
<?xml version="1.0" encoding="utf-8"?>
<Client>
  <Version>1.0.0</Version>
  <Type>2</Type>
  <ConfigHost>http://127.0.0.1:$port</ConfigHost>
</Client>
EOF
cat > "$out/kemaimsg/db.xml" <<EOF
<?xml version="1.0" encoding="utf-8"?>
<Databases>
  <ClientType>2</ClientType>
  <Database ConnectionString="Data Source=127.0.0.1;Initial Catalog=kmpos1;User ID=sa" Provider="SqlServer" />
  <Database ConnectionString="Data Source=127.0.0.1;Initial Catalog=kmpos2;User ID=sa" Provider="SqlServer" />
</Databases>
EOF

# exe.config: each top-level block of the SQL stand-in's StandIn.exe.config replaces the block of that name
python3 - "$out/vallanor.collect.plugins.exe.config" "$sql/StandIn.exe.config" <<'EOF'
import sys
from xml.dom import minidom
target, source = minidom.parse(sys.argv[1]), minidom.parse(sys.argv[2])
root = target.documentElement
for block in [n for n in source.documentElement.childNodes if n.nodeType == n.ELEMENT_NODE]:
    for old in [n for n in root.childNodes if n.nodeType == n.ELEMENT_NODE and n.tagName == block.tagName]:
        root.removeChild(old)
    root.appendChild(target.importNode(block, True))
with open(sys.argv[1], "w", encoding="utf-8") as f:
    f.write(target.toxml())
EOF

api="" svc="" push=""
trap 'for p in $svc $api $push; do kill $p 2>/dev/null || true; done; wait' EXIT
trap 'exit 130' INT TERM
# the cloud API stand-in writes its public key into the exe.config (ControlFlowPublicKey, DataFlowPublicKey)
mono "$cloud/CloudApiStandIn.exe" "$port" "$data" "$out/vallanor.collect.plugins.exe.config" "$udp" &
api=$!
if [ "$udp" != 0 ]; then
  mono "$udpbin/UdpPushStandIn.exe" "$udp" "${UDP_DATA:-$udpbin/data}" < /dev/null &
  push=$!
fi
for _ in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done

cd "$out"
rm -f "$out/collect.lock"
MONO_IOMAP=all mono-service --no-daemon -l:"$out/collect.lock" -d:"$out" vallanor.collect.plugins.exe &
svc=$!
wait $svc
