#!/usr/bin/python3
"""Stand-in for the phone app's FTP server, on Debian's python3-pyftpdlib.

Serves ROOT on 127.0.0.1:PORT with one user and anonymous login, answers the phone's own commands
(FSIZ, TRQU, APIF, SVER, SDPR, ISDM), XCRC, and "502 Command not recognized" to anything else, and
keeps its SD card in the folder "SD>" that "SD>/..." paths reach from any working folder.
"""
import argparse
import os
import zlib

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.filesystems import AbstractedFS
from pyftpdlib.handlers import FTPHandler, proto_cmds
from pyftpdlib.servers import FTPServer

SD_CARD = "SD>"
PHONE_COMMANDS = {"FSIZ": True, "TRQU": True, "APIF": True}
SD_COMMANDS = {"SVER": False, "SDPR": None, "ISDM": False}


class PhoneFileSystem(AbstractedFS):
    def ftp2fs(self, ftppath):
        if ftppath.startswith(SD_CARD):
            ftppath = "/" + ftppath
        return super().ftp2fs(ftppath)

    def format_mlsx(self, basedir, listing, perms, facts, ignore_err=True):
        # Python writes octal as "0o755"; FTP clients read "0755".
        for line in super().format_mlsx(basedir, listing, perms, facts, ignore_err):
            yield line.replace(b"unix.mode=0o", b"unix.mode=0")


class PhoneHandler(FTPHandler):
    abstracted_fs = PhoneFileSystem

    def __init__(self, conn, server, ioloop=None):
        super().__init__(conn, server, ioloop)
        self._extra_feats.append("XCRC")
        self._current_facts.append("unix.mode")

    def pre_process_command(self, line, cmd, arg):
        if cmd not in self.proto_cmds:
            self.respond("502 Command not recognized.")
            return
        super().pre_process_command(line, cmd, arg)

    def _plain_success(self, arg=None):
        self.respond("200 OK.")

    ftp_FSIZ = ftp_TRQU = ftp_APIF = ftp_SVER = ftp_ISDM = _plain_success

    def ftp_SDPR(self, arg):
        if arg.upper() == "REQ":
            self.respond("200 SD Card Permission Request Successful")
        else:
            self.respond("200 SD Card Permission Granted")

    def ftp_XCRC(self, path):
        try:
            with self.fs.open(path, "rb") as file:
                crc = 0
                for block in iter(lambda: file.read(65536), b""):
                    crc = zlib.crc32(block, crc)
        except OSError as err:
            self.respond("550 %s." % err.strerror)
            return
        self.respond("250 %08X" % crc)


def make_commands(with_sd_card, with_mlsd):
    commands = dict(proto_cmds)
    offered = dict(PHONE_COMMANDS, **(SD_COMMANDS if with_sd_card else {}))
    for name, takes_arg in offered.items():
        commands[name] = dict(perm=None, auth=True, arg=takes_arg, help="Phone command.")
    commands["XCRC"] = dict(perm="r", auth=True, arg=True, help="Syntax: XCRC <SP> file-name.")
    if not with_mlsd:
        del commands["MLSD"], commands["MLST"]
    return commands


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("root")
    parser.add_argument("port", type=int)
    parser.add_argument("--user", default="phone")
    parser.add_argument("--password", default="secret")
    parser.add_argument("--no-sd-card", action="store_true", help="a phone without SD card support")
    parser.add_argument("--no-mlsd", action="store_true", help="a server without machine listings")
    args = parser.parse_args()
    root = os.path.abspath(args.root)
    if not args.no_sd_card:
        os.makedirs(os.path.join(root, SD_CARD), exist_ok=True)
    authorizer = DummyAuthorizer()
    authorizer.add_user(args.user, args.password, root, perm="elradfmwMT")
    authorizer.add_anonymous(root, perm="elradfmwMT")
    PhoneHandler.authorizer = authorizer
    PhoneHandler.proto_cmds = make_commands(not args.no_sd_card, not args.no_mlsd)
    PhoneHandler.passive_ports = None
    FTPServer(("127.0.0.1", args.port), PhoneHandler).serve_forever()


if __name__ == "__main__":
    main()
