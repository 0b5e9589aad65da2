#!/usr/bin/env python3
"""Stand-in for the tunnel service: listens on the named pipe's socket, as a pipe server does
under Mono, and registers itself in the stand-in service manager (the folder SCM_DIR names).

Usage: SCM_DIR=<folder> stubs/tunnel-service.py <pipe> <service>
Accepts and closes connections until SIGTERM or SIGINT, then removes the socket and its file."""
import os, pwd, signal, socket, sys, tempfile

pipe, service = sys.argv[1], sys.argv[2]
sock_path = os.path.join(tempfile.gettempdir(), "CoreFxPipe_" + pipe)
service_file = os.path.join(os.environ["SCM_DIR"], service)

server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
server.bind(sock_path)
server.listen()


def stop(signum, frame):
    os.unlink(sock_path)
    os.unlink(service_file)
    sys.exit(0)


signal.signal(signal.SIGTERM, stop)
signal.signal(signal.SIGINT, stop)
with open(service_file, "w") as f:
    f.write("path=%s %s\naccount=%s\npid=%d\n" % (sys.executable, os.path.abspath(__file__), pwd.getpwuid(os.getuid()).pw_name, os.getpid()))
while True:
    server.accept()[0].close()
