# The run's own namespaces; sourced by stubs/run.sh. `fakepc_ns CMD...` runs CMD (and all it
# starts) with the fake PC's host name (COMPUTERNAME, what Environment.MachineName reads), its
# memory (/proc/meminfo with MemTotal/MemFree/MemAvailable from cim/Win32_OperatingSystem.json,
# what Mono's ComputerInfo reads) and, when stubs/updates/up.sh made it, $FAKEPC/net/hosts as
# /etc/hosts (the update server's names) and $FAKEPC/net/resolv.conf as /etc/resolv.conf; inside the
# network lab's namespace LAB_PCNS when stubs/lab.sh made it. Only the run's namespace sees these.
# Mono lists every mounted folder as a drive: /run/netns (mounted by `ip netns add`) is replaced there
# by a tmpfs, which it skips, holding the same namespace files, so `ip -n NAME` works inside the run.
fakepc_ns() {
  mkdir -p "$FAKEPC/net"
  python3 - "$FAKEPC" > "$FAKEPC/net/meminfo" <<'EOF'
import json, re, sys
os_ = json.load(open(sys.argv[1] + "/cim/Win32_OperatingSystem.json", encoding="utf-8"))[0]
kb = {"MemTotal": os_["TotalVisibleMemorySize"], "MemFree": os_["FreePhysicalMemory"], "MemAvailable": os_["FreePhysicalMemory"]}
for line in open("/proc/meminfo"):
    k = line.split(":")[0]
    print("%-16s%8d kB" % (k + ":", kb[k]) if k in kb else line, end="" if k not in kb else "\n")
EOF
  ${LAB_PCNS:+ip netns exec "$LAB_PCNS"} unshare -mu sh -c 'hostname "${COMPUTERNAME:-PC}" && mount --bind "$FAKEPC/net/meminfo" /proc/meminfo &&
    { [ ! -f "$FAKEPC/net/hosts" ] || mount --bind "$FAKEPC/net/hosts" /etc/hosts; } &&
    { [ ! -f "$FAKEPC/net/resolv.conf" ] || mount --bind "$FAKEPC/net/resolv.conf" /etc/resolv.conf; } &&
    { ! mountpoint -q /run/netns || { ns=$FAKEPC/net/netns && mkdir -p "$ns" && mount -t tmpfs netns "$ns" &&
      { for n in /run/netns/*; do touch "$ns/${n##*/}" && mount --bind "$n" "$ns/${n##*/}"; done; } &&
      umount -l /run/netns && mount --move "$ns" /run/netns; }; } && exec "$@"' sh "$@"
}
