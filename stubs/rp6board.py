#!/usr/bin/env python3
# Stand-in for an RP6 board in its bootloader, which these machines do not have: it links PORT to
# a pseudo terminal, answers the upload protocol as board "RP6 Base" version "1.0" and writes its
# 32 KB flash to IMAGE after each page. Usage: python3 stubs/rp6board.py PORT IMAGE
import os, signal, sys, tty

port, image = sys.argv[1], sys.argv[2]
flash = bytearray(b"\xff" * 0x8000)
boot_section = 0x7000
master, slave = os.openpty()
tty.setraw(slave)
if os.path.lexists(port):
    os.remove(port)
os.symlink(os.ttyname(slave), port)


def stop(*_):
    os.remove(port)
    sys.exit(0)


signal.signal(signal.SIGTERM, stop)
signal.signal(signal.SIGINT, stop)


def read(count):
    data = b""
    while len(data) < count:
        data += os.read(master, count - len(data))
    return data


while True:
    command = read(1)
    if command == b"I":
        os.write(master, b"RP6;RP6 Base;1.0\n")
    elif command == b"W":
        frame = read(131)
        address = frame[0] << 8 | frame[1]
        if sum(frame[:130]) & 0xFF != frame[130] or address >= boot_section:
            os.write(master, b"-")
        else:
            flash[address:address + 128] = frame[2:130]
            with open(image, "wb") as out:
                out.write(flash)
            os.write(master, b"+")
    elif command == b"Q":
        os.write(master, b"+")
