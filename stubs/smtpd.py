# Mail server stand-in for mail.mailer.example, not a mail server: Debian's aiosmtpd on the
# submission port, which asks for STARTTLS before anything else, then for AUTH, checked against the
# accounts file (one "user password" a line, read again at each login), and prints each message it
# takes to stdout. TLS 1.0 is allowed because Mono's SmtpClient offers no later version.
# Usage: python3 smtpd.py HOST PORT CERTFILE KEYFILE ACCOUNTS
import asyncio
import ssl
import sys

from aiosmtpd.handlers import Debugging
from aiosmtpd.smtp import SMTP, AuthResult

host, port, certfile, keyfile, accounts = sys.argv[1:]
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.minimum_version = ssl.TLSVersion.TLSv1
context.set_ciphers("DEFAULT:@SECLEVEL=0")
context.load_cert_chain(certfile, keyfile)


def authenticate(server, session, envelope, mechanism, auth_data):
    with open(accounts) as f:
        known = [line.rstrip("\n").split(" ", 1) for line in f]
    return AuthResult(success=[auth_data.login.decode(), auth_data.password.decode()] in known, handled=False)


loop = asyncio.new_event_loop()
loop.run_until_complete(loop.create_server(
    lambda: SMTP(Debugging(), tls_context=context, require_starttls=True, authenticator=authenticate, auth_required=True),
    host, int(port)))
loop.run_forever()
