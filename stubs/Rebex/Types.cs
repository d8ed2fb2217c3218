// Stand-in for the Rebex FTP library (its packages need a paid licence key): the plain types
// that FtpComponent uses, with only the members it calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;

namespace Rebex
{
    public class OperationAbortedException : Exception
    {
        public OperationAbortedException(string message) : base(message)
        {
        }
    }
}

namespace Rebex.IO
{
    public enum TraversalMode
    {
        Recursive,
        NonRecursive
    }

    public class FileSystemItem
    {
        public FileSystemItem(bool isDirectory)
        {
            IsDirectory = isDirectory;
        }

        public bool IsDirectory { get; }
    }
}

namespace Rebex.Net
{
    public interface IFtp
    {
        Rebex.IO.FileSystemItem GetInfo(string path, bool throwIfNotFound);
    }

    public enum FtpState
    {
        Disconnected,
        Ready,
        Transfer
    }

    public enum FtpTransferType
    {
        Ascii,
        Binary
    }

    public enum FtpChecksumType
    {
        Crc
    }

    [Flags]
    public enum FtpExtensions
    {
        None = 0,
        MachineProcessingList = 1
    }

    public enum FtpProxyType
    {
        None,
        Socks4,
        Socks5,
        HttpConnect
    }

    /// <summary>Unix mode bits of a listed item.</summary>
    [Flags]
    public enum FtpItemPermissions
    {
        OthersExecute = 1,
        OthersWrite = 2,
        OthersRead = 4,
        GroupExecute = 8,
        GroupWrite = 16,
        GroupRead = 32,
        OwnerExecute = 64,
        OwnerWrite = 128,
        OwnerRead = 256
    }

    public class FtpSettings
    {
        public bool ForceListHiddenFiles { get; set; }

        public bool IgnorePassiveModeAddress { get; set; }
    }

    public class FtpConnectionState
    {
        public FtpConnectionState(bool connected)
        {
            Connected = connected;
        }

        public bool Connected { get; }
    }

    public class FtpResponse
    {
        public FtpResponse(int code, string description)
        {
            Code = code;
            Description = description;
        }

        public int Code { get; }

        public string Description { get; }
    }

    public class FtpException : Exception
    {
        public FtpException(FtpResponse response)
            : this($"{response.Description} ({response.Code}).", response)
        {
        }

        public FtpException(string message, FtpResponse response = null, Exception innerException = null)
            : base(message, innerException)
        {
            Response = response;
        }

        public FtpResponse Response { get; }
    }

    public class TlsException : Exception
    {
        public TlsException(string message) : base(message)
        {
        }
    }

    public class ProxySocketException : Exception
    {
        public ProxySocketException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }

    public class FtpProxy
    {
        public FtpProxy() : this(FtpProxyType.None, null, 0)
        {
        }

        public FtpProxy(FtpProxyType proxyType, string host, int port)
        {
            ProxyType = proxyType;
            Host = host;
            Port = port;
        }

        public FtpProxyType ProxyType { get; }

        public string Host { get; }

        public int Port { get; }

        public NetworkCredential Credentials { get; set; }
    }

    public class FtpItem
    {
        public string Name { get; set; }

        public bool IsDirectory { get; set; }

        public bool IsFile { get; set; }

        public bool IsLink { get; set; }

        public long Length { get; set; }

        public DateTime? Modified { get; set; }

        public DateTime? CreationTime { get; set; }

        public DateTime? LastAccessTime { get; set; }

        public FtpItemPermissions? Permissions { get; set; }

        public string SymlinkPath { get; set; }
    }

    public class FtpItemCollection : IEnumerable<FtpItem>
    {
        private readonly List<FtpItem> _items;

        public FtpItemCollection(IEnumerable<FtpItem> items)
        {
            _items = new List<FtpItem>(items);
        }

        public int Count => _items.Count;

        public IEnumerator<FtpItem> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FtpTransferProgressChangedEventArgs : EventArgs
    {
        public FtpTransferProgressChangedEventArgs(long bytesTransferred)
        {
            BytesTransferred = bytesTransferred;
        }

        public long BytesTransferred { get; }
    }

    public class FtpCommandSentEventArgs : EventArgs
    {
        public FtpCommandSentEventArgs(string command)
        {
            Command = command;
        }

        public string Command { get; }
    }

    public class FtpResponseReadEventArgs : EventArgs
    {
        public FtpResponseReadEventArgs(string response)
        {
            Response = response;
        }

        public string Response { get; }
    }
}
