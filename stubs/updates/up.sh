# Starts the update server stand-in (server.py) for one run; sourced by stubs/run.sh once FAKEPC
# and HOME are set. The run gets its own loopback address for shop.example and
# support-shop.example (or UPDATES_ADDR, served in the network namespace UPDATES_NS, when
# stubs/lab.sh made them) in $FAKEPC/net/hosts, which stubs/ns.sh (fakepc_ns) shows the run as
# /etc/hosts, so the machine's files stay as they are. A stand-in CA made for the run
# is trusted in Mono's per-user store (ApplicationData/.mono/new-certs, what `cert-sync --user`
# writes).
# Sets UPDATES_SITE (the server's state: releases.json and the files it publishes, the current
# builds) and UPDATES_PID; updates_down stops the server.
_up_repo=$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)
_up_net="$FAKEPC/net"
mkdir -p "$_up_net/tls"
export UPDATES_SITE="$_up_net/updates"
# A releases.json already in a kept fake PC folder stays (to start with a newer version published).
mkdir -p "$UPDATES_SITE" && cp -rn "$_up_repo/stubs/updates/site/." "$UPDATES_SITE/"
for _f in NorneRia/src/bin/Debug/net48/NorneRia.exe RalteVel/src/PelneLin/bin/Debug/net48/PelneLin.exe; do
  [ -f "$_up_repo/$_f" ] && cp "$_up_repo/$_f" "$UPDATES_SITE/"
done
_up_addr=${UPDATES_ADDR:-127.$((RANDOM % 200 + 20)).$((RANDOM % 250 + 1)).$((RANDOM % 250 + 1))}
(
  cd "$_up_net/tls" || exit 1
  openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.pem -days 30 -subj "/CN=Update server stand-in CA" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign
  openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj /CN=shop.example
  printf 'subjectAltName=DNS:shop.example,DNS:support-shop.example\nextendedKeyUsage=serverAuth\n' > ext
  openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 30 -extfile ext -out server.pem
  _trust="${XDG_CONFIG_HOME:-$HOME/.config}/.mono/new-certs/Trust"
  mkdir -p "$_trust" && cp ca.pem "$_trust/$(openssl x509 -in ca.pem -subject_hash -noout).0"
) >/dev/null 2>&1
printf '%s shop.example support-shop.example\n' "$_up_addr" >> "$_up_net/hosts"
${UPDATES_NS:+ip netns exec "$UPDATES_NS"} python3 "$_up_repo/stubs/updates/server.py" "$UPDATES_SITE" "$_up_addr" "$_up_net/tls/server.pem" "$_up_net/tls/server.key" 2>>"$_up_net/server.err" &
UPDATES_PID=$!
for _i in $(seq 50); do ${UPDATES_NS:+ip netns exec "$UPDATES_NS"} bash -c "exec 3<>/dev/tcp/$_up_addr/443" 2>/dev/null && break; sleep 0.1; done

updates_down() { kill "$UPDATES_PID" 2>/dev/null; }
