/*
 * Wraps one Rebex Ftp client behind the IFtpComponent contract, forwarding its progress, command
 * and response events and turning library exceptions into the contract's exceptions.
 * OpenConnection picks one of three paths from the proxy type: a raw FTP-proxy login sequence, a
 * direct connect, or a socket-level proxy. Every path logs in, then records the root directory and
 * the server OS. Transfers send an FSIZ command before the data and a TRQU command carrying a
 * small JSON object with the file name afterwards. Queries that the server rejects with 500 or 502
 * fall back to directory listings. Several methods briefly change the working directory or client
 * settings on the shared client and set them back, so calls on one instance run one after another.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading.Tasks;
using DSUtilities.IO.FileSystemUtilities;
using FtpTransferCore.ClientSettings;
using FtpTransferCore.FtpComponentContract;
using FtpTransferCore.FtpComponentContract.Enums;
using FtpTransferCore.FtpComponentContract.Exceptions;
using Newtonsoft.Json;
using Rebex;
using Rebex.IO;
using Rebex.Net;
using Path = DSUtilities.IO.FileSystemUtilities.Path;
using FileSystemItem = DSUtilities.IO.FileSystemUtilities.FileSystemItem;
using CommandSentEventArgs = FtpTransferCore.FtpComponentContract.EventArgs.CommandSentEventArgs;
using ResponseReadEventArgs = FtpTransferCore.FtpComponentContract.EventArgs.ResponseReadEventArgs;
using TransferProgressChangedEventArgs = FtpTransferCore.FtpComponentContract.EventArgs.TransferProgressChangedEventArgs;

namespace RebexFtpComponent
{
    /// <summary>
    /// All operations share the single _ftp client, so the working directory, proxy, transfer type
    /// and list settings set by one call are seen by the next. Subclasses can override Connect, and
    /// CopyToAnotherServer reads the destination component's _ftp directly.
    /// </summary>
    public class FtpComponent : IFtpComponent
    {
        /// <summary>
        /// 530 is the standard FTP reply for "not logged in". Only the FTP-proxy login steps test
        /// for it, to tell wrong credentials from other failures.
        /// </summary>
        private const int _notLoggedInErrorCode = 530;
        private readonly ExceptionConverter _exceptionConverter;
        /// <summary>
        /// Reset to false at the start of each mobile upload and set to true by AbortTransfer. The
        /// chunk loops read it before every chunk.
        /// </summary>
        private bool _isStopRequest;
        protected readonly Ftp _ftp;

        /// <summary>
        /// Stays null until TransferModeSettings is assigned. While it is null, SetTransferType
        /// leaves the client's transfer type unchanged.
        /// </summary>
        private ITransferModeSettings _transferModeSettings;

        /// <summary>
        /// Event handlers are attached once here. ForceListHiddenFiles is switched on as the normal
        /// state, and the listing and delete fallbacks switch it off only briefly before setting it
        /// back to true.
        /// </summary>
        public FtpComponent(IFtpConnectionSettings ftpConnectionSettings)
        {
            FtpConnectionSettings = ftpConnectionSettings;
            _ftp = new Ftp();
            AddEventHandlers();
            _exceptionConverter = new ExceptionConverter();
            _ftp.Settings.ForceListHiddenFiles = true;
        }

       
        private void AddEventHandlers()
        {
            _ftp.TransferProgressChanged += Ftp_TransferProgressChanged;
            _ftp.CommandSent += Ftp_CommandSent;
            _ftp.ResponseRead += Ftp_ResponseRead;
        }

        /// <summary>
        /// Forwards only the library's byte count. The mobile upload loops detach this handler, so
        /// during them only MobileProgressChanged reports progress.
        /// </summary>
        private void Ftp_TransferProgressChanged(object sender, FtpTransferProgressChangedEventArgs e)
        {
            RaiseFtpTransferProgressChanged(e);
        }

        private void RaiseFtpTransferProgressChanged(FtpTransferProgressChangedEventArgs eventArgs)
        {
            var ftpEventArgs = new TransferProgressChangedEventArgs(eventArgs.BytesTransferred);
            TransferProgressChanged?.Invoke(this, ftpEventArgs);
        }

        private void Ftp_CommandSent(object sender, FtpCommandSentEventArgs e)
        {
            RaiseCommandSent(e.Command);
        }

        private void RaiseCommandSent(string command)
        {
            CommandSent?.Invoke(this, new CommandSentEventArgs(command));
        }

        private void Ftp_ResponseRead(object sender, FtpResponseReadEventArgs e)
        {
            RaiseResponseReceived(e.Response);
        }

        private void RaiseResponseReceived(string response)
        {
            ResponseReceived?.Invoke(this, new ResponseReadEventArgs(response));
        }

        public event EventHandler<TransferProgressChangedEventArgs> TransferProgressChanged;
        /// <summary>
        /// Raised once per chunk by the mobile upload methods with the running total of bytes sent,
        /// not the size of the chunk.
        /// </summary>
        public event EventHandler<TransferProgressChangedEventArgs> MobileProgressChanged;
        public event EventHandler<CommandSentEventArgs> CommandSent;
        public event EventHandler<ResponseReadEventArgs> ResponseReceived;
         

        public bool IsBusy => _ftp.IsBusy;

        public string RootDirectory { get; private set; }

        public ServerOsName ServerOsName { get; private set; }

        /// <summary>
        /// The setter takes minutes and stores milliseconds, but the getter returns the stored
        /// milliseconds. For example, setting 2 stores 120000, and reading it back gives 120000.
        /// </summary>
        public int TimeOut
        {
            get => _ftp.Timeout;
            set => _ftp.Timeout = (int)TimeSpan.FromMinutes(value).TotalMilliseconds;
        }

        public IFtpConnectionSettings FtpConnectionSettings { get; private set; }

        /// <summary>
        /// Write-only. The settings decide ASCII or binary mode per file path when SetTransferType
        /// runs.
        /// </summary>
        public ITransferModeSettings TransferModeSettings
        {
            set => _transferModeSettings = value;
        }

        /// <summary>
        /// The network check and the passive flag come before any socket work. After the chosen
        /// path has connected and logged in, the current directory is stored as RootDirectory and
        /// the OS name is queried. Any exception in that block goes to HandleException with the
        /// proxy settings, which always throws a converted or original exception.
        /// </summary>
        public void OpenConnection()
        {
            var settings = FtpConnectionSettings;
            // This check sits outside the try block, so NetworkNotAvailableException reaches the
            // caller unconverted.
            if (!IsNetworkAvailable())
                throw new NetworkNotAvailableException();
            _ftp.Passive = settings.Mode == FtpMode.Passive;
            try
            {
                // Ftp uses the command-based proxy login. Direct connects plainly. Every other
                // connection type, such as Socks4, Socks5 or Http, goes through the socket-proxy
                // path.
                switch (settings.ProxySetting.ConnectionType)
                {
                    case ProxyConnectionType.Ftp:
                        OpenConnectionThroughFtpProxy(settings);
                        break;
                    case ProxyConnectionType.Direct:
                        OpenConnectionWithoutProxy(settings);
                        break;
                    default:
                        OpenConnectionThroughOtherProxy(settings);
                        break;
                }
                // Stored exactly as the library returns it, without the leading-slash and "SD>"
                // normalisation that GetCurrentDirectory applies.
                RootDirectory = _ftp.GetCurrentDirectory();
                ServerOsName = GetServerOsName();
            }
            catch (Exception ex)
            {
                HandleException(ex, settings.ProxySetting);
            }
        }

        private static bool IsNetworkAvailable() => System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable();

        /// <summary>
        /// Connects the control channel to the proxy host itself and logs in only by sending the
        /// login sequence commands. Login(settings) is not called on this path.
        /// </summary>
        private void OpenConnectionThroughFtpProxy(IFtpConnectionSettings settings)
        {
            ConnectToFtpProxyServer(settings.ProxySetting);
            LoginOnFtpProxyServer(settings.GetProxyLoginSequence(), settings.ProxySetting);
        }

        private void ConnectToFtpProxyServer(IProxySettings ps)
        {
            try
            {
                // An already open connection is reused, so a second OpenConnection skips the
                // connect and only sends the login sequence again.
                if (!IsConnectionOpen())
                    _ftp.Connect(ps.HostAddress, ps.Port);
            }
            catch (FtpException e)
            {
                throw _exceptionConverter.Convert(e, ps);
            }
        }

        /// <summary>
        /// Exceptions from the state query are passed to HandleException, which converts and
        /// rethrows them, so callers see contract exceptions rather than library ones.
        /// </summary>
        public bool IsConnectionOpen()
        {
            try
            {
                return _ftp.GetConnectionState().Connected;
            }
            catch (Exception e)
            {
                HandleException(e);
                return false;
            }
        }

        /// <summary>
        /// Each command is sent and exactly one reply is read. The reply is checked against the
        /// template entry at the same index, so the template list must have at least as many
        /// entries as the sequence. FtpException is converted without proxy context, while the
        /// credential exceptions thrown by the check pass through untouched.
        /// </summary>
        private void LoginOnFtpProxyServer(IList<string> proxyLoginSequence, IProxySettings proxySetting)
        {
            try
            {
                for (int i = 0; i < proxyLoginSequence.Count(); i++)
                {
                    _ftp.SendCommand(proxyLoginSequence[i]);
                    FtpResponse response = _ftp.ReadResponse();
                    ThrowOnIncorrectUserNameOrPassword(proxySetting.ProxyLoginSequenceTemplate[i], response);
                }
            }
            catch (FtpException e)
            {
                throw _exceptionConverter.Convert(e);
            }
        }

        /// <summary>
        /// Only reply code 530 throws; every other code, including error codes, lets the loop go
        /// on. The template text decides whose credentials were wrong. Proxy credential errors
        /// carry no detail, while FTP credential errors carry the server's description.
        /// </summary>
        private static void ThrowOnIncorrectUserNameOrPassword(string command, FtpResponse response)
        {
            if (response.Code == _notLoggedInErrorCode)
            {
                if (IsProxyError(command))
                {
                    throw new WrongProxyCredentialsException();
                }
                throw new WrongFtpCredentialsException(response.Description);
            }
        }

        /// <summary>
        /// The template entry is checked rather than the filled-in command, so the placeholder
        /// names mark which step sends proxy credentials.
        /// </summary>
        private static bool IsProxyError(string command)
        {
            return command.Contains("proxy_user") || command.Contains("proxy_pass");
        }

        /// <summary>
        /// The proxy is cleared only when a new connection is opened. Login runs every time, also
        /// on a connection that is already open.
        /// </summary>
        private void OpenConnectionWithoutProxy(IFtpConnectionSettings settings)
        {
            if (!IsConnectionOpen())
            {
                ResetProxySettings();
                Connect(settings);
            }
            Login(settings);
        }

        private void ResetProxySettings()
        {
            // Replaces any proxy set by an earlier socket-proxy connection on this same client
            // before a direct connect.
            _ftp.Proxy = new FtpProxy();
        }

        /// <summary>
        /// Used by the direct and socket-proxy paths but not by the FTP-proxy path, which calls
        /// _ftp.Connect itself.
        /// </summary>
        protected virtual void Connect(IFtpConnectionSettings settings)
        {
            _ftp.Connect(settings.Host, settings.Port);
        }

        /// <summary>
        /// Anonymous login sends "anonymous" as both user name and password.
        /// </summary>
        private void Login(IFtpConnectionSettings settings)
        {
            if (settings.UseAnonymousCredential)
            {
                _ftp.Login("anonymous", "anonymous");
            }
            else
            {
                _ftp.Login(settings.UserName, settings.Password);
            }
        }

        /// <summary>
        /// Order matters: the probe connection first surfaces proxy errors, then the proxy is
        /// placed on the client, and only then does the real connect and login run through it.
        /// </summary>
        private void OpenConnectionThroughOtherProxy(IFtpConnectionSettings settings)
        {
            CheckProxySettings(settings.ProxySetting);
            SetProxySettings(settings.ProxySetting);
            if (!IsConnectionOpen())
                Connect(settings);
            Login(settings);
        }

        /// <summary>
        /// The host string is validated before any socket work, then a throwaway ProxySocket
        /// connects to the proxy's own host and port. ProxySocketException is converted here, and
        /// other exceptions go to the caller unchanged.
        /// </summary>
        private void CheckProxySettings(IProxySettings ps)
        {
            FtpProxy ftpProxy = CreateFtpProxy(ps);
            try
            {
                if (!ProxySocket.IsValidHost(ps.HostAddress))
                    throw new WrongProxyIpException();
                // The probe connection to the proxy has a 60000 ms (one minute) timeout. It is
                // closed right away, also when it fails, and is only used to surface proxy errors
                // before the real connect.
                var proxySocket = new ProxySocket(ftpProxy) { Timeout = 60000 };
                try
                {
                    proxySocket.Connect(ps.HostAddress, ps.Port);
                }
                finally
                {
                    proxySocket.Close();
                }
            }
            catch (ProxySocketException e)
            {
                throw _exceptionConverter.Convert(e);
            }
        }

        /// <summary>
        /// Maps the three socket-proxy types. Any other type, Direct or Ftp included, leaves the
        /// type as None. Credentials are attached only when IsAuthenticationRequired is true.
        /// </summary>
        private static FtpProxy CreateFtpProxy(IProxySettings ftpProxySetting)
        {
            FtpProxyType proxyType = FtpProxyType.None;
            switch (ftpProxySetting.ConnectionType)
            {
                case ProxyConnectionType.Socks4:
                    proxyType = FtpProxyType.Socks4;
                    break;
                case ProxyConnectionType.Socks5:
                    proxyType = FtpProxyType.Socks5;
                    break;
                case ProxyConnectionType.Http:
                    proxyType = FtpProxyType.HttpConnect;
                    break;
            }

            FtpProxy ftpProxy = new FtpProxy(
                proxyType,
                ftpProxySetting.HostAddress,
                ftpProxySetting.Port);
            if (ftpProxySetting.IsAuthenticationRequired)
                ftpProxy.Credentials = new NetworkCredential(
                    ftpProxySetting.UserName, ftpProxySetting.Password);

            return ftpProxy;
        }

        private void SetProxySettings(IProxySettings ftpProxySetting)
        {
            // A null setting or Direct leaves whatever proxy the client already has.
            if (ftpProxySetting != null && ftpProxySetting.ConnectionType != ProxyConnectionType.Direct)
            {
                _ftp.Proxy = CreateFtpProxy(ftpProxySetting);
            }
        }

        /// <summary>
        /// The system name is lowercased and checked for "unix" first, so a name containing both
        /// words counts as Unix. For example, "UNIX Type: L8" gives Unix, "Windows_NT" gives
        /// Windows, and anything else gives Unknown. A 500 or 502 reply also gives Unknown, and
        /// other FTP errors are rethrown.
        /// </summary>
        private ServerOsName GetServerOsName()
        {
            try
            {
                string systemName = _ftp.GetSystemName();

                if (systemName.ToLower().Contains("unix"))
                {
                    return ServerOsName.Unix;
                }

                return systemName.ToLower().Contains("windows")
                    ? ServerOsName.Windows
                    : ServerOsName.Unknown;
            }
            catch (FtpException ex)
            {
                if (IsOperationNotSupportedByServer(ex))
                {
                    return ServerOsName.Unknown;
                }
                throw;
            }
        }

        /// <summary>
        /// 500 and 502 are the standard FTP replies for an unrecognised or unimplemented command. A
        /// missing response object counts as not unsupported.
        /// </summary>
        private static bool IsOperationNotSupportedByServer(FtpException ex)
        {
            return ex.Response != null && (ex.Response.Code == 500 || ex.Response.Code == 502);
        }

        /// <summary>
        /// The type checks run in order and the first match is thrown after conversion with proxy
        /// context. Unmatched types are rethrown as they are, so this method never returns
        /// normally.
        /// </summary>
        private void HandleException(Exception exception, IProxySettings proxySetting)
        {
            if (exception is WrongProxyCredentialsException)
                throw _exceptionConverter.Convert(exception as WrongProxyCredentialsException, proxySetting);
            if (exception is SocketException)
                throw _exceptionConverter.Convert(exception as SocketException, proxySetting);
            if (exception is FtpException)
                throw _exceptionConverter.Convert(exception as FtpException, proxySetting);
            if (exception is TlsException)
                throw _exceptionConverter.Convert(exception as TlsException);
            if (exception is ArgumentException)
                throw _exceptionConverter.Convert(exception as ArgumentException, proxySetting);
            throw exception;
        }

        /// <summary>
        /// Same idea without proxy context. It adds IOException but has no ArgumentException or
        /// proxy-credential branch, so an ArgumentOutOfRangeException from GetTransferType is
        /// rethrown unconverted.
        /// </summary>
        private void HandleException(Exception exception)
        {
            if (exception is SocketException)
                throw _exceptionConverter.Convert(exception as SocketException);
            if (exception is FtpException)
                throw _exceptionConverter.Convert(exception as FtpException);
            if (exception is TlsException)
                throw _exceptionConverter.Convert(exception as TlsException);
            if (exception is IOException)
                throw _exceptionConverter.Convert(exception as IOException);
            throw exception;
        }

        /// <summary>
        /// The FSIZ command carries the whole local file length, not what remains. The stream is
        /// positioned at resumeOffset and resumeOffset is also passed to PutFile. On success a
        /// completion report goes out, and unlike UploadFile, no report is sent on failure.
        /// GetLocalFileSize runs inside the try block here, so a missing local file surfaces
        /// through the IOException conversion.
        /// </summary>
        public void ResumeFileUpload(string localPath, string remotePath, long resumeOffset)
        {
            try
            {
                var fileSize = GetLocalFileSize(localPath);
                SendFileSize((ulong)fileSize, remotePath);
                using (FileStream stream = new FileStream(localPath, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Seek(resumeOffset, SeekOrigin.Begin);
                    _ftp.PutFile(stream, remotePath, resumeOffset, -1);
                    // Collapses double slashes and takes the last path segment. If that segment
                    // still starts with "SD>", the three characters are dropped and the file name
                    // is taken again. A name "a.txt" is then sent as TRQU {"C":["a.txt"]}.
                    remotePath = remotePath.Replace("//", "/");
                    string fileName = Path.GetFileName(remotePath);
                    if (fileName.StartsWith("SD>"))
                    {
                        fileName = Path.GetFileName(fileName.Substring(3));
                    }
                    var fileNames = new[] { fileName };
                    var json = JsonConvert.SerializeObject(fileNames);
                    InformTransferManuallyStopped("{\"C\":" + json + "}");
                    stream.Close();
                }
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        /// <summary>
        /// For "SD&gt;" paths the name is the text after the last '/'. For example,
        /// "SD&gt;/docs/a.txt" of 1200 bytes sends "FSIZ 1200 a.txt", and a path with no '/' gives
        /// the whole path. Exactly one reply is read and its code is not checked, which keeps
        /// replies paired with commands.
        /// </summary>
        public void SendFileSize(ulong fileSize, string remotePath)
        {
            remotePath = remotePath.Replace("//", "/");
            string fileName;
            if (remotePath.StartsWith("SD>"))
            {
                fileName = remotePath.Substring(remotePath.LastIndexOf('/') + 1);
            }
            else
            {
                fileName = Path.GetFileName(remotePath);
            }

            _ftp.SendCommand("FSIZ "+ fileSize + " " + fileName);
            _ftp.ReadResponse();
        }

        /// <summary>
        /// FileInfo.Length throws FileNotFoundException when the file does not exist. In UploadFile
        /// and UploadMobileFile this call sits outside the try block, so that exception is not
        /// converted.
        /// </summary>
        private long GetLocalFileSize(string path)
        {
            return new FileInfo(path).Length;
        }

        /// <summary>
        /// The stream is opened before the try block, so a failure to open it produces no report
        /// and no conversion. The order is transfer type, FSIZ, data, then the "C" report. Failures
        /// send an "R" report before conversion, except for the empty-file 552 case. The stream is
        /// closed in every path that opened it.
        /// </summary>
        public void UploadFile(string localPath, string remotePath)
        {
            var fileSize = GetLocalFileSize(localPath);

            FileStream stream = new FileStream(localPath, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite);
            try
            {
                SetTransferType(localPath);
                SendFileSize((ulong) fileSize, remotePath);
                _ftp.PutFile(stream, remotePath);
                remotePath = remotePath.Replace("//", "/");
                string fileName = Path.GetFileName(remotePath);
                if (fileName.StartsWith("SD>"))
                {
                    fileName = Path.GetFileName(fileName.Substring(3));
                }
                var fileNames = new[] { fileName };
                string json = JsonConvert.SerializeObject(fileNames);
                InformTransferManuallyStopped("{\"C\":" + json + "}");
            }
            catch (Exception e)
            {
                // A 552 reply for a zero-length local file is treated as success, and the method
                // returns with no TRQU report at all.
                if (e is FtpException && IsEmptyFileUploadFailedDueToStorageUnavailability((FtpException)e, stream))
                {
                    return;
                }

                remotePath = remotePath.Replace("//", "/");
                string fileName = Path.GetFileName(remotePath);
                if (fileName.StartsWith("SD>"))
                {
                    fileName = Path.GetFileName(fileName.Substring(3));
                }
                var fileNames = new[] { fileName };
                string json = JsonConvert.SerializeObject(fileNames);
                // The failure report is sent before conversion. If this command itself throws, its
                // converted exception leaves the catch block in place of e.
                InformTransferManuallyStopped("{\"R\":" + json + "}");
                
                HandleException(e);
            }
            finally
            {
                stream.Close();
            }
        }

        /// <summary>
        /// Uploads in fixed-size pieces: the first with PutFile and the rest with AppendFile. Any
        /// existing remote file is deleted first, and FSIZ goes out before the data. The desktop
        /// progress event is suppressed for the whole call. On success a "C" report is sent; no
        /// report is sent on failure.
        /// </summary>
        public void UploadMobileFile(string localPath, string remotePath)
        {
            bool isFirst = true;
            _isStopRequest = false;
            // 102400 bytes per chunk for that one host name and 512000 for any other host. The
            // string comparison is exact and case-sensitive.
            int mobileBufferSize = FtpConnectionSettings.Host.Equals("mobile-relay.example") ? 102400 : 512000;
            var fileSize = GetLocalFileSize(localPath);

            FileStream stream = new FileStream(localPath, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite);
            try
            {
                // Detached inside the try block so the finally block can always reattach it.
                // Without this, the library's per-call byte counts would also reach
                // TransferProgressChanged listeners.
                _ftp.TransferProgressChanged -= Ftp_TransferProgressChanged;
                SetTransferType(localPath);
                // Removing an existing file means the first PutFile writes into a new file and the
                // AppendFile calls that follow extend only this upload's data.
                if (IsFileExists(remotePath))
                {
                    DeleteFile(remotePath);
                }
                SendFileSize((ulong)fileSize, remotePath);
                long totalDataTransferred = 0;
                // Chunked upload loop. PutFile and AppendFile with a length send at most
                // mobileBufferSize bytes and return the count sent, so the running total grows one
                // chunk per pass until it equals the file length. For example, 1,200,000 bytes in
                // 512000-byte chunks takes three calls: 512000, then 1024000, then 1200000. The first
                // pass always runs, so an empty file is still created.
                while (totalDataTransferred != stream.Length || isFirst)
                {
                    // AbortTransfer sets the flag and then aborts the client. A stop therefore
                    // shows up either as an exception from the library call in progress or as this
                    // OperationAbortedException on the next pass, and both go through the same
                    // catch block.
                    if (_isStopRequest)
                    {
                        throw new OperationAbortedException("Stopped");
                    }
                    // Re-seeking to the running total before each call makes every chunk start at
                    // the first byte not yet sent.
                    stream.Seek(totalDataTransferred, SeekOrigin.Begin);
                    if (isFirst)
                    {
                        totalDataTransferred += _ftp.PutFile(stream, remotePath, totalDataTransferred, mobileBufferSize);
                        isFirst = false;
                    }
                    else
                    {
                        totalDataTransferred += _ftp.AppendFile(stream, remotePath, mobileBufferSize);
                    }
                    var ftpEventArgs = new TransferProgressChangedEventArgs(totalDataTransferred);
                    MobileProgressChanged?.Invoke(this, ftpEventArgs);
                }
                remotePath = remotePath.Replace("//", "/");
                string fileName = Path.GetFileName(remotePath);
                if (fileName.StartsWith("SD>"))
                {
                    fileName = Path.GetFileName(fileName.Substring(3));
                }
                var fileNames = new[] { fileName };
                string json = JsonConvert.SerializeObject(fileNames);
                InformTransferManuallyStopped("{\"C\":" + json + "}");
            }
            catch (Exception e)
            {
                // The same empty-file 552 rule as UploadFile, so an empty file on a full server
                // ends silently.
                if (e is FtpException && IsEmptyFileUploadFailedDueToStorageUnavailability((FtpException)e, stream))
                {
                    return;
                }
                HandleException(e);
            }
            finally
            {
                // Runs only when the try block was entered, which means the handler was detached,
                // so the subscription count stays balanced.
                stream.Close();
                _ftp.TransferProgressChanged += Ftp_TransferProgressChanged;
            }
        }

        /// <summary>
        /// Sends only AppendFile calls starting from resumeOffset, with no delete and no PutFile.
        /// For example, a 1,200,000-byte file resumed at 512000 with 512000-byte chunks appends
        /// 512000 bytes (total 1024000) and then 176000 bytes (total 1200000). If resumeOffset
        /// already equals the length, no data is sent and only the completion report goes out.
        /// </summary>
        public void ResumeMobileFileUpload(string localPath, string remotePath, long resumeOffset)
        {
            try
            {
                var fileSize = GetLocalFileSize(localPath);
                int mobileBufferSize = FtpConnectionSettings.Host.Equals("mobile-relay.example") ? 102400 : 512000;
                _isStopRequest = false;
                _ftp.TransferProgressChanged -= Ftp_TransferProgressChanged;
                SendFileSize((ulong)fileSize, remotePath);

                using (FileStream stream = new FileStream(localPath, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Seek(resumeOffset, SeekOrigin.Begin);
                    // Ends only when the offset lands exactly on the stream length, and each
                    // AppendFile result is added to it.
                    while (resumeOffset != stream.Length)
                    {
                        if (_isStopRequest)
                        {
                            throw new OperationAbortedException("Stopped");
                        }
                        stream.Seek(resumeOffset, SeekOrigin.Begin);
                        resumeOffset += _ftp.AppendFile(stream, remotePath, mobileBufferSize);
                        var eventArgs = new TransferProgressChangedEventArgs(resumeOffset);
                        MobileProgressChanged?.Invoke(this, eventArgs);
                    }
                    stream.Close();
                }
                remotePath = remotePath.Replace("//", "/");
                string fileName = Path.GetFileName(remotePath);
                if (fileName.StartsWith("SD>"))
                {
                    fileName = Path.GetFileName(fileName.Substring(3));
                }
                var fileNames = new[] { fileName };
                string json = JsonConvert.SerializeObject(fileNames);
                InformTransferManuallyStopped("{\"C\":" + json + "}");
            }
            catch (Exception e)
            {
                HandleException(e);
            }
            finally
            {
                // Reattaches the handler detached above. The detach sits after GetLocalFileSize
                // and the host lookup, so if those throw, the handler is still attached when this
                // adds it again.
                _ftp.TransferProgressChanged += Ftp_TransferProgressChanged;
            }
        }

        /// <summary>
        /// Does nothing without transfer mode settings, and writes TransferType only when it
        /// differs from the current value. DownloadFile passes the local path here and
        /// CopyToAnotherServer the source path, so the mode is chosen by that path.
        /// </summary>
        private void SetTransferType(string filePath)
        {
            if (_transferModeSettings == null) return;
            FtpTransferType transferType = GetTransferType(filePath);
            if (_ftp.TransferType != transferType)
                _ftp.TransferType = transferType;
        }

        /// <summary>
        /// Only Ascii and Binary map to a client type. Any other mode throws
        /// ArgumentOutOfRangeException, which the single-argument HandleException rethrows
        /// unconverted.
        /// </summary>
        private FtpTransferType GetTransferType(string filePath)
        {
            TransferModes transferMode = _transferModeSettings.GetTransferMode(filePath);
            switch (transferMode)
            {
                case TransferModes.Ascii:
                    return FtpTransferType.Ascii;
                case TransferModes.Binary:
                    return FtpTransferType.Binary;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// 552 is the standard FTP reply for exceeded storage allocation. Only a zero-length local
        /// stream with this code counts as the harmless case.
        /// </summary>
        private static bool IsEmptyFileUploadFailedDueToStorageUnavailability(FtpException ex, Stream stream)
        {
            return ex.Response != null && ex.Response.Code == 552 && stream.Length == 0;
        }

        /// <summary>
        /// IgnorePassiveModeAddress is set here and in GetList and never set back to false in this
        /// class, so it stays on for later operations. A successful download sends the "C" report.
        /// </summary>
        public void DownloadFile(string remotePath, string localPath)
        {
            try
            {
                SetTransferType(localPath);
                _ftp.Settings.IgnorePassiveModeAddress = true;
                _ftp.GetFile(remotePath, localPath);
                remotePath = remotePath.Replace("//", "/");
                string fileName = Path.GetFileName(remotePath);
                if (fileName.StartsWith("SD>"))
                {
                    fileName = Path.GetFileName(fileName.Substring(3));
                }
                var fileNames = new[] { fileName };
                string json = JsonConvert.SerializeObject(fileNames);
                InformTransferManuallyStopped("{\"C\":" + json + "}");
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        /// <summary>
        /// resumeOffset is passed for both offset arguments, and unlike DownloadFile, the transfer
        /// type is not set here.
        /// </summary>
        public void ResumeFileDownload(string remotePath, string localPath, long resumeOffset)
        {
            try
            {
                _ftp.GetFile(remotePath, localPath, resumeOffset, resumeOffset);
                remotePath = remotePath.Replace("//", "/");
                string fileName = Path.GetFileName(remotePath);
                if (fileName.StartsWith("SD>"))
                {
                    fileName = Path.GetFileName(fileName.Substring(3));
                }
                var fileNames = new[] { fileName };
                string json = JsonConvert.SerializeObject(fileNames);
                InformTransferManuallyStopped("{\"C\":" + json + "}");
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        //server
        public void CreateDirectory(string path)
        {
            // Every exception is converted by the single-argument HandleException, with no
            // fallback.
            try
            {
                _ftp.CreateDirectory(path);
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        /// <summary>
        /// Does exactly what Move does: one rename call with converted errors.
        /// </summary>
        public void Rename(string fromPath, string toPath)
        {
            try
            {
                _ftp.Rename(fromPath, toPath);
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        /// <summary>
        /// Paths starting with "SD&gt;" are passed whole. Any other path is cut to its last segment
        /// and so resolves against the current working directory. When
        /// MultiFileOperationsNotAllowedException reaches here, the method falls back to a manual
        /// depth-first delete using the full original path.
        /// </summary>
        public void DeleteDirectoryRecursively(string path)
        {
            try
            {
                string dirPath = path.StartsWith("SD>") ? path : GetFileName(path);
                DeleteDir(dirPath, TraversalMode.Recursive);
            }
            catch (MultiFileOperationsNotAllowedException)
            {
                DeleteDirectoryOnMultiFile(path);
            }
        }

        /// <summary>
        /// If the delete fails with the "file unavailable" message pair, it is retried once with
        /// hidden-file listing off. Every other failure is converted and thrown.
        /// </summary>
        private void DeleteDir(string path, TraversalMode traversalMode)
        {
            try
            {
                _ftp.Delete(path, traversalMode);
            }
            catch (Exception e)
            {
                if (e is FtpException && IsDeleteDirFailedDueToFileUnavailability((FtpException)e))
                {
                    DeleteDirByDisablingForceListHiddenFilesSetting(path, traversalMode);
                    return;
                }
                HandleException(e);
            }
        }

        /// <summary>
        /// Matches on the exception message text, not on a reply code, so both phrases must appear.
        /// </summary>
        private static bool IsDeleteDirFailedDueToFileUnavailability(FtpException ex)
        {
            return ex.Message.Contains("Cannot delete remote directory")
                   && ex.Message.Contains("File unavailable");
        }

        /// <summary>
        /// The finally block sets ForceListHiddenFiles back to true even when the retry fails, so
        /// the normal setting holds again afterwards.
        /// </summary>
        private void DeleteDirByDisablingForceListHiddenFilesSetting(string path, TraversalMode traversalMode)
        {
            try
            {
                _ftp.Settings.ForceListHiddenFiles = false;
                _ftp.Delete(path, traversalMode);
            }
            catch (Exception e)
            {
                HandleException(e);
            }
            finally
            {
                _ftp.Settings.ForceListHiddenFiles = true;
            }
        }

        /// <summary>
        /// Deletes depth-first: the listing's subdirectories recursively, files one by one, and
        /// finally the directory itself once it is empty. A failure at any level is converted and
        /// stops the whole walk.
        /// </summary>
        private void DeleteDirectoryOnMultiFile(string path)
        {
            try
            {
                Collection<IFileSystemItem> files = GetDirectoryListing(path);
                foreach (IFileSystemItem item in files)
                {
                    if (item.IsDirectory)
                    {
                        DeleteDirectoryOnMultiFile(item.FullPath);
                    }
                    else
                    {
                        DeleteFile(item.FullPath);
                    }
                }
                RemoveEmptyDirectory(path);
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        private void RemoveEmptyDirectory(string remotePath)
        {
            _ftp.RemoveDirectory(remotePath);
        }

        /// <summary>
        /// Only removes a directory that lists as empty when multi-file deletion is not allowed. A
        /// non-empty directory is left in place and the method returns without error.
        /// </summary>
        public void DeleteDirectory(string path)
        {
            try
            {
                DeleteDir(path, TraversalMode.NonRecursive);
            }
            catch (MultiFileOperationsNotAllowedException)
            {
                if (GetDirectoryListing(path).Count == 0)
                {
                    RemoveEmptyDirectory(path);
                }
            }
        }

        public void DeleteFile(string path)
        {
            try
            {
                // Also used by UploadMobileFile to clear an existing remote file before the first
                // chunk.
                _ftp.DeleteFile(path);
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        /// <summary>
        /// The normalised current directory is compared with path using exact string equality. A
        /// match lists in place. Any other value, such as "/a/" against "/a", changes into path,
        /// lists, and changes back.
        /// </summary>
        public Collection<IFileSystemItem> GetDirectoryListing(string path)
        {
            try
            {
                string currentDirectory = GetCurrentDirectory();
                return currentDirectory.Equals(path)
                    ? GetFileSystemItems()
                    : GetFileSystemItems(path, currentDirectory);
            }
            catch (Exception e)
            {
                HandleException(e);
                return null;
            }
        }

        /// <summary>
        /// Full paths for the items are built from the current directory after listing, so the
        /// caller must already be in the directory being listed.
        /// </summary>
        private Collection<IFileSystemItem> GetFileSystemItems()
        {
            FtpItemCollection listing = GetList();
            string currentDirectory = GetCurrentDirectory();
            Collection<IFileSystemItem> result = new Collection<IFileSystemItem>();
            foreach (FtpItem item in listing)
            {
                IFileSystemItem fileSystemItem = ToFileSystemItem(item, currentDirectory);
                result.Add(fileSystemItem);
            }
            return result;
        }

        /// <summary>
        /// Tries up to three listings and returns the first non-empty one: a normal listing, then
        /// one without the machine-processing list extension, then one without forced hidden files.
        /// An empty collection means all three were empty.
        /// </summary>
        private FtpItemCollection GetList()
        {
            _ftp.Settings.IgnorePassiveModeAddress = true;
            FtpItemCollection collection = _ftp.GetList();
            if (collection.Count != 0)
                return collection;
            collection = GetListByDisablingMachineProcessingList();
            return collection.Count == 0 ? GetListByDisablingForceListHiddenFilesSetting() : collection;
        }

        private FtpItemCollection GetListByDisablingMachineProcessingList()
        {
            try
            {
                // Clears only that extension bit. The finally block turns it back on regardless of
                // whether it was on before this call.
                _ftp.EnabledExtensions &= ~FtpExtensions.MachineProcessingList;
                return _ftp.GetList();
            }
            finally
            {
                _ftp.EnabledExtensions |= FtpExtensions.MachineProcessingList;
            }
        }

        private FtpItemCollection GetListByDisablingForceListHiddenFilesSetting()
        {
            try
            {
                // Turned back on in the finally block, so ForceListHiddenFiles is true again after
                // the fallback listing.
                _ftp.Settings.ForceListHiddenFiles = false;
                return _ftp.GetList();
            }
            finally
            {
                _ftp.Settings.ForceListHiddenFiles = true;
            }
        }

        /// <summary>
        /// The replace makes all separators forward slashes, so for example a combined
        /// "/docs\a.txt" becomes "/docs/a.txt". Symlink data from the listing is copied onto the
        /// result.
        /// </summary>
        private IFileSystemItem ToFileSystemItem(FtpItem item, string dirPath)
        {
            string itemFullPath = Path.Combine(dirPath, item.Name);
            string itemFullPathWithSeparators = itemFullPath.Replace('\\', '/');
            FileSystemItem fileSystemItem = new FileSystemItem(item.Name, itemFullPathWithSeparators, IsDirectory(item), item.Length, item.Modified, item.CreationTime, item.LastAccessTime, GetUnixFilePermissions(item.Permissions)) { IsFtpItem = true, IsSymlink = item.IsLink, SymlinkPath = item.SymlinkPath };
            return fileSystemItem;
        }

        /// <summary>
        /// A symlink counts as a directory only when looking up its target reports a directory.
        /// VerificationException means not a directory, and other exceptions propagate to the
        /// listing caller.
        /// </summary>
        private bool IsDirectory(FtpItem item)
        {
            if (item.IsDirectory)
                return true;
            if (item.SymlinkPath == null)
                return false;
            Rebex.IO.FileSystemItem symlinkedItem;
            try
            {
                symlinkedItem = ((IFtp)_ftp).GetInfo(item.SymlinkPath, false);
            }
            catch (VerificationException)
            {
                symlinkedItem = null;
            }
            return symlinkedItem != null && symlinkedItem.IsDirectory;
        }

        /// <summary>
        /// A missing permission value gives an object flagged ArePermissionsUnknown. Otherwise the
        /// flag bits are passed on as an int.
        /// </summary>
        private static UnixFilePermissions GetUnixFilePermissions(FtpItemPermissions? permissions)
        {
            if (permissions.HasValue)
                return new UnixFilePermissions((int)permissions.Value);
            return new UnixFilePermissions
            {
                ArePermissionsUnknown = true
            };
        }

        /// <summary>
        /// If the listing throws, the change back is not reached and the working directory stays at
        /// path.
        /// </summary>
        private Collection<IFileSystemItem> GetFileSystemItems(string path, string currentDirectory)
        {
            ChangeWorkingDirectory(path);
            Collection<IFileSystemItem> dirListing = GetFileSystemItems();
            ChangeWorkingDirectory(currentDirectory);
            return dirListing;
        }

        /// <summary>
        /// FileExists returning false is not final; the parent listing is also searched. A 500 or
        /// 502 from FileExists goes straight to the listing search.
        /// </summary>
        public bool IsFileExists(string path)
        {
            try
            {
                return  _ftp.FileExists(path) || IsFileExistsUsingGetList(path);
            }
            catch (Exception e)
            {
                if (e is FtpException && IsOperationNotSupportedByServer(e as FtpException))
                {
                    return IsFileExistsUsingGetList(path);
                }
                HandleException(e);
                return false;
            }
        }

        /// <summary>
        /// Matches only items that are files, with an exact, case-sensitive name comparison.
        /// FileOrFolderUnavailableException means false, and other exceptions propagate.
        /// </summary>
        private bool IsFileExistsUsingGetList(string filePath)
        {
            string fileName = GetFileName(filePath);
            string parentDirPath = GetParentDirPath(filePath);
            try
            {
                foreach (FtpItem item in GetFtpItemCollection(parentDirPath))
                {
                    if (item.IsFile && fileName.Equals(item.Name))
                    {
                        return true;
                    }
                }
            }
            catch (FileOrFolderUnavailableException)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Lists in place when the parent is already current. Otherwise it changes directory,
        /// lists, and changes back, with the same rule as GetFileSystemItems(path,
        /// currentDirectory): a failed listing leaves the directory changed.
        /// </summary>
        private FtpItemCollection GetFtpItemCollection(string parentDirPath)
        {
            string currentDirectory = GetCurrentDirectory();
            if (currentDirectory.Equals(parentDirPath))
            {
                return GetList();
            }
            ChangeWorkingDirectory(parentDirPath);
            FtpItemCollection listing = GetList();
            ChangeWorkingDirectory(currentDirectory);
            return listing;
        }

        public bool IsDirectoryExists(string path)
        {
            try
            {
                return _ftp.DirectoryExists(path);
            }
            catch (Exception e)
            {
                HandleException(e);
                return false;
            }
        }

        /// <summary>
        /// True only in the library's Ready state, so a client that is busy or not connected gives
        /// false.
        /// </summary>
        public bool IsFtpReady()
        {
            return _ftp.State == FtpState.Ready;
        }

        /// <summary>
        /// Falls back to the parent listing on 500 or 502. Any other failure is converted and
        /// thrown.
        /// </summary>
        public long GetFileSize(string path)
        {
            try
            {
                return _ftp.GetFileLength(path);
            }
            catch (Exception e)
            {
                if (e is FtpException && IsOperationNotSupportedByServer(e as FtpException))
                {
                    return GetFileSizeUsingDirListing(path);
                }
                HandleException(e);
                return 0;
            }
        }

        private long GetFileSizeUsingDirListing(string fullPath)
        {
            Collection<IFileSystemItem> currentDirList =
                GetDirectoryListing(GetParentDirPath(fullPath));
            // The first listed item whose name is the full path's last segment is taken, in listing
            // order. If there is no match, FileNotFoundException is thrown.
            foreach (IFileSystemItem item in currentDirList.Where(item => fullPath.EndsWith("/" + item.Name)))
            {
                return (long) item.Size;
            }
            throw new FileNotFoundException();
        }

        /// <summary>
        /// Cuts at the last '/'. For example, "/docs/a.txt" gives "/docs", and "/a.txt" gives ""
        /// and so "/". The path must contain '/'; otherwise LastIndexOf gives -1 and Substring
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private static string GetParentDirPath(string fullPath)
        {
            string parentDirPath = fullPath.Substring(0, fullPath.LastIndexOf("/", StringComparison.Ordinal));
            return string.IsNullOrEmpty(parentDirPath) ? "/" : parentDirPath;
        }

        /// <summary>
        /// Same fallback rule as GetFileSize: on 500 or 502 the date comes from the parent
        /// directory listing.
        /// </summary>
        public DateTime GetFileLastModifiedDateTime(string path)
        {
            try
            {
                return  _ftp.GetFileDateTime(path);
            }
            catch (Exception e)
            {
                if (e is FtpException && IsOperationNotSupportedByServer(e as FtpException))
                {
                    return GetFileLastModifiedDateTimeUsingDirListing(path);
                }
                HandleException(e);
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// The first item whose name ends the path wins. The cast throws InvalidOperationException
        /// when the listing has no modification time for it, and no match throws
        /// FileNotFoundException.
        /// </summary>
        private DateTime GetFileLastModifiedDateTimeUsingDirListing(string fullPath)
        {
            Collection<IFileSystemItem> currentDirList =
                GetDirectoryListing(GetParentDirPath(fullPath));
            foreach (IFileSystemItem item in currentDirList.Where(item => fullPath.EndsWith("/" + item.Name)))
            {
                return (DateTime) item.ModifiedTime;
            }
            throw new FileNotFoundException();
        }

        /// <summary>
        /// The flag is set before the abort, so a mobile upload loop that survives the abort still
        /// stops at its next pass.
        /// </summary>
        public void AbortTransfer()
        {
            _isStopRequest = true;
            _ftp.Abort();
        }

        public void KeepAlive()
        {
            try
            {
                // Skipped while a transfer or command is running, so it never interleaves with
                // other traffic on the control connection.
                if (!_ftp.IsBusy)
                    _ftp.KeepAlive();
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }
        /// <summary>
        /// Only socket and FTP exceptions are converted. Any other exception type reaches the
        /// caller unchanged.
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                _ftp.Disconnect();
            }
            catch (SocketException e)
            {
                throw _exceptionConverter.Convert(e);
            }
            catch (FtpException e)
            {
                throw _exceptionConverter.Convert(e);
            }
        }

        /// <summary>
        /// Changes the live client and writes the mode back into the shared settings object, so a
        /// later OpenConnection uses it too.
        /// </summary>
        public void SetFtpMode(FtpMode ftpMode)
        {
            _ftp.Passive = FtpMode.Passive == ftpMode;
            FtpConnectionSettings.Mode = ftpMode;
        }

        public void ChangeWorkingDirectory(string path)
        {
            try
            {
                // Both "SD>" and "/SD>" are rewritten to "SD>/" before the change. Other "SD>"
                // paths pass through unchanged.
                if (path == "SD>" || path == "/SD>")
                {
                    path = "SD>/";
                }

                _ftp.ChangeDirectory(path);
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        /// <summary>
        /// Changes into dirPath and stays there, then lists it. The name comparison ignores case.
        /// First throws InvalidOperationException when no entry matches, and a listed item with no
        /// time returns null.
        /// </summary>
        public DateTime? GetDirLastModifiedDateTime(string dirPath, string dirName)
        {
            IEnumerable<IFileSystemItem> dirListing = GetFileAndDirList(dirPath);
            return dirListing.First(item => item.Name.Equals(dirName, StringComparison.OrdinalIgnoreCase)).ModifiedTime;
        }

        private IEnumerable<IFileSystemItem> GetFileAndDirList(string dirPath)
        {
            ChangeWorkingDirectory(dirPath);
            return GetDirectoryListing(dirPath);
        }

        public void SetFileLastModifiedDateTime(string remotePath, DateTime? newDateTime)
        {
            // A null date does nothing. A 500 or 502 reply ends the call silently. Other FTP
            // errors trigger a retry from the parent directory using only the file name. The
            // original working directory is restored in the finally block whether or not the retry
            // succeeds. Non-FTP exceptions propagate unconverted.
            if (newDateTime.HasValue)
            {
                try
                {
                    _ftp.SetFileDateTime(remotePath, newDateTime.Value);
                }
                catch (FtpException e)
                {
                    if (IsOperationNotSupportedByServer(e))
                        return;

                    string currentDirectory = GetCurrentDirectory();
                    try
                    {
                        ChangeWorkingDirectory(GetParentDirPath(remotePath));
                        TrySetFileLastModifiedDateTime(remotePath, newDateTime);
                    }
                    finally
                    {
                        ChangeWorkingDirectory(currentDirectory);
                    }
                }
            }
        }

        /// <summary>
        /// Replies 550 and 553 are swallowed, so the date may stay unchanged without an error.
        /// Other FTP errors are rethrown unconverted.
        /// </summary>
        private void TrySetFileLastModifiedDateTime(string remotePath, DateTime? newDateTime)
        {
            if (newDateTime.HasValue)
            {
                try
                {
                    _ftp.SetFileDateTime(GetFileName(remotePath), newDateTime.Value);
                }
                catch (FtpException e)
                {
                    bool isFileActionNotTaken = e.Response != null && (e.Response.Code == 550 || e.Response.Code == 553);
                    if (!isFileActionNotTaken)
                        throw;
                }
            }
        }

        /// <summary>
        /// Also cuts non-"SD&gt;" paths to their last segment in DeleteDirectoryRecursively, and
        /// gives the bare name used in TrySetFileLastModifiedDateTime.
        /// </summary>
        private static string GetFileName(string remotePath)
        {
            return Path.GetFileName(remotePath);
        }

        /// <summary>
        /// Sends a SITE CHMOD with the item's bare name, not its full path, so it acts on that name
        /// in the current working directory. Replies 550, 501 and 502 become
        /// SetUnixFilePermissionsFailedException, and every other error is converted.
        /// </summary>
        public void SetUnixFilePermissions(IFileSystemItem item, UnixFilePermissions permissions)
        {
            try
            {
                _ftp.Site($"CHMOD {permissions.GetPermissionsString()} {item.Name}");
            }
            catch (Exception e)
            {
                if (IsSetUnixFilePermissionsFailed(e))
                    throw new SetUnixFilePermissionsFailedException();
                HandleException(e);
            }
        }

        private static bool IsSetUnixFilePermissionsFailed(Exception ex)
        {
            FtpException e = ex as FtpException;
            if (e == null || e.Response == null)
            {
                return false;
            }
            return e.Response.Code == 550 ||
                   e.Response.Code == 501 ||
                   e.Response.Code == 502;
        }

        /// <summary>
        /// The handlers are detached first so no events come from the client while it is being
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            RemoveEventHandlers();
            _ftp?.Dispose();
        }

        private void RemoveEventHandlers()
        {
            _ftp.TransferProgressChanged -= Ftp_TransferProgressChanged;
            _ftp.CommandSent -= Ftp_CommandSent;
            _ftp.ResponseRead -= Ftp_ResponseRead;
        }

        /// <summary>
        /// Normalises the path: "/SD&gt;/x" becomes "SD&gt;/x", paths that already start with
        /// "SD&gt;" or "/" are kept, and anything else gets a leading slash, so "docs" becomes
        /// "/docs". FtpException is converted. Other exceptions propagate.
        /// </summary>
        public string GetCurrentDirectory()
        {
            try
            {
                string path = _ftp.GetCurrentDirectory();
                if (path.StartsWith("/SD>"))
                {
                    return path.Substring(1);
                }
                if (path.StartsWith("SD>"))
                {
                    return path;
                }
                if (path.StartsWith("/"))
                {
                    return path;
                }

                return "/" + path;
            }
            catch (FtpException e)
            {
                HandleException(e);
            }
            return string.Empty;
        }

        /// <summary>
        /// An FTP-type proxy is tested by connecting to it and sending the login sequence. Any
        /// other type gets the socket probe. Failures are converted with proxy context.
        /// </summary>
        public void CheckProxySettings(IFtpConnectionSettings settings)
        {
            try
            {
                if (IsFtpProxy(settings))
                    CheckFtpProxySettings(settings);
                else
                    CheckProxySettings(settings.ProxySetting);
            }
            catch (Exception e)
            {
                HandleException(e, settings.ProxySetting);
            }
        }

        private static bool IsFtpProxy(IFtpConnectionSettings settings)
        {
            return settings.ProxySetting.ConnectionType == ProxyConnectionType.Ftp;
        }

        /// <summary>
        /// Handlers are detached so the test's commands and replies are not forwarded to listeners,
        /// and reattached in the finally block. The test uses the shared client and ends with
        /// CloseConnection, so an open connection on this component is closed too.
        /// </summary>
        private void CheckFtpProxySettings(IFtpConnectionSettings settings)
        {
            try
            {
                RemoveEventHandlers();
                ConnectToFtpProxyServer(settings.ProxySetting);
                try
                {
                    CheckFtpProxyCredentials(settings.GetProxyLoginSequence(), settings.ProxySetting);
                }
                finally
                {
                    CloseProxyTestConnection();
                }
            }
            finally
            {
                AddEventHandlers();
            }
        }

        /// <summary>
        /// Unlike LoginOnFtpProxyServer, only a 530 on a proxy step throws. Every FtpException is
        /// swallowed, so other failures count as a passed check.
        /// </summary>
        private void CheckFtpProxyCredentials(IList<string> proxyLoginSequence, IProxySettings proxySetting)
        {
            try
            {
                for (int i = 0; i < proxyLoginSequence.Count(); i++)
                {
                    _ftp.SendCommand(proxyLoginSequence[i]);
                    FtpResponse response = _ftp.ReadResponse();
                    if (response.Code == _notLoggedInErrorCode && IsProxyError(proxySetting.ProxyLoginSequenceTemplate[i]))
                    {
                        throw new WrongProxyCredentialsException();
                    }
                }
            }
            catch (FtpException)
            {
                // ignored
            }
        }

        private void CloseProxyTestConnection()
        {
            CloseConnection();
        }

        /// <summary>
        /// The destination must be a FtpComponent, or the cast throws InvalidCastException. On
        /// failure the network check runs first, then any client still in the Transfer state is
        /// flushed before the original error is converted. An error from a flush takes the place of
        /// the original error.
        /// </summary>
        public void CopyToAnotherServer(IFtpComponent destFtpComponent, string srcFileFullPath, string destFileFullPath)
        {
            var destinationFtp = ((FtpComponent)destFtpComponent)._ftp;
            try
            {
                SetTransferType(srcFileFullPath);
                _ftp.CopyToAnotherServer(destinationFtp, srcFileFullPath, destFileFullPath);
            }
            catch (Exception e)
            {
                if (!IsNetworkAvailable())
                    throw new NetworkNotAvailableException();
                if (_ftp.State == FtpState.Transfer)
                    Flush(_ftp);
                if (destinationFtp.State == FtpState.Transfer)
                    Flush(destinationFtp);
                HandleException(e);
            }
        }

        private void Flush(Ftp ftp)
        {
            try
            {
                // 30000 is passed through as the flush argument. An FtpException from it is
                // converted and thrown.
                ftp.Flush(30000);
            }
            catch (FtpException e)
            {
                HandleException(e);
            }
        }

        public void Move(string fromPath, string toPath)
        {
            try
            {
                // Implemented as a rename on the same server, identical to Rename.
                _ftp.Rename(fromPath, toPath);
            }
            catch (Exception e)
            {
                HandleException(e);
            }
        }

        public void UpdateFtpConnectionSettings(IFtpConnectionSettings settings)
        {
            FtpConnectionSettings = settings;
        }

        /// <summary>
        /// True only for Active mode with a proxy that is not Direct. Active with Direct gives
        /// false, and Passive gives false whatever the proxy.
        /// </summary>
        public bool IsToUsePassiveMode()
        {
            bool isActiveMode = FtpConnectionSettings.Mode == FtpMode.Active;
            bool isProxyConfigured = FtpConnectionSettings.ProxySetting.ConnectionType != ProxyConnectionType.Direct;
            if (isActiveMode)
                return isProxyConfigured;

            return false;
        }

        public bool IsCrcChecksumSupported()
        {
            // Asks the server which checksum types it supports and tests for CRC.
            return _ftp.GetSupportedChecksumTypes().Contains(FtpChecksumType.Crc);
        }

        public string GetRemoteCrcChecksum(string filePath)
        {
            return _ftp.GetRemoteChecksum(FtpChecksumType.Crc, filePath);
        }

        public string GetLocalCrcChecksum(string filePath)
        {
            // Computes the local CRC with the library's own routine, so it matches the remote
            // value returned by GetRemoteCrcChecksum in format.
            return Ftp.CalculateLocalChecksum(FtpChecksumType.Crc, filePath);
        }

        public bool IsAppendSupported()
        {
            // Sends APPE with no argument and counts any reply as support unless it is 502 with a
            // description starting "Command not recognized". Unlike the methods below, its errors
            // are not converted.
            _ftp.SendCommand("APPE");
            FtpResponse response = _ftp.ReadResponse();
            return response.Code != 502 || !response.Description.StartsWith("Command not recognized");
        }

        public bool IsAndroidVersionSupportSDCard()
        {
            try
            {
                // Same support rule as IsAppendSupported, applied to the SVER reply, with errors
                // converted.
                _ftp.SendCommand("SVER");
                FtpResponse response = _ftp.ReadResponse();
                return response.Code != 502 || !response.Description.StartsWith("Command not recognized");
            }
            catch (Exception e)
            {
                HandleException(e);
                return false;
            }
        }

        public bool IsSDCardPermission()
        {
            try
            {
                // Runs on a pool task but blocks on Result, so the call is still synchronous. A
                // failure arrives as AggregateException, which HandleException has no branch for
                // and so rethrows unchanged.
                return Task.Factory.StartNew(() =>
                {
                    _ftp.SendCommand("SDPR");
                    FtpResponse response = _ftp.ReadResponse();
                    return response.Code != 502 || !response.Description.StartsWith("Command not recognized");
                }).Result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return false;
            }
        }

        public bool RequestSDCardPermission()
        {
            try
            {
                // Same blocking task pattern as IsSDCardPermission, so failures also arrive
                // wrapped in AggregateException.
                return Task.Factory.StartNew(() =>
                {
                    _ftp.SendCommand("SDPR REQ");
                    FtpResponse response = _ftp.ReadResponse();
                    // The result is true when the reply code is 360 or when the description
                    // starts with the success phrase, ignoring case. Any other reply falls
                    // through to the generic "not 502 unrecognized" check.
                    if (response.Code == 360 ||
                        response.Description.ToLower().StartsWith("SD Card Permission Request Successful".ToLower()))
                    {
                        return true;
                    }

                    return response.Code != 502 || !response.Description.StartsWith("Command not recognized");
                }).Result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return false;
            }
        }

        public bool IsSDCardAvailable()
        {
            try
            {
                // Same support rule and blocking task pattern. Any reply other than 502 with
                // "Command not recognized" gives true.
                return Task.Factory.StartNew(() =>
                {
                    _ftp.SendCommand("ISDM");
                    FtpResponse response = _ftp.ReadResponse();
                    return response.Code != 502 || !response.Description.StartsWith("Command not recognized");
                }).Result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return false;
            }
        }

        public bool SendGeneralInformation(string info)
        {
            try
            {
                // The info string is appended after "APIF " unchanged. The result follows the same
                // support rule as the commands above.
                return Task.Factory.StartNew(() =>
                {
                    _ftp.SendCommand("APIF " + info);
                    FtpResponse response = _ftp.ReadResponse();
                    return response.Code != 502 || !response.Description.StartsWith("Command not recognized");
                }).Result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return false;
            }
        }

        /// <summary>
        /// Despite its name, every transfer method calls it on success with a {"C":[...]} payload,
        /// and UploadFile also calls it on failure with {"R":[...]}. The text goes after "TRQU ",
        /// for example TRQU {"C":["a.txt"]}, and the result follows the shared support rule.
        /// </summary>
        public bool InformTransferManuallyStopped(string filename)
        {
            try
            {
                return Task.Factory.StartNew(() =>
                {
                    _ftp.SendCommand("TRQU " + filename);
                    FtpResponse response = _ftp.ReadResponse();
                    return response.Code != 502 || !response.Description.StartsWith("Command not recognized");
                }).Result;
            }
            catch (Exception e)
            {
                HandleException(e);
                return false;
            }
        }
    }
}
