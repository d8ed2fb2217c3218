/*
 * Declares the exceptions the FTP contract raises in place of library errors. Only the
 * FTP-credentials exception carries a message; the others carry nothing but their type.
 */
using System;

namespace FtpTransferCore.FtpComponentContract.Exceptions
{
    public class NetworkNotAvailableException : Exception
    {
    }

    public class WrongProxyCredentialsException : Exception
    {
    }

    public class WrongFtpCredentialsException : Exception
    {
        public WrongFtpCredentialsException(string message) : base(message)
        {
        }
    }

    public class WrongProxyIpException : Exception
    {
    }

    public class SetUnixFilePermissionsFailedException : Exception
    {
    }

    public class MultiFileOperationsNotAllowedException : Exception
    {
    }

    public class FileOrFolderUnavailableException : Exception
    {
    }
}
