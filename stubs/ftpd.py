"""Stands in for the FTP server that error reports go to: Debian's pyftpdlib, started with the
arguments of `python3 -m pyftpdlib`, that also answers SIZE in ASCII mode, as most servers do.
FtpWebRequest sends no TYPE before SIZE, and pyftpdlib alone refuses SIZE in ASCII mode."""
import runpy
from pyftpdlib.handlers import FTPHandler

size = FTPHandler.ftp_SIZE


def ftp_SIZE(self, path):
    kept, self._current_type = self._current_type, 'i'
    try:
        return size(self, path)
    finally:
        self._current_type = kept


FTPHandler.ftp_SIZE = ftp_SIZE
runpy.run_module('pyftpdlib', run_name='__main__')
