#!/usr/bin/python3
# Stand-in for the vault FTP server (the backup vault the transfer library uploads to), on Debian's
# python3-pyftpdlib. It has the vault's own behaviour that the client relies on (shared/notes/ftp.md §9):
#  - greeting "220 <banner>" with no encryption key, so the client logs in with plain credentials;
#  - REIN -> 220; USER [serial$$$]user$V.<version>[rcdid] -> 331; PASS -> 332; ACCT -> 230, or 530
#    for a wrong password (or the user's fixed code 531/536/538/334 given on the command line);
#  - binary transfers by default; a REST marker is dropped by any command but PASV/PORT/TYPE/STOR/RETR/APPE;
#  - RMDF <folder> deletes the folder with its contents (a trailing '/' is fine);
#  - an upload to "<name><suffix>" (suffix "1", the client's ST_FileExt) is renamed to "<name>" once the
#    STOR completes; an upload cut short keeps its suffix (so it can be resumed);
#  - a stored "%session$info.ini" gets "[Session] RcdID=<id>" when it has none (the id given at login,
#    else a new one);
#  - LIST lines "perm links owner group size Mon DD HH:MM|YYYY name", single-spaced;
#  - 150 replies read "Opening Binary mode data connection."; error replies carry no ':'.
# All users share the root folder. Binds 127.0.0.1. Prints "vault_server listening on 127.0.0.1:<port>".
# Usage: /usr/bin/python3 stubs/vault_server.py --port 2121 --root /tmp/vault --user alice:secret [--user bob:pw:531]
import argparse
import logging
import os
import re
import shutil
import stat
import sys
import time

from pyftpdlib.authorizers import AuthenticationFailed, DummyAuthorizer
from pyftpdlib.filesystems import AbstractedFS
from pyftpdlib.handlers import DTPHandler, FTPHandler, proto_cmds
from pyftpdlib.ioloop import RetryError
from pyftpdlib.servers import FTPServer

MONTHS = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"]
ACCT_TEXT = {530: "Login incorrect.", 531: "Account Suspended.", 536: "Quota Exceeded.",
             538: "User Quota Exceeded.", 334: "Trial Expired."}
KEEP_REST = {"REST", "PASV", "EPSV", "PORT", "EPRT", "TYPE", "STOR", "RETR", "APPE"}


def login_name(s):
    """'[serial$$$]user$V.<version>[rcdid]' -> (user, rcdid or None)."""
    rcdid = None
    m = re.match(r"^(.*)\[([^\]]*)\]$", s)
    if m:
        s, rcdid = m.group(1), m.group(2).strip() or None
    if "$$$" in s:
        s = s.split("$$$", 1)[1]
    i = s.rfind("$V.")
    if i >= 0:
        s = s[:i]
    return s.strip(), rcdid


def set_rcdid(path, new_id):
    """Fill in [Session] RcdID unless it already has a value. Returns the id in the file."""
    with open(path, "rb") as f:
        raw = f.read()
    bom = raw.startswith(b"\xef\xbb\xbf")
    text = raw.decode("utf-8-sig", errors="surrogateescape")
    nl = "\r\n" if "\r\n" in text or not text else "\n"
    lines = text.splitlines()
    start = next((i for i, l in enumerate(lines) if l.strip().lower() == "[session]"), None)
    if start is None:
        lines += ["[Session]", "RcdID=%s" % new_id]
    else:
        end = next((j for j in range(start + 1, len(lines)) if lines[j].strip().startswith("[")), len(lines))
        key = next((j for j in range(start + 1, end)
                    if lines[j].split("=", 1)[0].strip().lower() == "rcdid"), None)
        if key is not None and "=" in lines[key] and lines[key].split("=", 1)[1].strip():
            return lines[key].split("=", 1)[1].strip()
        if key is not None:
            lines[key] = "RcdID=%s" % new_id
        else:
            while end > start + 1 and not lines[end - 1].strip():
                end -= 1
            lines.insert(end, "RcdID=%s" % new_id)
    out = nl.join(lines) + nl
    with open(path, "wb") as f:
        f.write((b"\xef\xbb\xbf" if bom else b"") + out.encode("utf-8", errors="surrogateescape"))
    return new_id


