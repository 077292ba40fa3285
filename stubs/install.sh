#!/usr/bin/env bash
# Installs what the build, the run and the stand-ins need on a new machine (as root):
# Mono and Xvfb from Debian's packages, the compilers for the native stand-in, and PowerShell 7.6.10
# as a dotnet tool (the PowerShell stand-in runs the project's scripts in it).
set -e
pkgs="mono-devel libgdiplus xvfb xauth fonts-nanum gcc libx11-dev libgl-dev libgl1-mesa-dri iproute2 python3 x11-utils libasound2 libxtst6 tcpdump"
missing=$(for p in $pkgs; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
if ! command -v pwsh >/dev/null && [ ! -x "$HOME/.dotnet/tools/pwsh" ]; then
  dotnet tool install --tool-path "$HOME/.dotnet/tools" PowerShell --version 7.6.10
fi
