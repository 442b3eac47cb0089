# Stand-in for the update server: serves a folder over FTP on 127.0.0.1 with Debian's pyftpdlib.
# Run: /usr/bin/python3 stubs/ftpserver.py FOLDER PORT USER PASSWORD
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer


class UpdateHandler(FTPHandler):
    # Mono's FtpWebRequest sends SIZE without TYPE I, and pyftpdlib refuses SIZE in ASCII mode
    def ftp_SIZE(self, path):
        self._current_type = 'i'
        return FTPHandler.ftp_SIZE(self, path)


folder, port, user, password = sys.argv[1:5]
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, folder, perm='elr')
UpdateHandler.authorizer = authorizer
FTPServer(('127.0.0.1', int(port)), UpdateHandler).serve_forever()
