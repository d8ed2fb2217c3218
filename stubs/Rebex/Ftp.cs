// Stand-in for the Rebex library's Ftp client (its packages need a paid licence key): the members
// that FtpComponent calls, each handing its FTP work to FluentFTP. Single commands go through
// FluentFTP's Execute so that paths such as "SD>/x" reach the server as given and every refusal
// keeps the server's reply; SendCommand executes at once and ReadResponse returns that reply.
using System;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using FluentFTP;
using FluentFTP.Exceptions;
using FluentFTP.Proxy.SyncProxy;
using Rebex.IO;
using FluentFtpException = FluentFTP.Exceptions.FtpException;

namespace Rebex.Net
{
    public class Ftp : IFtp, IDisposable
    {
        private FtpClient _client;
        private FtpResponse _lastResponse;
        private int _busyCount;
        private volatile bool _isAbortRequested;

        public event EventHandler<FtpTransferProgressChangedEventArgs> TransferProgressChanged;
        public event EventHandler<FtpCommandSentEventArgs> CommandSent;
        public event EventHandler<FtpResponseReadEventArgs> ResponseRead;

        public FtpSettings Settings { get; } = new FtpSettings();

        public bool IsBusy => _busyCount > 0;

        public int Timeout { get; set; } = 60000;

        public bool Passive { get; set; } = true;

        public FtpProxy Proxy { get; set; } = new FtpProxy();

        public FtpTransferType TransferType { get; set; } = FtpTransferType.Binary;

        public FtpExtensions EnabledExtensions { get; set; } = FtpExtensions.MachineProcessingList;

        public FtpState State { get; private set; } = FtpState.Disconnected;

        public void Connect(string host, int port)
        {
            _client?.Dispose();
            _client = CreateClient(host, port);
            _client.Config.LogUserName = true;
            _client.LegacyLogger = OnLog;
            // Without credentials FluentFTP connects without logging in; Login does that.
            _client.Credentials = null;
            Run(() =>
            {
                try
                {
                    _client.Connect();
                }
                catch (FtpCommandException) when (_client.IsConnected)
                {
                    // FluentFTP asks for the working folder before anyone has logged in.
                }
                catch (IOException e)
                {
                    throw new FtpException($"Cannot connect to {host}:{port}: {e.Message}", null, e);
                }
            });
            // FluentFTP's log masking reads the credentials; Login sets the real ones.
            _client.Credentials = new NetworkCredential();
            State = FtpState.Ready;
        }

        public void Login(string userName, string password)
        {
            if (Command("USER " + userName).Code == 331)
                Command("PASS " + password);
            _client.Credentials = new NetworkCredential(userName, password);
        }

        public void Disconnect()
        {
            Run(() => _client?.Disconnect());
            State = FtpState.Disconnected;
        }

        public void Dispose()
        {
            _client?.Dispose();
            State = FtpState.Disconnected;
        }

        public FtpConnectionState GetConnectionState()
        {
            return new FtpConnectionState(_client != null && _client.IsConnected);
        }

        public string GetCurrentDirectory()
        {
            string reply = Command("PWD").Description;
            int start = reply.IndexOf('"') + 1;
            return reply.Substring(start, reply.LastIndexOf('"') - start).Replace("\"\"", "\"");
        }

        public string GetSystemName()
        {
            return Command("SYST").Description;
        }

        public void SendCommand(string command)
        {
            _lastResponse = Run(() => ToResponse(_client.Execute(command)));
        }

        public FtpResponse ReadResponse()
        {
            return _lastResponse;
        }

        public long PutFile(Stream sourceStream, string remotePath)
        {
            return PutFile(sourceStream, remotePath, 0, -1);
        }

        public long PutFile(Stream sourceStream, string remotePath, long remoteOffset, long length)
        {
            return Transfer(() =>
            {
                if (remoteOffset > 0)
                {
                    SetType();
                    Command("REST " + remoteOffset);
                }
                return _client.OpenWrite(remotePath, DataType, false);
            }, sourceStream, true, length);
        }

