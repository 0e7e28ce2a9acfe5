#!/usr/bin/env python3
"""Stand-in for the central control server (a server that commands other machines is not rebuilt here).

Without arguments it listens on 127.0.0.1 UDP 8206 and prints each keep-alive it
gets (device id, name, state). Given a device id and 0 or 1, it sends the program
one command frame on UDP 8205 (0 = off, 1 = on) and exits.

    python3 stubs/server.py
    python3 stubs/server.py 7130706434 1
"""
import socket
import sys

if __name__ == "__main__":
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    if len(sys.argv) > 2:
        frame = bytes([0x68, 0x0D, 0x00, 0x68, 0x30]) + sys.argv[1].encode("ascii") + bytes([int(sys.argv[2])])
        sock.sendto(frame, ("127.0.0.1", 8205))
        print("sent", frame.hex(" "))
        sys.exit(0)
    sock.bind(("127.0.0.1", 8206))
    print("server stand-in listening on 127.0.0.1:8206", flush=True)
    while True:
        msg, sender = sock.recvfrom(256)
        if len(msg) != 90 or msg[:5] != bytes([0x68, 0x55, 0x00, 0x68, 0x81]):
            print("ignored %d bytes from %s:%d" % (len(msg), *sender), flush=True)
            continue
        name = msg[15:47].rstrip(b"\0").decode("utf-8", "replace")
        checksum = "ok" if sum(msg[4:88]) & 0xFF == msg[88] and msg[89] == 3 else "BAD"
        print("keep-alive: id %s, name %s, state %d, checksum %s" % (msg[5:15].decode("ascii"), name, msg[47], checksum), flush=True)
