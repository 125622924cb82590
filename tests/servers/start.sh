#!/usr/bin/env bash
# Installs (Debian packages, as root) and starts the test servers on 127.0.0.1: vsftpd (FTP and
# explicit FTPS), sshd (SFTP by password and by key) and apache2 with mod_dav (WebDAV, Basic auth).
# Idempotent: a second run restarts nothing that is already listening. The tests read the values
# below from the same environment variables, with the same defaults.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=/var/lib/syncmirror-test
user=${SM_TEST_USER:-smtest}
pass=${SM_TEST_PASSWORD:-smtest-pass}
keypass=${SM_TEST_KEY_PASSPHRASE:-smtest-key-pass}

need=()
for p in vsftpd openssh-server apache2 apache2-utils openssl ca-certificates; do
    dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

mkdir -p "$state/tls" "$state/ssh" "$state/dav" "$state/davlock" /var/run/vsftpd/empty /run/sshd
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:$pass" | chpasswd

# A throwaway CA, trusted by this machine, and a server certificate for localhost.
if [ ! -f "$state/tls/server.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=SyncMirror test CA" \
        -keyout "$state/tls/ca.key" -out "$state/tls/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" \
        -keyout "$state/tls/server.key" -out "$state/tls/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > "$state/tls/ext.cnf"
    openssl x509 -req -in "$state/tls/server.csr" -CA "$state/tls/ca.crt" -CAkey "$state/tls/ca.key" \
        -CAcreateserial -days 30 -extfile "$state/tls/ext.cnf" -out "$state/tls/server.crt" 2>/dev/null
    cp "$state/tls/ca.crt" /usr/local/share/ca-certificates/syncmirror-test-ca.crt
    update-ca-certificates >/dev/null 2>&1
fi

# SSH host key, a client key without and one with a passphrase.
[ -f "$state/ssh/host_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$state/ssh/host_ed25519"
[ -f "$state/ssh/client_plain" ] || ssh-keygen -q -t ed25519 -N '' -f "$state/ssh/client_plain"
[ -f "$state/ssh/client_pass" ] || ssh-keygen -q -t ed25519 -N "$keypass" -f "$state/ssh/client_pass"
cat "$state/ssh/client_plain.pub" "$state/ssh/client_pass.pub" > "$state/ssh/authorized_keys"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

listening 2121 || vsftpd "$here/vsftpd.conf"
# The same on FTP's default port 21, with a server clock 20 hours ahead of UTC (local time in listings).
listening 21 || TZ=XXX-20 vsftpd "$here/vsftpd.conf" -olisten_port=21 -ouse_localtime=YES -opasv_min_port=40101 -opasv_max_port=40200
listening 2222 || /usr/sbin/sshd -f "$here/sshd_config"

chown -R www-data:www-data "$state/dav" "$state/davlock"
htpasswd -bc "$state/dav.htpasswd" "$user" "$pass" >/dev/null 2>&1
cp "$here/dav.conf" /etc/apache2/sites-available/syncmirror-test.conf
a2enmod -q dav dav_fs auth_basic >/dev/null
a2ensite -q syncmirror-test >/dev/null
if listening 8088; then apache2ctl graceful; else apache2ctl start; fi

for port in 2121 21 2222 8088; do
    for _ in $(seq 50); do listening "$port" && break; sleep 0.2; done
    listening "$port" || { echo "test server on port $port did not start" >&2; exit 1; }
done
echo "test servers up: ftp/ftps 2121 and 21 (clock +20 h), sftp 2222, webdav 8088 (user $user)"
