#!/usr/bin/env python3
"""Stand-in for the game server: a TCP listener on 127.0.0.1 at the given port that accepts and
closes connections, so the launcher can show the server as online. Usage: gameserver.py PORT"""
import socket, sys

server = socket.create_server(("127.0.0.1", int(sys.argv[1])))
while True:
    conn, _ = server.accept()
    conn.close()
