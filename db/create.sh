#!/bin/bash
# Tworzy od nowa baze firmy na serwerze Firebird 3 (localhost:3050): tabele ERP z stubs/erp.sql
# i tabele dodatku z db/ewindykator.sql. Instaluje i uruchamia serwer, jesli go brak.
# Haslo SYSDBA ustawia na to z connection stringa w tests/App.config.
set -euo pipefail
cd "$(dirname "$0")/.."

DB=/var/lib/firebird/3.0/data/ewindykator.fdb
PASSWORD=$(sed -n 's/.*Password=\([^;"]*\).*/\1/p' tests/App.config | head -n 1)
PWFILE=/etc/firebird/3.0/SYSDBA.password

if ! command -v isql-fb >/dev/null || [ ! -x /usr/sbin/fbguard ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y firebird3.0-server
fi

if ! pgrep -x firebird >/dev/null; then
    mkdir -p /run/firebird3.0
    chown firebird:firebird /run/firebird3.0
    runuser -u firebird -- /usr/sbin/fbguard -daemon -forever
fi
for i in $(seq 1 30); do
    (exec 3<>/dev/tcp/127.0.0.1/3050) 2>/dev/null && break
    sleep 1
done

# haslo SYSDBA: plik pakietu trzyma biezace; po zmianie zapisujemy w nim nowe
CURRENT=$(sed -n 's/^ISC_PASSWORD="\?\([^"]*\)"\?$/\1/p' "$PWFILE")
if [ -f "$DB" ]; then
    echo "DROP DATABASE;" | isql-fb -q -b -user SYSDBA -password "$CURRENT" "localhost:$DB"
fi
{
    echo "CREATE DATABASE 'localhost:$DB' USER 'SYSDBA' PASSWORD '$CURRENT' PAGE_SIZE 8192 DEFAULT CHARACTER SET UTF8;"
    [ "$CURRENT" = "$PASSWORD" ] || echo "ALTER USER SYSDBA PASSWORD '$PASSWORD';"
    echo "COMMIT;"
} | isql-fb -q -b
sed -i "s/^ISC_PASSWORD=.*/ISC_PASSWORD=\"$PASSWORD\"/" "$PWFILE"

for f in stubs/erp.sql db/ewindykator.sql; do
    isql-fb -q -b -ch UTF8 -user SYSDBA -password "$PASSWORD" -i "$f" "localhost:$DB"
done
echo "Baza firmy gotowa: localhost:$DB"
