#!/bin/sh
# Builds everything and runs the tests under Mono against a local MariaDB and RabbitMQ.
set -e
cd "$(dirname "$0")/.."
scripts/services.sh
MONO_MESSAGING_PROVIDER=rabbitmq dotnet test tests/WebPMS.Tests "$@"
