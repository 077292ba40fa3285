# The network lab of one run; sourced by stubs/run.sh once FAKEPC is set, before stubs/updates/up.sh.
# Three network namespaces joined by veth pairs, with only private addresses and no link to this
# machine's own network, so no packet of the run leaves them:
#   LAB_PCNS  the program's: its one adapter (named, addressed and routed as the fake PC's adapter
#             with a gateway in cim/MSFT_NetIPAddress.json and MSFT_NetRoute.json) and this PC's port 445;
#   LAB_NS    the lab: the gateway and the peer PCs of lan.json on port 445 (stubs/lab.py);
#   nr-net-*  behind the gateway's wan0, the "internet": $LAB_INET (TCP 53 and 443; the nameserver,
#             answering for www.naver.com from $FAKEPC/net/dns) and the update server's names
#             (UPDATES_ADDR, UPDATES_NS for up.sh).
# $FAKEPC/net/hosts and resolv.conf name them (stubs/ns.sh shows them to the run); lab_settings
# points a .config's internet test hosts at $LAB_INET. LAB_INTERNET=down starts with the internet down
# (as `ip -n $LAB_NS link set wan0 down` does later); LAB_PCAP=FILE captures the program's traffic.
# Without ip netns (not root), the names point at unused loopback addresses instead. lab_down ends it.
_lab_dir=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
mkdir -p "$FAKEPC/net"
read -r _lab_if _lab_ip _lab_len _lab_gw _lab_peers < <(python3 - "$FAKEPC" <<'EOF'
import json, sys
r = lambda n: json.load(open(sys.argv[1] + "/" + n, encoding="utf-8"))
gw = next(x for x in r("cim/MSFT_NetRoute.json") if x["DestinationPrefix"] == "0.0.0.0/0")
a = next(x for x in r("cim/MSFT_NetIPAddress.json") if x["InterfaceIndex"] == gw["InterfaceIndex"] and x["AddressFamily"] == 2)
print(a["InterfaceAlias"], a["IPAddress"], a["PrefixLength"], gw["NextHop"], ",".join(p["Address"] + "=" + p["Name"] for p in r("lan.json")["Peers"]))
EOF
)
# Labs of runs that ended without lab_down (killed) go first.
for _n in $(ip netns list 2>/dev/null | grep -o '^nr-[a-z]*-[0-9]*'); do kill -0 "${_n##*-}" 2>/dev/null || ip netns del "$_n"; done
LAB_NS=nr-lab-$$ LAB_PCNS=nr-pc-$$ _lab_net=nr-net-$$ _lab_pids=
if ip netns add "$LAB_NS" 2>/dev/null && ip netns add "$LAB_PCNS" && ip netns add "$_lab_net"; then
  LAB_INET=10.77.0.53 _lab_naver=10.77.0.80 UPDATES_ADDR=10.77.0.90 UPDATES_NS=$_lab_net
  ip -n "$LAB_PCNS" link add "$_lab_if" type veth peer name lan0 netns "$LAB_NS"
  ip -n "$LAB_NS" link add wan0 type veth peer name wan1 netns "$_lab_net"
  ip -n "$LAB_PCNS" addr add "$_lab_ip/$_lab_len" dev "$_lab_if"
  ip -n "$LAB_NS" addr add "$_lab_gw/$_lab_len" dev lan0
  ip -n "$LAB_NS" addr add 10.77.0.1/24 dev wan0
  _lab_peer445=
  for _p in ${_lab_peers//,/ }; do ip -n "$LAB_NS" addr add "${_p%%=*}/32" dev lan0; _lab_peer445+=" ${_p%%=*}:445"; done
  printf '%s www.naver.com\n' "$_lab_naver" > "$FAKEPC/net/dns"
  for _a in $LAB_INET $_lab_naver $UPDATES_ADDR; do ip -n "$_lab_net" addr add "$_a/24" dev wan1; done
  for _l in lo "$_lab_if"; do ip -n "$LAB_PCNS" link set "$_l" up; done
  for _l in lo lan0 wan0; do ip -n "$LAB_NS" link set "$_l" up; done
  for _l in lo wan1; do ip -n "$_lab_net" link set "$_l" up; done
  ip -n "$LAB_PCNS" route add default via "$_lab_gw"
  ip -n "$_lab_net" route add default via 10.77.0.1
  # The gateway answers "unreachable" for what it has no route to (all but the lab, or the internet
  # while wan0 is down).
  ip netns exec "$LAB_NS" sysctl -qw net.ipv4.ip_forward=1
  [ -n "${LAB_PCAP:-}" ] && { ip netns exec "$LAB_PCNS" tcpdump -U -q -i any -w "$LAB_PCAP" 2>/dev/null & _lab_pids+=" $!"; sleep 1; }
  for _l in "$LAB_NS$_lab_peer445" "$LAB_PCNS $_lab_ip:445" "$_lab_net $LAB_INET:53 $LAB_INET:443 $_lab_naver:443"; do
    ip netns exec "${_l%% *}" python3 "$_lab_dir/lab.py" ${_l#* } > "$FAKEPC/net/lab-${_l%% *}.out" 2>&1 & _lab_pids+=" $!"
  done
  for _i in $(seq 50); do [ "$(cat "$FAKEPC"/net/lab-*.out 2>/dev/null | grep -c ready)" = 3 ] && break; sleep 0.1; done
  [ "${LAB_INTERNET:-up}" = down ] && ip -n "$LAB_NS" link set wan0 down
  export LAB_NS LAB_PCNS
else
  ip netns del "$LAB_NS" 2>/dev/null; ip netns del "$LAB_PCNS" 2>/dev/null
  LAB_NS= LAB_PCNS= _lab_ip=127.0.1.1 LAB_INET=127.77.0.53 UPDATES_ADDR= UPDATES_NS=
fi
export LAB_INET UPDATES_ADDR UPDATES_NS
printf '127.0.0.1 localhost\n%s %s\n' "$_lab_ip" "${COMPUTERNAME:-PC}" > "$FAKEPC/net/hosts"
[ -n "$LAB_NS" ] && for _p in ${_lab_peers//,/ }; do
  # A peer that has this PC's name (a cloned PC) is found by address only: the name is this PC's.
  [ "${_p#*=}" != "${COMPUTERNAME:-PC}" ] && printf '%s %s\n' "${_p%%=*}" "${_p#*=}" >> "$FAKEPC/net/hosts"
done
printf 'nameserver %s\n' "$LAB_INET" > "$FAKEPC/net/resolv.conf"

# Points the internet test hosts (appSettings InternetTestHost1/2) of a program's .config at $LAB_INET.
lab_settings() {
  python3 - "$1" "$LAB_INET" <<'EOF'
import os, re, sys
f, addr = sys.argv[1], sys.argv[2]
t = open(f, encoding="utf-8-sig").read() if os.path.exists(f) else '<?xml version="1.0" encoding="utf-8"?>\n<configuration>\n</configuration>\n'
for k in ("InternetTestHost1", "InternetTestHost2"):
    add = '<add key="%s" value="%s" />' % (k, addr)
    if re.search(r'<add key="%s"' % k, t): t = re.sub(r'<add key="%s"[^>]*>' % k, add, t)
    elif "<appSettings>" in t: t = t.replace("<appSettings>", "<appSettings>\n    " + add, 1)
    else: t = t.replace("</configuration>", "  <appSettings>\n    %s\n  </appSettings>\n</configuration>" % add, 1)
open(f, "w", encoding="utf-8").write(t)
EOF
}

lab_down() {
  for _p in $_lab_pids; do kill "$_p" 2>/dev/null; done
  wait $_lab_pids 2>/dev/null
  [ -n "$LAB_NS" ] && ip netns del "$LAB_NS" && ip netns del "$LAB_PCNS" && ip netns del "$_lab_net"
  LAB_NS= _lab_pids=
}
trap lab_down EXIT
