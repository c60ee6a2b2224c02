#!/usr/bin/env bash
# Starts the stand-ins of the crane's devices and of the data center's broker on this machine,
# when they are not running yet, installing what is missing; returns once they answer.
#   snmpd (Debian) with stubs/snmpd.conf on udp 127.0.0.1:1161: the switch, UPS, cameras and computer
#   mosquitto (Debian) on 127.0.0.1:1883: the data center's broker
#   stubs/camera.py on ports 80 and 443: the cameras' restart CGI
set -e
here=$(cd "$(dirname "$0")" && pwd)
run=/tmp/nms-stubs
mkdir -p "$run"

need=""
command -v snmpd >/dev/null || need="$need snmpd"
command -v snmpget >/dev/null || need="$need snmp"
command -v mosquitto >/dev/null || need="$need mosquitto"
command -v mosquitto_sub >/dev/null || need="$need mosquitto-clients"
command -v openssl >/dev/null || need="$need openssl"
command -v update-ca-certificates >/dev/null || need="$need ca-certificates"
command -v python3 >/dev/null || need="$need python3"
if [ -n "$need" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $need >/dev/null
fi

tcp() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
snmp_up() { snmpget -v2c -c public -r 0 -t 1 127.0.0.1:1161 1.3.6.1.2.1.1.5.0 >/dev/null 2>&1; }

if ! snmp_up; then
    snmpd -C -m "" -c "$here/snmpd.conf" -Lf "$run/snmpd.log" -p "$run/snmpd.pid" udp:127.0.0.1:1161
fi

if ! tcp 1883; then
    printf 'listener 1883 127.0.0.1\nallow_anonymous true\n' > "$run/mosquitto.conf"
    mosquitto -d -c "$run/mosquitto.conf"
fi

if ! tcp 443; then
    if [ ! -f "$run/camera.pem" ]; then
        openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=127.0.0.1" \
            -addext "subjectAltName=IP:127.0.0.1" -keyout "$run/camera.pem" -out "$run/camera.crt" 2>/dev/null
        cat "$run/camera.crt" >> "$run/camera.pem"
        cp "$run/camera.crt" /usr/local/share/ca-certificates/nms-camera.crt
        update-ca-certificates >/dev/null 2>&1
    fi
    nohup python3 "$here/camera.py" "$run/camera.pem" >> "$run/camera.log" 2>&1 &
fi

for i in $(seq 1 50); do
    if snmp_up && tcp 1883 && tcp 80 && tcp 443; then exit 0; fi
    sleep 0.2
done
echo "stand-ins did not answer: see $run" >&2
exit 1