        public long AppendFile(Stream sourceStream, string remotePath, long length)
        {
            return Transfer(() => _client.OpenAppend(remotePath, DataType, false), sourceStream, true, length);
        }

        public long GetFile(string remotePath, string localPath)
        {
            return GetFile(remotePath, localPath, 0, 0);
        }

        public long GetFile(string remotePath, string localPath, long remoteOffset, long localOffset)
        {
            using (var local = new FileStream(localPath, FileMode.OpenOrCreate, FileAccess.Write))
            {
                local.SetLength(localOffset);
                local.Seek(localOffset, SeekOrigin.Begin);
                return Transfer(() => _client.OpenRead(remotePath, DataType, remoteOffset, false), local, false, -1);
            }
        }

        public void CreateDirectory(string path)
        {
            Command("MKD " + path);
        }

        public void Rename(string fromPath, string toPath)
        {
            Command("RNFR " + fromPath);
            Command("RNTO " + toPath);
        }

        /// <summary>
        /// Deletes a folder: with its whole tree, or only when it is empty. Both are multi-file
        /// operations, which need the server's machine listing (MLST, MLSD) to tell files from folders.
        /// </summary>
        public void Delete(string path, TraversalMode traversalMode)
        {
            if (!IsMachineListingUsable())
                throw new FtpException("Multi-file operations are not supported by this server: it offers no machine listing (MLST, MLSD).");
            try
            {
                if (traversalMode == TraversalMode.Recursive)
                    Run(() => _client.DeleteDirectory(path, ListOptions));
                else
                    RemoveDirectory(path);
            }
            catch (FtpException e) when (e.Response?.Code == 550)
            {
                throw new FtpException($"Cannot delete remote directory '{path}'. File unavailable: {e.Response.Description}", e.Response, e);
            }
        }

        public void RemoveDirectory(string path)
        {
            Command("RMD " + path);
        }

        public void DeleteFile(string path)
        {
            Command("DELE " + path);
        }

        public FtpItemCollection GetList()
        {
            return Run(() => new FtpItemCollection(_client.GetListing(string.Empty, ListOptions | FtpListOption.NoPath).Select(ToFtpItem)));
        }

        public bool FileExists(string path)
        {
            return Run(() => _client.FileExists(path));
        }

        public bool DirectoryExists(string path)
        {
            return Run(() => _client.DirectoryExists(path));
        }

        public long GetFileLength(string path)
        {
            // FluentFTP sends SIZE only to a server that lists it; sending it here brings the server's own reply.
            long length = Run(() => _client.GetFileSize(path));
            return length >= 0 ? length : long.Parse(Command("SIZE " + path).Description);
        }

        public DateTime GetFileDateTime(string path)
        {
            DateTime modified = Run(() => _client.GetModifiedTime(path));
            return modified != DateTime.MinValue ? modified : throw new FtpException(ToResponse(_client.LastReply));
        }

        public void SetFileDateTime(string path, DateTime newDateTime)
        {
            Run(() => _client.SetModifiedTime(path, newDateTime));
        }

        /// <summary>
        /// In this stub, Abort only stops a running data transfer between 64 KB blocks, and the
        /// request is cleared when the next transfer starts. Rebex's Abort stops whichever
        /// operation is in progress.
        /// </summary>
        public void Abort()
        {
            _isAbortRequested = true;
        }

        public void KeepAlive()
        {
            Command("NOOP");
        }

        public void ChangeDirectory(string path)
        {
            Command("CWD " + path);
        }

        public void Site(string command)
        {
            Command("SITE " + command);
        }

