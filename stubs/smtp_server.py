#!/usr/bin/python3
"""Stand-in SMTP server for tests and tries; not part of FTPSync.

Runs Debian's python3-aiosmtpd on 127.0.0.1:PORT, takes AUTH LOGIN and PLAIN for the one
user and password given, plain or implicit TLS (--tls, with a certificate it makes), and
writes each message it receives to DIR as N.eml, headed by X-Envelope-From and
X-Envelope-To lines.
Usage: /usr/bin/python3 smtp_server.py PORT DIR USER PASSWORD [--tls]
"""
import os
import ssl
import subprocess
import sys
import tempfile
import time

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword


class Saver:
    def __init__(self, folder):
        self.folder = folder

    async def handle_DATA(self, server, session, envelope):
        count = len(os.listdir(self.folder))
        head = "X-Envelope-From: %s\r\nX-Envelope-To: %s\r\n" % (
            envelope.mail_from, ", ".join(envelope.rcpt_tos))
        with open(os.path.join(self.folder, "%d.eml" % (count + 1)), "wb") as f:
            f.write(head.encode() + envelope.original_content)
        return "250 Message accepted for delivery"


def make_tls_context():
    folder = tempfile.mkdtemp()
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2",
                    "-subj", "/CN=localhost", "-keyout", key, "-out", cert],
                   check=True, capture_output=True)
    context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    context.load_cert_chain(cert, key)
    return context


def main():
    port, folder, user, password = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
    os.makedirs(folder, exist_ok=True)

    def authenticator(server, session, envelope, mechanism, auth_data):
        ok = (isinstance(auth_data, LoginPassword) and auth_data.login == user.encode()
              and auth_data.password == password.encode())
        return AuthResult(success=ok, handled=False)

    context = make_tls_context() if "--tls" in sys.argv[5:] else None
    controller = Controller(Saver(folder), hostname="127.0.0.1", port=port,
                            authenticator=authenticator, auth_required=True,
                            auth_require_tls=False, ssl_context=context)
    controller.start()
    print("listening on 127.0.0.1:%d" % port, flush=True)
    try:
        while True:
            time.sleep(3600)
    finally:
        controller.stop()


if __name__ == "__main__":
    main()
