/*
 * Holds the settings an FTP component reads through three interfaces: the server and its account,
 * active or passive mode, an optional proxy, and the rule for choosing ASCII or binary transfers.
 * Defaults give port 21, passive mode and a direct connection whose login template is empty.
 * FtpConnectionSettings fills the proxy's login template from its own values and the proxy's
 * account. TransferModeSettings chooses a transfer mode from a file's extension.
 */
using System.Collections.Generic;
using System.Linq;

namespace FtpTransferCore.ClientSettings
{
    public enum FtpMode
    {
        Active,
        Passive
    }

    public enum ProxyConnectionType
    {
        Direct,
        Ftp,
        Socks4,
        Socks5,
        Http
    }

    public enum TransferModes
    {
        Ascii,
        Binary
    }

    public interface IFtpConnectionSettings
    {
        string Host { get; }
        int Port { get; }
        string UserName { get; }
        string Password { get; }
        bool UseAnonymousCredential { get; }
        /// <summary>
        /// Mode is the only member of this interface that callers may change.
        /// </summary>
        FtpMode Mode { get; set; }
        IProxySettings ProxySetting { get; }
        IList<string> GetProxyLoginSequence();
    }

    public interface IProxySettings
    {
        ProxyConnectionType ConnectionType { get; }
        string HostAddress { get; }
        int Port { get; }
        bool IsAuthenticationRequired { get; }
        string UserName { get; }
        string Password { get; }
        IList<string> ProxyLoginSequenceTemplate { get; }
    }

    public interface ITransferModeSettings
    {
        TransferModes GetTransferMode(string filePath);
    }

    public class FtpConnectionSettings : IFtpConnectionSettings
    {
        public string Host { get; set; }
        public int Port { get; set; } = 21;
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool UseAnonymousCredential { get; set; }
        public FtpMode Mode { get; set; } = FtpMode.Passive;
        /// <summary>
        /// With this default the connection type is Direct and the template is empty, so
        /// GetProxyLoginSequence returns an empty list.
        /// </summary>
        public IProxySettings ProxySetting { get; set; } = new ProxySettings();

        /// <summary>
        /// The proxy's login template with its placeholders filled: %user%, %pass%, %host% and
        /// %port% for the FTP server's account, %proxy_user% and %proxy_pass% for the proxy's own.
        /// For example "USER %user%@%host%:%port%" gives "USER phone@127.0.0.1:2121".
        /// </summary>
        public IList<string> GetProxyLoginSequence()
        {
            // Each template step is filled on its own, and a null value erases its placeholder, as
            // string.Replace does. With UseAnonymousCredential set, "USER %user%@%host%:%port%"
            // for Host "srv" and Port 21 gives "USER anonymous@srv:21", whatever UserName holds.
            return ProxySetting.ProxyLoginSequenceTemplate.Select(step => step
                .Replace("%proxy_user%", ProxySetting.UserName)
                .Replace("%proxy_pass%", ProxySetting.Password)
                .Replace("%user%", UseAnonymousCredential ? "anonymous" : UserName)
                .Replace("%pass%", UseAnonymousCredential ? "anonymous" : Password)
                .Replace("%host%", Host)
                .Replace("%port%", Port.ToString())).ToList();
        }
    }

    public class ProxySettings : IProxySettings
    {
        public ProxyConnectionType ConnectionType { get; set; } = ProxyConnectionType.Direct;
        public string HostAddress { get; set; }
        public int Port { get; set; }
        public bool IsAuthenticationRequired { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public IList<string> ProxyLoginSequenceTemplate { get; set; } = new List<string>();
    }

    /// <summary>
    /// Ascii for files whose extension is listed (".txt", say), Binary for every other file.
    /// </summary>
    public class TransferModeSettings : ITransferModeSettings
    {
        /// <summary>
        /// Entries must be lowercase and start with a dot, because the lookup lowers the extension
        /// and Path.GetExtension keeps the dot. An entry such as "TXT" never matches under the
        /// default comparer.
        /// </summary>
        public ISet<string> AsciiExtensions { get; set; } = new HashSet<string>();

        public TransferModes GetTransferMode(string filePath)
        {
            // "Notes.TXT" gives ".txt", and so Ascii if that entry exists. A name without an
            // extension gives an extension that no dotted entry matches, and so Binary. A null
            // path makes ToLowerInvariant throw.
            return AsciiExtensions.Contains(System.IO.Path.GetExtension(filePath).ToLowerInvariant())
                ? TransferModes.Ascii
                : TransferModes.Binary;
        }
    }
}
