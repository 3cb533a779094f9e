#!/usr/bin/env bash
# The OpenSSH test server: `source tests/ssh-server.sh start` starts sshd on 127.0.0.1 at a free
# port with its own host key and config and exports RIFT_UI_FIXTURE_PORT and
# RIFT_UI_FIXTURE_FINGERPRINT; `tests/ssh-server.sh stop` (or the trap of tests/run.sh) stops it.
set -e
RIFT_SSH_DIR=${RIFT_SSH_DIR:-/tmp/rift-sshd-$(pwd | md5sum | cut -c1-8)}
case "$1" in
start)
  if ! command -v /usr/sbin/sshd >/dev/null; then
    (apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y openssh-server) >/dev/null
  fi
  # The remote browser runs Debian's chromium on the server.
  if ! command -v chromium >/dev/null; then
    (apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y chromium) >/dev/null
  fi
  id rift-fixture >/dev/null 2>&1 || useradd -m -s /bin/bash rift-fixture
  echo 'rift-fixture:fixture-only-password' | chpasswd
  # What earlier runs left: their server folders and their local data roots.
  rm -rf /home/rift-fixture/t-* /tmp/RIFT-fixtures
  rm -rf "$RIFT_SSH_DIR"; mkdir -p "$RIFT_SSH_DIR" /run/sshd
  # The agent CLI stand-ins, where the fixture user can run them whatever folder this checkout is in.
  cp -a stubs/agent-cli "$RIFT_SSH_DIR/bin"; chmod 755 "$RIFT_SSH_DIR"
  ssh-keygen -q -t ed25519 -N '' -f "$RIFT_SSH_DIR/host_ed25519"
  port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])')
  cat > "$RIFT_SSH_DIR/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port $port
HostKey $RIFT_SSH_DIR/host_ed25519
PidFile $RIFT_SSH_DIR/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication yes
UsePAM no
PermitTTY yes
AllowTcpForwarding yes
StrictModes no
MaxStartups 100:30:200
MaxSessions 100
Subsystem sftp internal-sftp
SetEnv PATH=$RIFT_SSH_DIR/bin:/usr/local/bin:/usr/bin:/bin
CONF
  /usr/sbin/sshd -f "$RIFT_SSH_DIR/sshd_config" -E "$RIFT_SSH_DIR/sshd.log"
  export RIFT_UI_FIXTURE_PORT=$port
  export RIFT_UI_FIXTURE_FINGERPRINT=$(ssh-keygen -lf "$RIFT_SSH_DIR/host_ed25519.pub" | awk '{print $2}')
  ;;
stop)
  [ -f "$RIFT_SSH_DIR/sshd.pid" ] && kill "$(cat "$RIFT_SSH_DIR/sshd.pid")" 2>/dev/null || true
  ;;
esac
