/*
 * Maps exceptions from the Rebex FTP library and the network stack onto the contract's exception
 * types. The choice depends on the exception type, on the server's reply code and on whether a
 * proxy is configured. Overloads that take proxy settings blame the proxy address for connection
 * failures when the connection type is not Direct, and otherwise fall back to the plain overloads.
 * Several overloads simply return their input.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using FtpTransferCore.ClientSettings;
using FtpTransferCore.FtpComponentContract.Exceptions;
using Rebex.Net;

namespace RebexFtpComponent
{
    /// <summary>
    /// Turns the FTP library's exceptions into the contract's. What it does not know comes back
    /// unchanged.
    /// </summary>
    public class ExceptionConverter
    {
        /// <summary>
        /// These are standard FTP reply codes: 530 means not logged in and 550 means file
        /// unavailable.
        /// </summary>
        private const int _notLoggedInErrorCode = 530;
        private const int _fileUnavailableErrorCode = 550;

        public Exception Convert(FtpException exception)
        {
            // Without a server reply, only the library's multi-file message is recognised, by its
            // start. Any other such exception is returned unchanged.
            if (exception.Response == null)
            {
                return exception.Message.StartsWith("Multi-file operations are not supported")
                    ? new MultiFileOperationsNotAllowedException()
                    : exception;
            }
            // A 530 reply becomes WrongFtpCredentialsException with the server's text, and a 550
            // reply becomes FileOrFolderUnavailableException. Any other code, 421 for example, is
            // returned as it came.
            switch (exception.Response.Code)
            {
                case _notLoggedInErrorCode:
                    return new WrongFtpCredentialsException(exception.Response.Description);
                case _fileUnavailableErrorCode:
                    return new FileOrFolderUnavailableException();
                default:
                    return exception;
            }
        }

        public Exception Convert(FtpException exception, IProxySettings proxySettings)
        {
            // A connect to a proxy that fails below FTP means the proxy can't be reached.
            if (IsProxyUsed(proxySettings) && exception.Response == null && exception.InnerException is IOException)
                return new WrongProxyIpException();
            // Failures that carry a reply, or that happen without a proxy, get the plain mapping.
            return Convert(exception);
        }

        public Exception Convert(SocketException exception)
        {
            return exception;
        }

        public Exception Convert(SocketException exception, IProxySettings proxySettings)
        {
            // With any connection type but Direct, every socket error becomes
            // WrongProxyIpException. With Direct or null settings it is returned unchanged.
            return IsProxyUsed(proxySettings) ? new WrongProxyIpException() : exception;
        }

        /// <summary>
        /// The inner exception decides the result. A failed authentication blames the proxy's
        /// credentials, a socket error blames its address, and anything else passes through.
        /// </summary>
        public Exception Convert(ProxySocketException exception)
        {
            if (exception.InnerException is AuthenticationException)
                return new WrongProxyCredentialsException();
            if (exception.InnerException is SocketException)
                return new WrongProxyIpException();
            return exception;
        }

        public Exception Convert(TlsException exception)
        {
            return exception;
        }

        public Exception Convert(IOException exception)
        {
            return exception;
        }

        public Exception Convert(ArgumentException exception, IProxySettings proxySettings)
        {
            // A bad proxy host string ends up here.
            return IsProxyUsed(proxySettings) ? new WrongProxyIpException() : exception;
        }

        /// <summary>
        /// The exception is returned as is; the proxy settings are not read.
        /// </summary>
        public Exception Convert(WrongProxyCredentialsException exception, IProxySettings proxySettings)
        {
            return exception;
        }

        /// <summary>
        /// Null settings count as a direct connection.
        /// </summary>
        private static bool IsProxyUsed(IProxySettings proxySettings)
        {
            return proxySettings != null && proxySettings.ConnectionType != ProxyConnectionType.Direct;
        }
    }
}
