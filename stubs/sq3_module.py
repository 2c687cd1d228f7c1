#!/usr/bin/env python3
"""Stand-in for the SQ3 firing module, not part of the program: the device this machine lacks.

Opens a pseudo-terminal and links it as COM<port> in the working directory, where Mono's
SerialPort looks for the port name "COM<port>". It answers each carriage-return-ended command
that DownloadDlg and UploadDlg send, and keeps the module's state while it runs:
  $10<pin><macro><ms><d0><d1>  stores an entry of one of the 32 pins and answers 00 (FF otherwise);
                               $10 without an entry, such as $1080, gets no answer
  $90<pin>                     answers the 18 hex characters stored, or the pin with time FFFFFFFF
  $12<id><mode> / $92          stores / answers the 4-character id and 2-character mode code
  $15<reg><value> / $95<reg>   stores / answers a register, such as the timeout at 00
  v, *IDN?                     answer a version and an identity line; anything else answers 00
Replies the program leaves unread are dropped when it closes the port, as a serial port starts
empty when it is opened again.
Usage: python3 stubs/sq3_module.py [port]   (default 3)
"""
import os
import sys
import termios
import time
import tty

PINS = 32


def answer(cmd, pins, regs):
    if cmd == "v":
        return "SQ3 stand-in 1.0"
    if cmd == "*IDN?":
        return "SQ3 firing module stand-in"
    if cmd.startswith("$10"):
        if len(cmd) < 21:
            return None
        pin = int(cmd[3:5], 16)
        if pin >= PINS:
            return "FF"
        pins[pin] = cmd[3:21]
        return "00"
    if cmd.startswith("$90"):
        return pins.get(int(cmd[3:5], 16), cmd[3:5] + "0000FFFFFFFF0000")
    if cmd.startswith("$12"):
        regs["id"] = cmd[3:9]
        return "00"
    if cmd == "$92":
        return regs.get("id", "000000")
    if cmd.startswith("$15"):
        regs[cmd[3:5]] = cmd[5:]
        return "00"
    if cmd.startswith("$95"):
        return regs.get(cmd[3:5], "0000")
    return "00"


def main():
    link = "COM" + (sys.argv[1] if len(sys.argv) > 1 else "3")
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    name = os.ttyname(slave)
    os.close(slave)
    os.symlink(name, link)
    print("SQ3 stand-in on " + link, flush=True)
    pins, regs, line = {}, {}, b""
    while True:
        try:
            data = os.read(master, 256)
        except OSError:
            # No one has the port open: drop the replies that are still queued for it.
            unread = os.open(name, os.O_RDWR | os.O_NOCTTY | os.O_NONBLOCK)
            termios.tcflush(unread, termios.TCIFLUSH)
            os.close(unread)
            time.sleep(0.05)
            continue
        for byte in data:
            if byte == 0x0D:
                cmd = line.decode("ascii", "replace").strip("\x1b\n ")
                reply = answer(cmd, pins, regs)
                if reply is not None:
                    os.write(master, (reply + "\r").encode("ascii"))
                line = b""
            else:
                line += bytes([byte])


if __name__ == "__main__":
    main()