class VaultFS(AbstractedFS):
    def format_list(self, basedir, listing, ignore_err=True):
        now = time.time()
        for name in listing:
            try:
                st = self.lstat(os.path.join(basedir, name))
            except (OSError, Exception):
                if ignore_err:
                    continue
                raise
            t = time.localtime(st.st_mtime)
            when = ("%02d:%02d" % (t.tm_hour, t.tm_min)) if abs(now - st.st_mtime) < 180 * 86400 else str(t.tm_year)
            line = "%s 1 vault vault %d %s %02d %s %s\r\n" % (
                stat.filemode(st.st_mode), st.st_size, MONTHS[t.tm_mon - 1], t.tm_mday, when, name)
            yield line.encode("utf8", self.cmd_channel.unicode_errors)


class VaultDTP(DTPHandler):
    # A data connection reset by the client ends an upload as incomplete (426, no commit);
    # pyftpdlib would take it for a normal end of file.
    def recv(self, buffer_size):
        try:
            data = self.socket.recv(buffer_size)
        except ConnectionResetError:
            if self.receive:
                raise
            self.handle_close()
            return b""
        except (BlockingIOError, InterruptedError):
            raise RetryError
        if not data:
            self.handle_close()
            return b""
        return data

    def close(self):
        # The upload is committed (renamed, RcdID filled in) before the 226 reply goes out.
        resp, self._resp = self._resp, None
        DTPHandler.close(self)
        if resp:
            self.cmd_channel.respond(resp[0], logfun=resp[1])

    def handle_error(self):
        if isinstance(sys.exc_info()[1], ConnectionResetError):
            self._resp = ("426 Connection reset by client; transfer aborted.", logging.getLogger("pyftpdlib").info)
            self.close()
        else:
            DTPHandler.handle_error(self)


