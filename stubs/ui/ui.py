#!/usr/bin/env python3
"""Stand-in of the UI program (not rebuilt): a plain JSON-RPC client of the proxy client's UI pipe.

Under Mono the named pipe evsatix.ui.<NAME> is the Unix socket /tmp/CoreFxPipe_evsatix.ui.<NAME>. The first
connection is the main one: the client ends when it is lost, so this script stays connected until its input ends.
Each input line is one call: a method name, then optionally its parameters as a JSON array, e.g.
    ready
    validateUrl ["evsatix://127.0.0.1:8443/..."]
    loginCredentials ["alice", "secret", false]
Every message the client sends (answers and notifications such as setModel) is printed as one JSON line.
Usage: python3 stubs/ui/ui.py [-u NAME] [--linger SECONDS] < calls
"""
import argparse
import json
import socket
import sys
import threading
import time


def main():
    parser = argparse.ArgumentParser(description="JSON-RPC client of the proxy client's UI pipe")
    parser.add_argument("-u", "--ui", default="global", help="pipe name suffix, as the client's -u (default global)")
    parser.add_argument("--linger", type=float, default=2.0, help="seconds to keep reading after the input ends")
    args = parser.parse_args()

    sock = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    sock.connect("/tmp/CoreFxPipe_evsatix.ui." + args.ui)
    lock = threading.Lock()

    def read():
        for line in sock.makefile("r", encoding="utf-8"):
            with lock:
                print(line.rstrip("\n"), flush=True)
        with lock:
            print("# the client closed the connection", file=sys.stderr, flush=True)

    threading.Thread(target=read, daemon=True).start()
    next_id = 0
    for line in sys.stdin:
        line = line.strip()
        if not line or line.startswith("#"):
            continue
        method, _, rest = line.partition(" ")
        params = json.loads(rest) if rest.strip() else []
        next_id += 1
        message = {"jsonrpc": "2.0", "id": next_id, "method": method, "params": params}
        sock.sendall((json.dumps(message) + "\n").encode("utf-8"))
    time.sleep(args.linger)
    sock.close()


if __name__ == "__main__":
    main()
