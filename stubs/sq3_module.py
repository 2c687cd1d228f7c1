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
Usage: python3 stubs/sq3_module.py [port]   (default 3)
"""
import os
import sys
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
    os.symlink(os.ttyname(slave), link)
    print("SQ3 stand-in on " + link, flush=True)
    pins, regs, line = {}, {}, b""
    while True:
        for byte in os.read(master, 256):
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