        /// <summary>
        /// Server-to-server copy: the destination listens (PASV) and stores, then this server
        /// sends the file straight to it (PORT and RETR).
        /// </summary>
        public void CopyToAnotherServer(Ftp destination, string sourcePath, string destinationPath)
        {
            destination.SetType();
            SetType();
            string passive = destination.Command("PASV").Description;
            Command("PORT " + Regex.Match(passive, @"\d+(,\d+){5}").Value);
            destination.Command("STOR " + destinationPath);
            destination.State = FtpState.Transfer;
            Command("RETR " + sourcePath);
            State = FtpState.Transfer;
            CheckReply(Run(() => _client.GetReply()));
            CheckReply(destination.Run(() => destination._client.GetReply()));
            State = destination.State = FtpState.Ready;
        }

        public void Flush(int timeout)
        {
            if (State != FtpState.Transfer)
                return;
            int timeoutBefore = Timeout;
            Timeout = timeout;
            try
            {
                Run(() => _client.GetReply());
            }
            finally
            {
                Timeout = timeoutBefore;
                State = FtpState.Ready;
            }
        }

        /// <summary>
        /// This stub reports at most CRC, and only when the server lists XCRC. Rebex also reports
        /// the other checksum types that the server supports.
        /// </summary>
        public FtpChecksumType[] GetSupportedChecksumTypes()
        {
            return _client.HasFeature(FtpCapability.XCRC) ? new[] { FtpChecksumType.Crc } : new FtpChecksumType[0];
        }

        /// <summary>
        /// This stub ignores the checksum type and always asks for a CRC, unlike Rebex, which asks
        /// for the type it is given.
        /// </summary>
        public string GetRemoteChecksum(FtpChecksumType checksumType, string path)
        {
            return Run(() => _client.GetChecksum(path, FtpHashAlgorithm.CRC).Value);
        }

        /// <summary>
        /// This stub ignores the checksum type and always computes CRC-32 as eight uppercase hex
        /// digits, unlike Rebex, which computes the requested type.
        /// </summary>
        public static string CalculateLocalChecksum(FtpChecksumType checksumType, string path)
        {
            var crc = new Crc32();
            using (FileStream stream = File.OpenRead(path))
                crc.Append(stream);
            return crc.GetCurrentHashAsUInt32().ToString("X8");
        }

        /// <summary>
        /// This stub returns null for a missing path even when throwIfNotFound is true, and it
        /// fills in only whether the item is a directory. Rebex throws in that case and also gives
        /// the item's name, size and times.
        /// </summary>
        Rebex.IO.FileSystemItem IFtp.GetInfo(string path, bool throwIfNotFound)
        {
            FtpListItem item = Run(() => _client.GetObjectInfo(path));
            return item == null ? null : new Rebex.IO.FileSystemItem(item.Type == FtpObjectType.Directory);
        }

        private FtpDataType DataType => TransferType == FtpTransferType.Ascii ? FtpDataType.ASCII : FtpDataType.Binary;

        private FtpListOption ListOptions => Settings.ForceListHiddenFiles ? FtpListOption.AllFiles : FtpListOption.Auto;

        private bool IsMachineListingUsable()
        {
            return EnabledExtensions.HasFlag(FtpExtensions.MachineProcessingList) && _client.HasFeature(FtpCapability.MLST);
        }

        private FtpClient CreateClient(string host, int port)
        {
            if (Proxy.ProxyType == FtpProxyType.None)
                return new FtpClient(host, port);
            var profile = new FtpProxyProfile
            {
                ProxyHost = Proxy.Host,
                ProxyPort = Proxy.Port,
                ProxyCredentials = Proxy.Credentials,
                FtpHost = host,
                FtpPort = port
            };
            switch (Proxy.ProxyType)
            {
                case FtpProxyType.Socks4:
                    return new FtpClientSocks4Proxy(profile);
                case FtpProxyType.Socks5:
                    return new FtpClientSocks5Proxy(profile);
                default:
                    return new FtpClientHttp11Proxy(profile);
            }
        }

