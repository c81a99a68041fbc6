#!/usr/bin/env bash
# Sets up this machine for the feed reader (run as root; safe to run again): MariaDB with the
# database, user and schema from src/App.config, and vsftpd (stubs/vsftpd.conf) standing in for the
# feed provider's FTPS server, serving the sample feed of stubs/feed/ to the FTP user.
set -euo pipefail
cd "$(dirname "$0")"
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" src/App.config; }
FTP_USER=$(setting FtpUserid); FTP_PASSWORD=$(setting FtpPassword); FTP_DIR=$(setting FtpDir)
DB=$(setting MySQLdb); DB_USER=$(setting MySQLUserid); DB_PASSWORD=$(setting MySQLPassword)

if ! command -v mariadbd >/dev/null || ! command -v vsftpd >/dev/null; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q mariadb-server vsftpd openssl ca-certificates
fi

mariadb-admin ping >/dev/null 2>&1 || service mariadb start
mariadb <<SQL
CREATE DATABASE IF NOT EXISTS \`$DB\`;
CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASSWORD';
ALTER USER '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASSWORD';
GRANT ALL ON \`$DB\`.* TO '$DB_USER'@'localhost';
SQL
mariadb "$DB" < src/schema.sql

CERTS=/etc/vsftpd-nhlfeed
mkdir -p "$CERTS"
if [ ! -f "$CERTS/localhost.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
        -addext subjectAltName=DNS:localhost -keyout "$CERTS/localhost.key" -out "$CERTS/localhost.crt" 2>/dev/null
fi
cp "$CERTS/localhost.crt" /usr/local/share/ca-certificates/nhlfeed-localhost.crt
update-ca-certificates >/dev/null 2>&1

id -u "$FTP_USER" >/dev/null 2>&1 || useradd -m -d "/srv/$FTP_USER" -s /bin/bash "$FTP_USER"
echo "$FTP_USER:$FTP_PASSWORD" | chpasswd
mkdir -p "/srv/$FTP_USER/$FTP_DIR"
cp stubs/feed/* "/srv/$FTP_USER/$FTP_DIR/"

cp stubs/vsftpd.conf "$CERTS/vsftpd.conf"
mkdir -p /var/run/vsftpd/empty
pkill -x vsftpd && sleep 1 || true
vsftpd "$CERTS/vsftpd.conf"
