#!/usr/bin/env bash
# Starts the stand-in WebDAV server (Debian's apache2, see httpd.conf) on 127.0.0.1.
#   start.sh <port> <dir> <user> <password>
# Files are served from <dir>/data under /dav/ and /remote.php/webdav/; <dir>/run holds the pid,
# the log and the password file. Stop it with: kill $(cat <dir>/run/httpd.pid)
set -euo pipefail
port=$1; dir=$(realpath -m "$2"); user=$3; password=$4
mkdir -p "$dir/data" "$dir/run"
htpasswd -bc "$dir/run/htpasswd" "$user" "$password" 2>/dev/null
export DAV_PORT=$port DAV_DATA=$dir/data DAV_RUN=$dir/run DAV_USER=$(id -un) DAV_GROUP=$(id -gn)
if [ "$(id -u)" = 0 ]; then
    # apache does not serve as root
    DAV_USER=www-data; DAV_GROUP=www-data
    chown -R www-data:www-data "$dir"
    chmod o+x "$dir"
fi
exec /usr/sbin/apache2 -f "$(dirname "$(realpath "$0")")/httpd.conf" -k start
