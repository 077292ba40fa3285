#!/usr/bin/env bash
# Runs a program of the project on the fake PC (Windows stand-ins, see the README):
#   stubs/run.sh NorneRia [args] | PelneLin [args] | test [xunit args]
# Copies stubs/machine to a fresh folder ($FAKEPC; kept if the caller named it, else removed at the
# end), points the Windows folders, the registry and PATH into it, starts Xvfb if DISPLAY is unset.
set -u
S=$(cd "$(dirname "$0")" && pwd); ROOT=$(dirname "$S")
case "${1:-}" in
  NorneRia) exe=$ROOT/NorneRia/src/bin/Debug/net48/NorneRia.exe ;;
  PelneLin) exe=$ROOT/RalteVel/src/PelneLin/bin/Debug/net48/PelneLin.exe ;;
  test) exe=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe ;;
  *) echo "usage: $0 NorneRia|PelneLin|test [args]" >&2; exit 2 ;;
esac
shift

# pwsh (PowerShell dotnet tool) is found on PATH or in the real user's ~/.dotnet/tools.
export PATH="$S/bin:$PATH:$HOME/.dotnet/tools"
if [ -n "${FAKEPC:-}" ]; then keep=1; mkdir -p "$FAKEPC"; else keep=; FAKEPC=$(mktemp -d "${TMPDIR:-/tmp}/fakepc.XXXXXX"); fi
export FAKEPC=$(cd "$FAKEPC" && pwd)
cp -a "$S/machine/." "$FAKEPC/"

# The Windows environment: Mono's special folders follow HOME and the XDG variables.
export HOME=$FAKEPC/home
export USERPROFILE=$HOME LOCALAPPDATA=$HOME/AppData/Local APPDATA=$HOME/AppData/Roaming
export XDG_DATA_HOME=$LOCALAPPDATA XDG_CONFIG_HOME=$APPDATA TEMP=$LOCALAPPDATA/Temp
export TMP=$TEMP TMPDIR=$TEMP
export SystemDrive=C: SystemRoot=$FAKEPC/C/Windows windir=$FAKEPC/C/Windows ProgramData=$FAKEPC/C/ProgramData
export ProgramFiles="$FAKEPC/C/Program Files" ProgramW6432="$FAKEPC/C/Program Files"
export ComSpec=$S/bin/cmd.exe
while IFS='=' read -r k v; do [ -n "$k" ] && [ "${k#\#}" = "$k" ] && export "$k=$v"; done < "$S/machine/env.txt"
mkdir -p "$HOME/Desktop" "$HOME/Documents" "$TEMP" "$APPDATA" "$ProgramData"
# The native stand-in (libwinstub.so) is built next to NorneRia.exe; test runs load it from there.
export LD_LIBRARY_PATH="$ROOT/NorneRia/src/bin/Debug/net48${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# Mono's X input method crashes on Hangul keys (Xutf8LookupString): the programs run without it.
export MONO_WINFORMS_XIM_STYLE=disabled
export MONO_IOMAP=all MONO_REGISTRY_PATH=$FAKEPC/registry SHELL_LOG=$FAKEPC/shell.log

# Mono config: the system one plus the dllmaps of stubs/mono.config.
export MONO_CONFIG=$FAKEPC/mono.config
{ sed '/<\/configuration>/d' /etc/mono/config; sed '/<\/\?configuration>/d' "$S/mono.config"; echo '</configuration>'; } > "$MONO_CONFIG"

xvfb=
if [ -z "${DISPLAY:-}" ]; then
  # Xvfb takes a free display itself and writes its number once ready (-displayfd), so runs started
  # together each get their own.
  Xvfb -displayfd 3 -screen 0 1600x1000x24 -nolisten tcp 3>"$FAKEPC/display" >/dev/null 2>&1 & xvfb=$!
  for _ in $(seq 100); do [ -s "$FAKEPC/display" ] && break; sleep 0.1; done
  export DISPLAY=:$(head -1 "$FAKEPC/display")
  python3 "$S/wm.py" 2>/dev/null &   # maximize on this bare display (stubs/wm.py); ends with it
fi

# (A name with parentheses can only be set through env.)
# 자료 백업: the fake PC's folder E/ is presented as an external drive. Mono lists mount points as
# drives (none is DriveType.Removable on Linux); a bind mount shows as a fixed drive other than the
# Windows one. It is made in a mount namespace of this run only, so the real machine never sees it.
mkdir -p "$FAKEPC/E"
# The update server stand-in and the run's namespaces (stubs/updates/up.sh, stubs/ns.sh). A program
# starts in System32 (Mono's Environment.SystemDirectory is empty, so System32 paths are relative).
# The network lab (stubs/lab.sh) goes first: the update server is one of its hosts. Its internet host
# stands for the fixed addresses of the program's internet check (its .config, or the tests' one).
. "$S/lab.sh"; . "$S/updates/up.sh"; . "$S/ns.sh"
case "$exe" in *xunit*) [ -n "${1:-}" ] && lab_settings "$1.config" ;; *NorneRia.exe) lab_settings "$exe.config" ;; esac
case "$exe" in *xunit*) ;; *) cd "$FAKEPC/C/Windows/System32" ;; esac
# FAKEPC_ADMIN=0: the program runs as a plain user (Mono counts root as an administrator) in a user
# namespace of this run, so its not-admin branches show; the stand-ins then refuse admin work.
asuser=; [ "${FAKEPC_ADMIN:-}" = 0 ] && asuser="unshare --user --map-user=1000 --map-group=1000"
fakepc_ns sh -c 'mount --bind "$FAKEPC/E" "$FAKEPC/E" && exec "$@"' sh $asuser \
  env "ProgramFiles(x86)=$FAKEPC/C/Program Files (x86)" mono --config "$MONO_CONFIG" "$exe" "$@"; rc=$?
# A program the run's program started (a restart as admin, an update's new exe) keeps the run.
left() { for p in $(ip netns pids "${LAB_PCNS:-none}" 2>/dev/null); do case " $_lab_pids " in *" $p "*) ;; *) return 0 ;; esac; done; return 1; }
case "$exe" in *xunit*) ;; *) while left; do sleep 1; done ;; esac
updates_down; lab_down
[ -n "$xvfb" ] && kill "$xvfb"
[ -z "$keep" ] && rm -rf "$FAKEPC"
exit $rc