        private void Configure()
        {
            FtpConfig config = _client.Config;
            config.ConnectTimeout = config.ReadTimeout = Timeout;
            config.DataConnectionConnectTimeout = config.DataConnectionReadTimeout = Timeout;
            config.DataConnectionType = !Passive ? FtpDataConnectionType.PORT
                : Settings.IgnorePassiveModeAddress ? FtpDataConnectionType.PASVEX : FtpDataConnectionType.PASV;
            // The listing follows EnabledExtensions: without MachineProcessingList it asks for LIST.
            if (_client.IsConnected)
                config.ListingParser = IsMachineListingUsable() ? FtpParser.Machine : FtpParser.Auto;
        }

        private long Transfer(Func<Stream> openDataStream, Stream localStream, bool isUpload, long length)
        {
            return Run(() =>
            {
                _isAbortRequested = false;
                State = FtpState.Transfer;
                long count = 0;
                try
                {
                    using (Stream dataStream = openDataStream())
                    {
                        Stream from = isUpload ? localStream : dataStream;
                        Stream to = isUpload ? dataStream : localStream;
                        var buffer = new byte[65536];
                        int read;
                        while (!_isAbortRequested
                            && (read = from.Read(buffer, 0, (int)(length < 0 ? buffer.Length : Math.Min(buffer.Length, length - count)))) > 0)
                        {
                            to.Write(buffer, 0, read);
                            count += read;
                            TransferProgressChanged?.Invoke(this, new FtpTransferProgressChangedEventArgs(count));
                        }
                    }
                    FtpReply reply = _client.GetReply();
                    if (_isAbortRequested)
                        throw new OperationAbortedException("The transfer was aborted.");
                    CheckReply(reply);
                }
                finally
                {
                    State = FtpState.Ready;
                }
                return count;
            });
        }

        private void SetType()
        {
            // Sent through Execute, FluentFTP records the type and does not send it again.
            Command(TransferType == FtpTransferType.Ascii ? "TYPE A" : "TYPE I");
        }

        private FtpResponse Command(string command)
        {
            return CheckReply(Run(() => _client.Execute(command)));
        }

        private static FtpResponse CheckReply(FtpReply reply)
        {
            FtpResponse response = ToResponse(reply);
            return reply.Success ? response : throw new FtpException(response);
        }

        private static FtpResponse ToResponse(FtpReply reply)
        {
            return new FtpResponse(int.Parse(reply.Code), reply.Message);
        }

        private T Run<T>(Func<T> action)
        {
            Interlocked.Increment(ref _busyCount);
            try
            {
                Configure();
                return action();
            }
            catch (FtpCommandException)
            {
                throw new FtpException(ToResponse(_client.LastReply));
            }
            catch (FluentFtpException e)
            {
                throw new FtpException(e.Message, null, e);
            }
            finally
            {
                Interlocked.Decrement(ref _busyCount);
            }
        }

        private void Run(Action action)
        {
            Run(() =>
            {
                action();
                return true;
            });
        }

        private static FtpItem ToFtpItem(FtpListItem item)
        {
            return new FtpItem
            {
                Name = item.Name,
                IsDirectory = item.Type == FtpObjectType.Directory,
                IsFile = item.Type == FtpObjectType.File,
                IsLink = item.Type == FtpObjectType.Link,
                Length = item.Size,
                Modified = ToDateTime(item.Modified),
                CreationTime = ToDateTime(item.Created),
                Permissions = item.Chmod > 0 ? (FtpItemPermissions)Convert.ToInt32(item.Chmod.ToString(), 8) : null,
                SymlinkPath = item.LinkTarget
            };
        }

        private static DateTime? ToDateTime(DateTime value)
        {
            return value == DateTime.MinValue ? null : value;
        }

        private void OnLog(FtpTraceLevel level, string message)
        {
            if (level != FtpTraceLevel.Info)
                return;
            if (message.StartsWith("Command:  "))
                CommandSent?.Invoke(this, new FtpCommandSentEventArgs(message.Substring(10)));
            else if (message.StartsWith("Response: "))
                ResponseRead?.Invoke(this, new FtpResponseReadEventArgs(Regex.Replace(message.Substring(10), @" \[[^\]]*\]$", string.Empty)));
        }
    }
}