class VaultHandler(FTPHandler):
    proto_cmds = dict(proto_cmds)
    proto_cmds["ACCT"] = dict(perm=None, auth=False, arg=None, help="Syntax: ACCT <SP> account.")
    proto_cmds["REIN"] = dict(proto_cmds["REIN"], auth=False)
    proto_cmds["RMDF"] = dict(perm="d", auth=True, arg=True, help="Syntax: RMDF <SP> folder (delete with contents).")
    dtp_handler = VaultDTP
    abstracted_fs = VaultFS
    user_codes = {}      # user -> fixed ACCT reply code
    commit_suffix = "1"
    next_rcdid = [1001]

    def __init__(self, *a, **kw):
        FTPHandler.__init__(self, *a, **kw)
        self._current_type = "i"
        self._vault_pass = None
        self._vault_rcdid = None

    def flush_account(self):
        FTPHandler.flush_account(self)
        self._current_type = "i"
        self._vault_pass = None

    def respond(self, resp, logfun=logging.getLogger("pyftpdlib").debug):
        if resp[:4] in ("150 ", "125 "):
            resp = resp[:4] + "Opening Binary mode data connection."
        elif resp[:1] in ("4", "5"):
            resp = resp[:4] + resp[4:].replace(":", " -")
        FTPHandler.respond(self, resp, logfun)

    def pre_process_command(self, line, cmd, arg):
        if cmd not in KEEP_REST:
            self._restart_position = 0
        FTPHandler.pre_process_command(self, line, cmd, arg)

    def ftp_REIN(self, line):
        self.flush_account()
        self.respond("220 Service ready for new user.")

    def ftp_PASS(self, line):
        if self.authenticated:
            self.respond("503 User already authenticated.")
        elif not self.username:
            self.respond("503 Login with USER first.")
        else:
            self._vault_pass = line
            self.respond("332 Need account for login.")

    def ftp_ACCT(self, line):
        if self.authenticated:
            self.respond("503 User already authenticated.")
            return
        if not self.username or self._vault_pass is None:
            self.respond("503 Login with USER and PASS first.")
            return
        user, rcdid = login_name(self.username)
        try:
            self.authorizer.validate_authentication(user, self._vault_pass, self)
        except AuthenticationFailed:
            self.respond("530 Login incorrect.")
            self.log("USER '%s' failed login." % user)
            return
        code = self.user_codes.get(user)
        if code:
            self.respond("%d %s" % (code, ACCT_TEXT.get(code, "Login refused.")))
            return
        self.username = user
        self._vault_rcdid = rcdid
        self.handle_auth_success(self.authorizer.get_home_dir(user), self._vault_pass,
                                 self.authorizer.get_msg_login(user))

    def ftp_RMDF(self, path):
        if os.path.realpath(path) == os.path.realpath(self.fs.root):
            self.respond("550 The root folder cannot be deleted.")
        elif not os.path.isdir(path):
            self.respond("550 No such folder.")
        else:
            try:
                shutil.rmtree(path)
            except OSError as err:
                self.respond("550 %s." % (err.strerror or "Cannot delete folder"))
            else:
                self.respond("250 Folder deleted.")

    def on_file_received(self, file):
        name = os.path.basename(file)
        if name.lower() == "%session$info.ini":
            rid = self._vault_rcdid
            if not rid:
                rid = str(self.next_rcdid[0])
                self.next_rcdid[0] += 1
            set_rcdid(file, rid)
        elif self.commit_suffix and name.endswith(self.commit_suffix) and len(name) > len(self.commit_suffix):
            os.replace(file, file[:-len(self.commit_suffix)])


def main():
    p = argparse.ArgumentParser(description="Stand-in for the vault FTP server.")
    p.add_argument("--port", type=int, default=2121, help="0 picks a free port (printed on start)")
    p.add_argument("--root", required=True, help="folder served as '/'")
    p.add_argument("--user", action="append", default=[], metavar="NAME:PASSWORD[:CODE]",
                   help="a user; CODE (531, 536, 538, 334) makes ACCT refuse that user with it")
    p.add_argument("--banner", default="Welcome to RBS Server", help="greeting text after '220 '")
    p.add_argument("--commit-suffix", default="1", help="upload suffix removed once a STOR completes ('' = off)")
    p.add_argument("--rcdid-start", type=int, default=1001, help="first session RcdID handed out")
    p.add_argument("--idle-timeout", type=int, default=300, help="seconds before an idle session is closed")
    p.add_argument("--verbose", action="store_true")
    a = p.parse_args()

    logging.basicConfig(level=logging.DEBUG if a.verbose else logging.WARNING, stream=sys.stderr)
    root = os.path.abspath(a.root)
    os.makedirs(root, exist_ok=True)
    auth = DummyAuthorizer()
    for spec in a.user:
        parts = spec.split(":")
        if len(parts) < 2:
            p.error("--user wants NAME:PASSWORD[:CODE]")
        name, password = parts[0], parts[1]
        auth.add_user(name, password, root, perm="elradfmwMT", msg_login="User logged in.")
        if len(parts) > 2 and parts[2]:
            VaultHandler.user_codes[name] = int(parts[2])
    VaultHandler.authorizer = auth
    VaultHandler.banner = a.banner
    VaultHandler.commit_suffix = a.commit_suffix
    VaultHandler.next_rcdid = [a.rcdid_start]
    VaultHandler.timeout = a.idle_timeout or None
    server = FTPServer(("127.0.0.1", a.port), VaultHandler)
    print("vault_server listening on 127.0.0.1:%d" % server.address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.close_all()


if __name__ == "__main__":
    main()
