#!/usr/bin/env bash
# Starts TwoWayWS: Mono's ASP.NET FastCGI server behind nginx, on 127.0.0.1:$PORT (8080 unless set).
# FastCGI listens on 127.0.0.1:$FCGI_PORT (PORT + 1 unless set). Stopping this script stops both.
set -e
root=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-8080}
fcgi_port=${FCGI_PORT:-$((port + 1))}
[ -f "$root/src/bin/TwoWayWS.dll" ] || dotnet build "$root/src/TwoWayWS.csproj"

# nginx keeps its pid, logs and temp files here
run=$(mktemp -d)
cat > "$run/nginx.conf" <<CONF
daemon off;
pid nginx.pid;
events {}
http {
	access_log access.log;
	client_body_temp_path body;
	proxy_temp_path proxy;
	fastcgi_temp_path fastcgi;
	uwsgi_temp_path uwsgi;
	scgi_temp_path scgi;
	server {
		listen 127.0.0.1:$port;
		root $root/src;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_param PATH_INFO "";
			fastcgi_read_timeout 60s;
			fastcgi_pass 127.0.0.1:$fcgi_port;
		}
	}
}
CONF

trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$run"' EXIT
fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:$fcgi_port &
nginx -p "$run" -e error.log -c nginx.conf &
echo "TwoWayWS: http://127.0.0.1:$port/Service1.asmx"
wait -n
