#!/usr/bin/env bash
# bash run.sh test      installs what it needs, builds, and runs the tests
# bash run.sh WORD ...  builds, starts the stand-in board and a local sshd, and runs the example with WORD ...
set -euo pipefail
cd "$(dirname "$0")"

pkgs="mono-devel libmono-system-windows-forms4.0-cil xvfb xdotool openssh-server"
if ! dpkg -s $pkgs >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $pkgs
fi

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT

# The SCP peer: its own sshd on 127.0.0.1:2222, and the local user riseinf (password riseinf-pw).
id riseinf >/dev/null 2>&1 || useradd -m riseinf
echo riseinf:riseinf-pw | chpasswd
mkdir -p /run/sshd
ssh_dir=$(mktemp -d)
ssh-keygen -q -t ed25519 -N '' -f "$ssh_dir/host_key"
cat > "$ssh_dir/sshd_config" <<CONF
Port 2222
ListenAddress 127.0.0.1
HostKey $ssh_dir/host_key
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM yes
PidFile $ssh_dir/sshd.pid
CONF
/usr/sbin/sshd -D -f "$ssh_dir/sshd_config" &
pids+=($!)

if [ "${1:-}" = test ]; then
    Xvfb :99 -nolisten tcp &
    pids+=($!)
    export DISPLAY=:99
    dotnet test tests/Rise.INF.Tests
else
    dotnet build example
    mono stubs/UTBoard/bin/Debug/net48/UTBoard.exe &
    pids+=($!)
    sleep 1
    mono example/bin/Debug/net48/Example.exe "$@"
fi
