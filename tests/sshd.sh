#!/usr/bin/env bash
# Starts Debian's OpenSSH server on 127.0.0.1 for the SSH tunnel test, with a fresh RSA key (PEM) that
# logs in the current user, and prints the variables the test reads.
# Usage (as root): eval "$(bash tests/sshd.sh)"
set -euo pipefail
port=${SOLNENIX_TEST_SSH_PORT:-2222}
dir=$(mktemp -d /tmp/solnenix-sshd.XXXXXX)
ssh-keygen -q -t rsa -b 2048 -m PEM -N '' -f "$dir/id_rsa"
ssh-keygen -q -t ed25519 -N '' -f "$dir/host_key"
cp "$dir/id_rsa.pub" "$dir/authorized_keys"
cat > "$dir/sshd_config" <<CONFIG
Port $port
ListenAddress 127.0.0.1
HostKey $dir/host_key
AuthorizedKeysFile $dir/authorized_keys
StrictModes no
PasswordAuthentication no
PermitRootLogin prohibit-password
AllowTcpForwarding yes
PidFile $dir/sshd.pid
CONFIG
mkdir -p /run/sshd
/usr/sbin/sshd -f "$dir/sshd_config"
echo "export SOLNENIX_TEST_SSH_PORT=$port SOLNENIX_TEST_SSH_KEY=$dir/id_rsa"
