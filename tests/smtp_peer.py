# SMTP peer for the ESmtpMail tests: Debian's aiosmtpd on 127.0.0.1, on a free port printed on stdout.
# Accepts user/secret by AUTH LOGIN, answers 550 for refused@example.com, and writes each message
# it receives, after lines telling its envelope, to a file in the folder given; stops when stdin closes.
import os, socket, sys
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult, LoginPassword

folder = sys.argv[1]

class Handler:
    async def handle_RCPT(self, server, session, envelope, address, rcpt_options):
        if address == "refused@example.com":
            return "550 mailbox unavailable"
        envelope.rcpt_tos.append(address)
        return "250 OK"

    async def handle_DATA(self, server, session, envelope):
        head = "X-Peer-Auth: %s\r\nX-Peer-Rcpt: %s\r\n" % (bool(session.authenticated), ",".join(envelope.rcpt_tos))
        with open(os.path.join(folder, "%d.eml" % len(os.listdir(folder))), "wb") as f:
            f.write(head.encode() + envelope.original_content)
        return "250 OK"

def authenticator(server, session, envelope, mechanism, auth_data):
    ok = isinstance(auth_data, LoginPassword) and auth_data.login == b"user" and auth_data.password == b"secret"
    return AuthResult(success=ok, handled=False)

probe = socket.socket()
probe.bind(("127.0.0.1", 0))
port = probe.getsockname()[1]
probe.close()
controller = Controller(Handler(), hostname="127.0.0.1", port=port, authenticator=authenticator, auth_require_tls=False)
controller.start()
print(port, flush=True)
sys.stdin.read()
controller.stop()
