#!/usr/bin/env python3
"""Stand-in for one network lighting/power controller (a device is not rebuilt here).

Listens on UDP at the given loopback address and port, keeps an on/off state,
answers the 14-byte status query with the 7-byte reply fe 14 05 0a state sum ff,
switches on at the open command and off at the close command, and prints each
command it gets.

    python3 stubs/device.py 127.0.0.2 [4001]
"""
import socket
import sys

QUERY, OPEN, CLOSE = 0x0A, 0x52, 0x53  # byte 10 of the 14-byte command

if __name__ == "__main__":
    address = (sys.argv[1], int(sys.argv[2]) if len(sys.argv) > 2 else 4001)
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(address)
    print("device stand-in on %s:%d, off" % address, flush=True)
    state = 0
    while True:
        cmd, sender = sock.recvfrom(256)
        if len(cmd) != 14 or cmd[7] != 0xFE or cmd[13] != 0xFF or sum(cmd[8:12]) & 0xFF != cmd[12]:
            print("ignored %s from %s:%d" % (cmd.hex(" "), *sender), flush=True)
        elif cmd[10] == QUERY:
            sock.sendto(bytes([0xFE, 0x14, 0x05, 0x0A, state, (0x23 + state) & 0xFF, 0xFF]), sender)
        elif cmd[10] in (OPEN, CLOSE):
            state = 1 if cmd[10] == OPEN else 0
            print("%s command, now %s" % ("open" if state else "close", "on" if state else "off"), flush=True)
