#!/usr/bin/env python3
"""Device stand-in: plays a USB power unit or serial battery on a pseudo-terminal linked at a path.

It computes nothing: each request gets the reply that the reply file gives for it, and the file is
read again for every request, so values can change while a program runs. A reply file line is
    REQUEST REPLY
split at the first space; both sides take Python escapes (\\x00, \\r, \\x20 for a space in a
request). Lines that are empty or start with '#' are skipped; a request with no line gets no
reply; one with several lines gets each reply in turn, each its own report or line.

  hid    mode: reads whole reports of REPORT_LENGTH bytes (65 when not given), report id first;
              the request is the report less its id and trailing zero bytes; the reply goes back
              as one report (id 0, cut or padded with zeros to the report length).
  serial mode: a request is the bytes up to a carriage return; the reply goes back ending in one.

usage: device_standin.py hid|serial LINK_PATH REPLY_FILE [REPORT_LENGTH]
The link is removed on SIGTERM or SIGINT."""
import os, pty, signal, sys, tty


def decode(text):
    return text.encode("latin-1").decode("unicode_escape").encode("latin-1")


def replies(path):
    table = {}
    with open(path, encoding="latin-1") as f:
        for line in f:
            line = line.rstrip("\r\n")
            if not line.strip() or line.startswith("#"):
                continue
            request, _, reply = line.partition(" ")
            table.setdefault(decode(request), []).append(decode(reply))
    return table


def main():
    mode, link, reply_file = sys.argv[1:4]
    length = int(sys.argv[4]) if len(sys.argv) > 4 else 65
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)

    def stop(*_):
        if os.path.islink(link):
            os.remove(link)
        sys.exit(0)

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    print("device stand-in (%s) at %s -> %s" % (mode, link, os.ttyname(slave)), flush=True)
    pending = b""
    while True:
        pending += os.read(master, 4096)
        while True:
            if mode == "hid":
                if len(pending) < length:
                    break
                request, pending = pending[1:length].rstrip(b"\0"), pending[length:]
            else:
                if b"\r" not in pending:
                    break
                request, _, pending = pending.partition(b"\r")
            answers = replies(reply_file).get(request, [])
            print("request %r -> replies %r" % (request, answers), flush=True)
            for reply in answers:
                if mode == "hid":
                    os.write(master, (b"\0" + reply)[:length].ljust(length, b"\0"))
                else:
                    os.write(master, reply + b"\r")


if __name__ == "__main__":
    main()
