#!/bin/sh
# Stand-in for the Windows print spooler's printers: CUPS queues with the PPD beside this script.
#   C4P_Office   the default printer (device file:///dev/null)
#   C4P_Labels   a second local printer (device file:///dev/null)
#   C4P_Network  a printer whose device is on the network (ipp://127.0.0.1:8631/ipp/print), stopped,
#                so Windows would show it paused
# Usage (as root): stubs/printers.sh   Starts cupsd when it is not running, then creates the
# queues; running it again changes nothing. The winspool stand-in (stubs/native/winspool.c)
# answers from these queues.
set -e
ppd="$(cd "$(dirname "$0")" && pwd)/c4p-printer.ppd"
conf=/etc/cups/cups-files.conf
grep -q '^FileDevice Yes' "$conf" || echo 'FileDevice Yes' >> "$conf"
if ! lpstat -r | grep -q 'is running'; then
    cupsd
    for i in $(seq 50); do lpstat -r | grep -q 'is running' && break; sleep 0.2; done
fi
lpadmin -p C4P_Office -E -v file:///dev/null -P "$ppd" -D "Cmd4Printer office printer" -L "Office"
lpadmin -p C4P_Labels -E -v file:///dev/null -P "$ppd" -D "Cmd4Printer label printer" -L "Store"
lpadmin -p C4P_Network -v ipp://127.0.0.1:8631/ipp/print -P "$ppd" -D "Cmd4Printer network printer" -L "Floor 2"
cupsaccept C4P_Network
cupsdisable C4P_Network
lpadmin -d C4P_Office
