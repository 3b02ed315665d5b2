#!/usr/bin/env bash
# Builds the STAND-IN D-PDU API library (not a real VCI driver) into stubs/build/libpdu_stand_in.so.
# Usage: bash stubs/build.sh   (from any directory; needs gcc; x86-64 or arm64 Linux)
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
mkdir -p "$here/build"
"${CC:-gcc}" -std=c11 -D_GNU_SOURCE -O2 -g -Wall -Wextra -Werror -fPIC -shared -fvisibility=hidden -pthread \
    -o "$here/build/libpdu_stand_in.so" "$here/pdu_stand_in.c"
echo "built $here/build/libpdu_stand_in.so"
