#!/bin/sh
# SSH target for the agent-installation tests: Debian's openssh-server on 127.0.0.1:22 (the port the poller's
# SSH.NET clients use), with a user $1 whose password is $2 and who may sudo (packages openssh-server, sudo).
# Host key and config live in $3. Runs sshd in the foreground; run as root, again as often as wanted.
set -e
user=$1 pass=$2 dir=$3
id "$user" >/dev/null 2>&1 || useradd -m -s /bin/bash "$user"
echo "$user:$pass" | chpasswd
usermod -aG sudo "$user"
mkdir -p "$dir" /run/sshd
[ -f "$dir/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$dir/host_key"
cat > "$dir/sshd_config" <<END
ListenAddress 127.0.0.1
Port 22
HostKey $dir/host_key
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
PidFile none
Subsystem sftp /usr/lib/openssh/sftp-server
END
exec /usr/sbin/sshd -D -e -f "$dir/sshd_config"
