#!/bin/bash
# Starts vsftpd (FTP and explicit FTPS on 2121, implicit FTPS on 2990) and sshd (SFTP, SCP on 2222) on
# loopback, then runs its arguments with WCS_USER, WCS_PASS, WCS_CERT_FP and WCS_SSH_FP set.
set -e
DIR=${TMPDIR:-/tmp}/wcs-servers
if ! command -v vsftpd >/dev/null || [ ! -x /usr/sbin/sshd ]; then
    apt-get update -qq && apt-get install -y -qq vsftpd openssh-server openssl >/dev/null
fi
pkill -f "$DIR/" || true
rm -rf "$DIR" && mkdir -p "$DIR" /run/sshd /var/run/vsftpd/empty
export WCS_USER=wcstest WCS_PASS=Wcs-test-9
userdel -rf $WCS_USER 2>/dev/null || true
useradd -m -s /bin/bash $WCS_USER && echo "$WCS_USER:$WCS_PASS" | chpasswd
openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -keyout "$DIR/key.pem" -out "$DIR/cert.pem" 2>/dev/null
ssh-keygen -q -t ed25519 -N '' -f "$DIR/host_key"
echo "listen=YES
listen_address=127.0.0.1
background=YES
local_enable=YES
write_enable=YES
seccomp_sandbox=NO
ascii_upload_enable=YES
ascii_download_enable=YES
pasv_min_port=30000
pasv_max_port=30099
ssl_enable=YES
require_ssl_reuse=NO
force_local_logins_ssl=NO
force_local_data_ssl=NO
rsa_cert_file=$DIR/cert.pem
rsa_private_key_file=$DIR/key.pem" > "$DIR/vsftpd.conf"
vsftpd "$DIR/vsftpd.conf" -olisten_port=2121
vsftpd "$DIR/vsftpd.conf" -olisten_port=2990 -oimplicit_ssl=YES
echo "Port 2222
ListenAddress 127.0.0.1
HostKey $DIR/host_key
PasswordAuthentication yes
UsePAM no
Subsystem sftp internal-sftp
PidFile $DIR/sshd.pid" > "$DIR/sshd_config"
/usr/sbin/sshd -f "$DIR/sshd_config"
export WCS_SSH_FP=$(ssh-keygen -l -f "$DIR/host_key.pub" | cut -d' ' -f2)
export WCS_CERT_FP=$(openssl x509 -noout -fingerprint -sha256 -in "$DIR/cert.pem" | cut -d= -f2)
"$@"
