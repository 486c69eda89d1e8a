#!/bin/sh
# Starts MariaDB and RabbitMQ when they are not running, and loads db/schema.sql and db/seed.sql.
set -e
cd "$(dirname "$0")/.."
mariadb-admin ping >/dev/null 2>&1 || service mariadb start
service rabbitmq-server status >/dev/null 2>&1 || service rabbitmq-server start
mariadb < db/schema.sql
mariadb < db/seed.sql
