#!/bin/sh
# share.sh - stand-in for a Windows file share, for code running under Mono with
# MONO_IOMAP=all on Linux.
#
#   stubs/share.sh SERVER SHARE FOLDER
#
# serves FOLDER as \\SERVER\SHARE by creating the symlinks
#   /SERVER/SHARE         -> FOLDER   (\\SERVER\SHARE\x is read as /SERVER/SHARE/x)
#   /?/UNC/SERVER/SHARE   -> FOLDER   (\\?\UNC\SERVER\SHARE\x is read as /?/UNC/SERVER/SHARE/x)
# An existing link of that name is replaced. The NetShareEnum stand-in in
# stubs/win32/win32.c lists the links under /SERVER/ as the server's shares.
# It writes at the root of the file system, so it must run as root.
set -eu

if [ $# -ne 3 ]; then
    echo "usage: $0 SERVER SHARE FOLDER" >&2
    exit 2
fi
server=$1 share=$2 folder=$3

case "$server$share" in
    */*|*\\*) echo "$0: SERVER and SHARE must not contain / or \\" >&2; exit 2 ;;
esac
if [ -z "$server" ] || [ -z "$share" ]; then
    echo "$0: SERVER and SHARE must not be empty" >&2; exit 2
fi
if [ "$(id -u)" -ne 0 ]; then
    echo "$0: must run as root (it creates /$server and /?/UNC/$server)" >&2; exit 1
fi
if [ ! -d "$folder" ]; then
    echo "$0: $folder is not a folder" >&2; exit 1
fi
folder=$(cd "$folder" && pwd -P)

for parent in "/$server" "/?/UNC/$server"; do
    mkdir -p "$parent"
    if [ -e "$parent/$share" ] && [ ! -L "$parent/$share" ]; then
        echo "$0: $parent/$share exists and is not a link; not replacing it" >&2; exit 1
    fi
    # -n: replace the link itself rather than create one inside the folder it points to
    ln -sfn "$folder" "$parent/$share"
done
printf 'served %s as \\\\%s\\%s\n' "$folder" "$server" "$share"
