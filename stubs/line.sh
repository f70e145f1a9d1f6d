#!/usr/bin/env bash
# Stand-in for the RS485 line and the boards on it. Builds the modem-line preload library
# (ttyioctl.c), links one end of a socat pty pair as /dev/ttyUSB0, answers the other end with
# the board stand-in (dsp_device.py) for the nodes in DSP_NODES (default 1, that is C1P1), and
# runs the given command with the library preloaded.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -o "$here/ttyioctl.so" "$here/ttyioctl.c" -ldl
rm -f /tmp/dsp-device
socat pty,raw,echo=0,link=/dev/ttyUSB0 pty,raw,echo=0,link=/tmp/dsp-device &
socat_pid=$!
while [ ! -e /tmp/dsp-device ]; do sleep 0.1; done
python3 -u "$here/dsp_device.py" /tmp/dsp-device ${DSP_NODES:-1} &
device_pid=$!
trap 'kill $device_pid $socat_pid' EXIT
LD_PRELOAD="$here/ttyioctl.so" "$@"
