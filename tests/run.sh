#!/usr/bin/env bash
# Builds LinkShell and runs all its tests. Starts what they need and stops it again at the end:
# an Xvfb display, and a real OpenSSH server on 127.0.0.1 with a dedicated test account.
set -e
cd "$(dirname "$0")/.."
bash .ci/deps
gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c
work=$(mktemp -d)
cleanup() {
    [ -f "$work/sshd.pid" ] && kill "$(cat "$work/sshd.pid")" || true
    [ -n "$xvfb" ] && kill "$xvfb" || true
    rm -rf "$work"
}
trap cleanup EXIT

display=90
while [ -e "/tmp/.X$display-lock" ]; do display=$((display + 1)); done
Xvfb ":$display" -screen 0 1600x1000x24 -nolisten tcp >/dev/null 2>&1 &
xvfb=$!
export DISPLAY=":$display"

# The account, its password and its authorized key are made for this run.
user=linkshelltest
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/sh "$user"
password="Ls-$(head -c 12 /dev/urandom | base64 | tr -dc 'A-Za-z0-9')"
echo "$user:$password" | chpasswd
home=$(getent passwd "$user" | cut -d: -f6)
ssh-keygen -q -t ed25519 -N '' -f "$work/host_key"
ssh-keygen -q -t ed25519 -N '' -f "$work/client_key"
install -d -m 700 -o "$user" "$home/.ssh"
install -m 600 -o "$user" "$work/client_key.pub" "$home/.ssh/authorized_keys"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
mkdir -p /run/sshd
cat > "$work/sshd_config" <<CONFIG
ListenAddress 127.0.0.1
Port $port
HostKey $work/host_key
PidFile $work/sshd.pid
AllowUsers $user
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication yes
UsePAM no
Subsystem sftp internal-sftp
CONFIG
/usr/sbin/sshd -f "$work/sshd_config"

export XDG_DATA_HOME="$work/data" TMPDIR="$work"
export LINKSHELL_SSH_HOST=127.0.0.1 LINKSHELL_SSH_PORT="$port" LINKSHELL_SSH_USER="$user"
export LINKSHELL_SSH_PASSWORD="$password" LINKSHELL_SSH_KEY="$work/client_key" LINKSHELL_SSH_HOME="$home"
export LINKSHELL_SSH_FINGERPRINT=$(ssh-keygen -l -E sha256 -f "$work/host_key.pub" | cut -d' ' -f2)
export LD_LIBRARY_PATH="$PWD/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" PATH="$PWD/stubs:$PATH"
dotnet test tests/LinkShell.Tests "$@"
