#!/usr/bin/env bash
# Launcher for the Linux stand-ins of the Windows print spooler and the USB label printer (see
# winspool.c, usbprinter.c and the README); not part of the setup program.
#   standin.sh usb PORT MODEL           plug in a USB printer on PORT (USB and three digits) whose
#                                       IEEE 1284 ID names MODEL
#   standin.sh driver NAME              install a printer driver
#   standin.sh queue NAME DRIVER PORT   add a print queue (and its driver)
#   standin.sh COMMAND [ARGS...]        run a command with the stand-ins, built first if needed
set -eu
here=$(cd "$(dirname "$0")" && pwd)
export SPOOLER_STUB_DIR=${SPOOLER_STUB_DIR:-$HOME/.p301a-standin/spooler}
export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$HOME/.p301a-standin/registry}
d=$SPOOLER_STUB_DIR
case "${1:-}" in
usb)
  port=$2
  [[ $port =~ ^USB[0-9]{3}$ ]] || { echo "standin.sh: the port is USB and three digits" >&2; exit 2; }
  path="\\\\?\\usb#vid_1234&pid_5678#$port#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}"
  mkdir -p "$d/ports" "$d/usb"
  printf 'USB Monitor' > "$d/ports/$port"
  printf '%s\nMFG:Stand-in;CMD:TSPL;MDL:%s;CLS:PRINTER;\n' "$path" "$3" > "$d/usb/$port"
  # Mono's registry keeps each key in a lowercase folder with its values in values.xml.
  key="$MONO_REGISTRY_PATH/LocalMachine/system/currentcontrolset/control/print/monitors/usb monitor/ports/${port,,}"
  mkdir -p "$key"
  printf '<values>\n<value name="Device Id" type="string">USB\\VID_1234&amp;PID_5678\\%s</value>\n<value name="Device Path" type="string">%s</value>\n</values>\n' "$port" "${path//&/&amp;}" > "$key/values.xml" ;;
driver) mkdir -p "$d/drivers" && : > "$d/drivers/$2" ;;
queue)
  mkdir -p "$d/drivers" "$d/queues/$2/pending" && : > "$d/drivers/$3"
  printf '%s' "$3" > "$d/queues/$2/driver" && printf '%s' "$4" > "$d/queues/$2/port" ;;
""|-h|--help) sed -n '4,9p' "$0" | cut -c3- ;;
*)
  mkdir -p "$here/bin" "$d"
  for lib in winspool.drv:winspool usbprinter:usbprinter; do
    so="$here/bin/lib${lib%%:*}.so" c="$here/${lib##*:}.c"
    [ "$so" -nt "$c" ] || gcc -shared -fPIC -O2 -Wall -o "$so" "$c"
  done
  export LD_LIBRARY_PATH="$here/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
  export LD_PRELOAD="$here/bin/libusbprinter.so${LD_PRELOAD:+ $LD_PRELOAD}"
  exec "$@" ;;
esac
