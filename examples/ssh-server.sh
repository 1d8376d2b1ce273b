#!/bin/bash
# Starts the SSH server the "linux" sample profile (examples/profiles/SampleLinux.xml) tags its
# files over: OpenSSH on 127.0.0.1 port 22 only, with the user ddcscan (password Scan#2026).
# Run as root, after installing openssh-server.
set -e
id ddcscan >/dev/null 2>&1 || useradd -m ddcscan
echo 'ddcscan:Scan#2026' | chpasswd
mkdir -p /run/sshd
ssh-keygen -A >/dev/null
pgrep -x sshd >/dev/null || /usr/sbin/sshd -o ListenAddress=127.0.0.1 -o Port=22 -o PasswordAuthentication=yes
