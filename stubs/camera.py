# Stand-in for the cameras' restart CGI (Axis /axis-cgi/restart.cgi) that NmsCamera.Reboot
# (http, port 80) and Reboot_Https (https, port 443) call with HTTP Basic authentication.
# Usage: python3 camera.py CERT_AND_KEY.pem   (credentials: CAMERA_USER, CAMERA_PASSWORD)
# Prints one line per restart (and per refused request or error) on standard output.
import base64, os, ssl, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

USER = os.environ.get("CAMERA_USER", "root")
PASSWORD = os.environ.get("CAMERA_PASSWORD", "camPass1")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/axis-cgi/restart.cgi":
            return self.reply(404, "Not found.")
        user, password = None, None
        auth = self.headers.get("Authorization", "")
        if auth.startswith("Basic "):
            try:
                user, _, password = base64.b64decode(auth[6:]).decode().partition(":")
            except ValueError:
                pass
        if user != USER or password != PASSWORD:
            if user is not None:
                self.say("refused", user)
            return self.reply(401, "Unauthorized.", [("WWW-Authenticate", 'Basic realm="AXIS_camera"')])
        self.say("restart", user)
        self.reply(200, "Restarting.")

    def say(self, what, user):
        print(f"camera: {what} over {self.server.scheme} from {self.client_address[0]} user {user}", flush=True)

    def reply(self, code, text, headers=()):
        body = (text + "\r\n").encode()
        self.send_response(code)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        pass


class Server(ThreadingHTTPServer):
    def handle_error(self, request, client_address):
        print(f"camera: {self.scheme} error from {client_address[0]}: {sys.exc_info()[1]}", flush=True)


def serve(port, scheme, pem=None):
    server = Server(("127.0.0.1", port), Handler)
    server.scheme = scheme
    if pem:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(pem)
        server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    return threading.Thread(target=server.serve_forever)


if __name__ == "__main__":
    threads = [serve(80, "http"), serve(443, "https", sys.argv[1])]
    print(f"camera: listening on 127.0.0.1:80 and :443 (user {USER})", flush=True)
    for t in threads:
        t.start()
    for t in threads:
        t.join()
