#!/usr/bin/env python3
"""Stand-in for the browser's side of native messaging, which is not in this code.

Starts the built BrowserHost.exe under Mono, writes each JSON line of the given file (or of
standard input) with a 4-byte little-endian length in front, as the browser does, and prints each
decoded reply.
Usage: python3 stubs/browser.py [requests.jsonl] [path/to/BrowserHost.exe]
"""
import os, struct, subprocess, sys

root = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
host = sys.argv[2] if len(sys.argv) > 2 else os.path.join(root, "BrowserHost/bin/Debug/net48/BrowserHost.exe")
lines = open(sys.argv[1], encoding="utf-8") if len(sys.argv) > 1 else sys.stdin
process = subprocess.Popen(["mono", host], stdin=subprocess.PIPE, stdout=subprocess.PIPE)
for line in lines:
    body = line.strip().encode("utf-8")
    if not body:
        continue
    process.stdin.write(struct.pack("<I", len(body)) + body)
    process.stdin.flush()
    length = process.stdout.read(4)
    if len(length) < 4:
        print("(o host encerrou sem resposta)")
        break
    print(process.stdout.read(struct.unpack("<I", length)[0]).decode("utf-8"), flush=True)
process.stdin.close()
process.wait()
