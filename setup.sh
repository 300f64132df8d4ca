#!/usr/bin/env bash
# Installs from Debian's packages what the build, the tests and the start need (run as root).
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-runtime mono-devel libmono-system-windows-forms4.0-cil libmono-system-management4.0-cil \
    gcc libx11-dev libxres-dev xvfb xauth trayer xdotool imagemagick x11-utils x11-apps >/dev/null
