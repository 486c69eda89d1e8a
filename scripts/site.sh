#!/bin/sh
# The site on http://127.0.0.1:8080/: Mono's fastcgi-mono-server4 on web/ behind nginx.
# Usage: scripts/site.sh start | stop
set -e
cd "$(dirname "$0")/.."
ROOT=$(pwd)
RUN=/tmp/webpms-site
case "$1" in
start)
  scripts/services.sh
  dotnet build web/WebPMS.Web.csproj -v q -nologo
  mkdir -p $RUN
  cat > $RUN/nginx.conf <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
  access_log $RUN/nginx-access.log;
  server {
    listen 127.0.0.1:8080;
    root $ROOT/web;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
  (cd web && MONO_MESSAGING_PROVIDER=rabbitmq nohup fastcgi-mono-server4 /applications=/:$ROOT/web /socket=tcp:127.0.0.1:9000 > $RUN/fastcgi.log 2>&1 & echo $! > $RUN/fastcgi.pid)
  nginx -c $RUN/nginx.conf
  echo "site on http://127.0.0.1:8080/ (logs in $RUN and web/logs)"
  ;;
stop)
  [ -f $RUN/nginx.pid ] && nginx -c $RUN/nginx.conf -s stop || true
  [ -f $RUN/fastcgi.pid ] && kill $(cat $RUN/fastcgi.pid) 2>/dev/null || true
  rm -f $RUN/fastcgi.pid
  ;;
*)
  echo "usage: $0 start|stop" >&2; exit 2
  ;;
esac
