#!/usr/bin/env python3
"""Stand-in for the Valralio USB device and its bootloader, on a pty.

python3 stubs/valralio_device.py [LINK]   (LINK defaults to /dev/ttyACM0)

A frame 0x02 ... 0x03 (0x10 escapes a byte: value = next byte - 0x10) holding 0x50 gets the ID,
any other frame its decoded bytes back. Outside a frame: 0x51 gets the ID; 'E' or 'U' erases the
flash image and answers 'E'; 'P' starts programming, after which each line up to '\r' gets '.'
(an Intel HEX record with a right checksum) or '!' back, until the end-of-file record.
"""
import os
import signal
import sys
import tty

DEVICE_ID = b"Valralio BL 1"


class Device:
    def __init__(self, fd):
        self.fd = fd
        self.frame = None
        self.escaped = False
        self.programming = False
        self.line = b""
        self.flash = {}
        self.lines = self.data_bytes = self.bad_lines = 0

    def reply(self, data):
        os.write(self.fd, data)

    def receive(self, byte):
        if self.programming:
            self.program(byte)
        elif self.frame is not None:
            self.framed(byte)
        elif byte == 0x02:
            self.frame = b""
        elif byte == 0x51:
            print("boot ID requested", flush=True)
            self.reply(DEVICE_ID)
        elif byte in b"EU":
            self.flash = {}
            print("flash erased (%s)" % chr(byte), flush=True)
            self.reply(b"E")
        elif byte == ord("P"):
            self.programming = True
            self.line = b""
            self.lines = self.data_bytes = self.bad_lines = 0
            print("programming started", flush=True)

    def framed(self, byte):
        if self.escaped:
            self.frame += bytes([(byte - 0x10) & 0xFF])
            self.escaped = False
        elif byte == 0x10:
            self.escaped = True
        elif byte == 0x03:
            frame, self.frame = self.frame, None
            if frame == b"\x50":
                print("test command: ID sent", flush=True)
                self.reply(DEVICE_ID)
            else:
                print("frame %s looped back" % frame.hex(), flush=True)
                self.reply(frame)
        else:
            self.frame += bytes([byte])

    def program(self, byte):
        if byte == ord("\n"):
            return
        if byte != ord("\r"):
            self.line += bytes([byte])
            return
        line, self.line = self.line.decode("ascii", "replace"), b""
        self.lines += 1
        record = self.record(line)
        if record is None:
            self.bad_lines += 1
            self.reply(b"!")
            return
        self.reply(b".")
        address, kind, data = record
        if kind == 0:
            for i, value in enumerate(data):
                self.flash[address + i] = value
            self.data_bytes += len(data)
        elif kind == 1:
            self.programming = False
            print("programmed %d lines, %d bytes, %d bad lines"
                  % (self.lines, self.data_bytes, self.bad_lines), flush=True)

    @staticmethod
    def record(line):
        """(address, type, data) of an Intel HEX record whose checksum is right, else None."""
        try:
            raw = bytes.fromhex(line[1:])
        except ValueError:
            return None
        if not line.startswith(":") or len(raw) < 5 or len(raw) != raw[0] + 5 or sum(raw) & 0xFF:
            return None
        return (raw[1] << 8) | raw[2], raw[3], raw[4:-1]


def main():
    link = sys.argv[1] if len(sys.argv) > 1 else "/dev/ttyACM0"
    master, slave = os.openpty()
    tty.setraw(master)
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    print("device on %s (%s)" % (link, os.ttyname(slave)), flush=True)

    def stop(signum, frame):
        os.remove(link)
        print("device stopped", flush=True)
        sys.exit(0)

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    device = Device(master)
    while True:
        for byte in os.read(master, 4096):
            device.receive(byte)


if __name__ == "__main__":
    main()
