#!/usr/bin/env python3
# Stand-in for the game's update server (HTTP, 127.0.0.1:8090) and login server (TCP, 127.0.0.1:2108).
# Usage: python3 stubs/server.py [folder]   (folder defaults to stubs/; <folder>/launcher/news.txt
# answers at http://127.0.0.1:8090/launcher/news.txt). The login server only accepts connections.
import functools
import http.server
import os
import socketserver
import sys
import threading

folder = sys.argv[1] if len(sys.argv) > 1 else os.path.dirname(os.path.abspath(__file__))
socketserver.TCPServer.allow_reuse_address = True
login = socketserver.ThreadingTCPServer(("127.0.0.1", 2108), socketserver.BaseRequestHandler)
threading.Thread(target=login.serve_forever, daemon=True).start()
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
http.server.ThreadingHTTPServer(("127.0.0.1", 8090), handler).serve_forever()
