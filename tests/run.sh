#!/usr/bin/env bash
# Builds the stand-ins' library and RasTouteAdd.exe, then runs the program under Mono with stubs/
# in place of iphlpapi.dll and route.exe, on route tables of its own.
set -u
cd "$(dirname "$0")/.."
cc -shared -fPIC -o stubs/libiphlpapi.so stubs/iphlpapi.c || exit 1
dotnet build src -nologo -v q || exit 1
exe=src/bin/Debug/net48/RasTouteAdd.exe log=src/bin/Debug/net48/RasTouteAdd.log
export PATH="$PWD/stubs:$PATH" LD_LIBRARY_PATH="$PWD/stubs" ROUTE_TABLE=$(mktemp)
trap 'rm -f "$ROUTE_TABLE"' EXIT
table='192.168.1.0 255.255.255.0 0.0.0.0 3 10
0.0.0.0 0.0.0.0 192.168.1.254 3 25
172.16.0.0 255.255.0.0 10.0.0.5 7 5'
added='10.0.0.5 255.255.255.255 192.168.1.1 7 1'

run() { printf '%s\n' "$1" > "$ROUTE_TABLE"; rm -f "$log"; mono "$exe" "$2" 192.168.001.001; }
logged() { grep -qF -- "$1" "$log"; }

match_adds_host_route() {
    run "$table" 010.000.000.005 && [ "$(cat "$ROUTE_TABLE")" = "$table"$'\n'"$added" ] &&
    logged "Ip terminale:10.0.0.5" && logged "Number of entries: 3" &&
    logged "TROVATO IP PER GENERARE LA ROTTA" &&
    logged "tentativo aggiunta rotta con parametri: add -4 10.0.0.5 mask 255.255.255.255 192.168.1.1 metric 1 if 7" &&
    grep -qxF -- "$added" "$log"
}
no_match_leaves_table() {
    run "$table" 010.000.000.009 && [ "$(cat "$ROUTE_TABLE")" = "$table" ] &&
    logged "Next Hop: 10.0.0.5" && ! logged "tentativo"
}
only_first_match_in_destination_order() {
    local two='192.168.5.0 255.255.255.0 10.0.0.5 9 5
172.16.0.0 255.255.0.0 10.0.0.5 7 5'
    run "$two" 10.0.0.5 && [ "$(cat "$ROUTE_TABLE")" = "$two"$'\n'"$added" ]
}

passed=0 failed=0
for t in match_adds_host_route no_match_leaves_table only_first_match_in_destination_order; do
    if $t; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $t"; fi
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
