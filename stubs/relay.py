"""Stands in for the mail relay service that Email.sendMailSendGridNew posts to.

Listens on 127.0.0.1 (port from the first argument), takes POST /emails/send with the JSON of
SendGridEmail, and delivers the message over SMTP to the local server (127.0.0.1:2525, or
RELAY_SMTP_PORT). Answers 400 for a request without a sender address or recipients, 502 when the
SMTP server refuses, 200 once delivered.
"""
import json
import os
import smtplib
import sys
from email.message import EmailMessage
from email.utils import formataddr
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SMTP_PORT = int(os.environ.get("RELAY_SMTP_PORT", "2525"))


def addresses(items):
    return [formataddr((item.get("Name") or "", item["Email"])) for item in items or [] if item and item.get("Email")]


def build_message(data):
    sender = data.get("From") or {}
    tos = addresses(data.get("Tos"))
    if not sender.get("Email") or not tos:
        return None
    message = EmailMessage()
    message["From"] = formataddr((sender.get("Name") or "", sender["Email"]))
    message["To"] = ", ".join(tos)
    if addresses(data.get("CCs")):
        message["Cc"] = ", ".join(addresses(data.get("CCs")))
    if data.get("ReplyTo") and data["ReplyTo"].get("Email"):
        message["Reply-To"] = data["ReplyTo"]["Email"]
    message["Subject"] = data.get("Subject") or ""
    if data.get("HtmlBodyContent"):
        message.set_content(data["HtmlBodyContent"], subtype="html")
    else:
        message.set_content(data.get("PlainTextBodyContent") or "")
    recipients = tos + addresses(data.get("CCs")) + addresses(data.get("BCCs"))
    return message, recipients


class RelayHandler(BaseHTTPRequestHandler):
    def answer(self, status, text):
        body = text.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        if self.path != "/emails/send":
            return self.answer(404, "not found")
        length = int(self.headers.get("Content-Length") or 0)
        try:
            data = json.loads(self.rfile.read(length).decode("utf-8"))
        except ValueError:
            return self.answer(400, "body is not JSON")
        built = build_message(data)
        if built is None:
            return self.answer(400, "a sender address and at least one recipient are required")
        message, recipients = built
        try:
            with smtplib.SMTP("127.0.0.1", SMTP_PORT, timeout=30) as smtp:
                smtp.send_message(message, to_addrs=recipients)
        except (OSError, smtplib.SMTPException) as error:
            return self.answer(502, "SMTP delivery failed: %s" % error)
        return self.answer(200, "sent")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), RelayHandler).serve_forever()
