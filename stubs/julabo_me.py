#!/usr/bin/env python3
"""Stand-in for the unit: a JULABO ME thermostat bath on a pseudo-terminal (not the device).

Prints the path of the serial end (/dev/pts/N) as its first line, then answers on it:
  out_sp_00 V  stores V as the setpoint, no answer
  in_sp_00     answers the setpoint, CR
  in_pv_00     answers the bath temperature (it sits at the setpoint), CR
Any other command gets no answer. Commands end in CR. Runs until killed.
"""
import os
import tty

master, serial_end = os.openpty()
tty.setraw(serial_end)
print(os.ttyname(serial_end), flush=True)

setpoint = 20.0
line = b""
while True:
    line += os.read(master, 256)
    while b"\r" in line:
        command, line = line.split(b"\r", 1)
        words = command.decode("ascii", "replace").split()
        if len(words) == 2 and words[0] == "out_sp_00":
            try:
                setpoint = float(words[1])
            except ValueError:
                pass
        elif words in (["in_sp_00"], ["in_pv_00"]):
            os.write(master, b"%.2f\r" % setpoint)
