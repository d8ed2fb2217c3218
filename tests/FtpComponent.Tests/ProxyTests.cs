/*
 * ProxyServers starts the phone server and four proxy daemons, each on a free loopback port,
 * writing their configuration files into a folder beside the phone server's root. ProxyTests uses
 * that fixture to check the FTP proxy login template, uploads and listings through SOCKS4, SOCKS5
 * and HTTP CONNECT tunnels, and which exception CheckProxySettings gives for each kind of fault.
 * Settings builds proxy settings for a given type and port, and only SOCKS5 and HTTP are marked as
 * needing authentication. Dispose stops the proxies, then the phone server, then deletes the
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using FtpTransferCore.ClientSettings;
using FtpTransferCore.FtpComponentContract.Exceptions;
using Xunit;

namespace FtpComponent.Tests
{
    /// <summary>
    /// The phone server stand-in behind Debian's own proxies, each on a free port of 127.0.0.1:
    /// ftp-proxy (FTP proxy), danted (SOCKS4), microsocks (SOCKS5 with a user and password) and
    /// tinyproxy (HTTP CONNECT with BasicAuth).
    /// </summary>
    public sealed class ProxyServers : IDisposable
    {
        public const string ProxyUser = "proxyuser";
        public const string ProxyPassword = "proxypass";
        /// <summary>
        /// Every started daemon, in start order; all of them are stopped in Dispose.
        /// </summary>
        private readonly List<Process> _processes = new List<Process>();
        private readonly string _folder;

        public ProxyServers()
        {
            // The Phone property initializer has already run when the constructor body starts, so
            // Phone.Root is set; the "-proxies" folder sits beside the root, so configuration, pid
            // and log files are never served.
            string folder = _folder = Phone.Root + "-proxies";
            Directory.CreateDirectory(folder);
            // The config sets AllowMagicUser, which the "USER %user%@%host%:%port%" template in
            // FtpProxySettings relies on.
            FtpProxyPort = Start(folder, "ftp-proxy.conf", port => $"[-Global-]\nServerType standalone\nListen 127.0.0.1\nPort {port}\n"
                + $"AllowMagicUser yes\nPidFile {folder}/ftp-proxy.pid\nLogDestination {folder}/ftp-proxy.log\n",
                "/usr/sbin/ftp-proxy", "-d", "-n", "-f");
            // danted refuses a request for its own listening address, which the component's proxy
            // check makes, so it listens on the wildcard address and serves only 127.0.0.0/8.
            Socks4Port = Start(folder, "danted.conf", port => $"logoutput: {folder}/danted.log\ninternal: 0.0.0.0 port = {port}\n"
                + "external: 127.0.0.1\nclientmethod: none\nsocksmethod: none\nuser.privileged: root\nuser.unprivileged: nobody\n"
                + "client pass {\n from: 127.0.0.0/8 to: 0.0.0.0/0\n}\nsocks pass {\n from: 127.0.0.0/8 to: 0.0.0.0/0\n}\n",
                "/usr/sbin/danted", "-f");
            // microsocks takes its port on the command line, so no configuration is written and
            // Start appends the port after "-p".
            Socks5Port = Start(null, null, null, "/usr/bin/microsocks", "-i", "127.0.0.1", "-u", ProxyUser, "-P", ProxyPassword, "-p");
            // tinyproxy checks the same user and password that Settings sends, so a wrong password
            // in Settings gets refused.
            HttpPort = Start(folder, "tinyproxy.conf", port => $"Port {port}\nListen 127.0.0.1\nTimeout 60\nMaxClients 20\n"
                + $"Allow 127.0.0.1\nBasicAuth {ProxyUser} {ProxyPassword}\n",
                "/usr/bin/tinyproxy", "-d", "-c");
        }

        public PhoneServer Phone { get; } = new PhoneServer();

        public int FtpProxyPort { get; }

        public int Socks4Port { get; }

        public int Socks5Port { get; }

        public int HttpPort { get; }

        /// <summary>Writes the configuration for a free port, if any, and starts the proxy with it (or the port) last.</summary>
        private int Start(string folder, string configName, Func<int, string> config, string program, params string[] arguments)
        {
            // With a config, the port goes into the file and the file path is appended as the last
            // argument; without one, the port itself is appended, e.g. "-p 40123" for microsocks.
            int port = PhoneServer.FreePort();
            string last = port.ToString();
            if (config != null)
            {
                last = Path.Combine(folder, configName);
                File.WriteAllText(last, config(port));
            }
            _processes.Add(PhoneServer.Start(program, arguments.Append(last).ToArray()));
            PhoneServer.WaitForPort(port);
            return port;
        }

        public void Dispose()
        {
            // The daemons are stopped before the folder is deleted, so none of them is still
            // writing a log or pid file into it.
            _processes.ForEach(PhoneServer.Stop);
            Phone.Dispose();
            Directory.Delete(_folder, true);
        }
    }

    public class ProxyTests : IClassFixture<ProxyServers>
    {
        private readonly ProxyServers _servers;

        public ProxyTests(ProxyServers servers)
        {
            _servers = servers;
        }

        /// <summary>
        /// The template steps are used only by the FTP proxy type; the proxy user and password are
        /// always filled in, but marked as required only for SOCKS5 and HTTP.
        /// </summary>
        private FtpConnectionSettings Settings(ProxyConnectionType type, int port, string proxyPassword = ProxyServers.ProxyPassword,
            params string[] template)
        {
            FtpConnectionSettings settings = _servers.Phone.Settings();
            settings.ProxySetting = new ProxySettings
            {
                ConnectionType = type,
                HostAddress = "127.0.0.1",
                Port = port,
                IsAuthenticationRequired = type == ProxyConnectionType.Socks5 || type == ProxyConnectionType.Http,
                UserName = ProxyServers.ProxyUser,
                Password = proxyPassword,
                ProxyLoginSequenceTemplate = template
            };
            return settings;
        }

        private FtpConnectionSettings FtpProxySettings(string password = PhoneServer.Password)
        {
            FtpConnectionSettings settings = Settings(ProxyConnectionType.Ftp, _servers.FtpProxyPort, ProxyServers.ProxyPassword,
                "USER %user%@%host%:%port%", "PASS %pass%");
            // This password is the FTP server's, not the proxy's, which lets a test fail the login
            // at the server.
            settings.Password = password;
            return settings;
        }

        [Fact]
        public void FtpProxyLoginSequenceReachesTheServer()
        {
            File.WriteAllText(_servers.Phone.Local("via-ftp-proxy.txt"), "x");
            var commands = new List<string>();
            using (var component = new RebexFtpComponent.FtpComponent(FtpProxySettings()))
            {
                component.CommandSent += (sender, e) => commands.Add(e.Command);
                component.OpenConnection();

                Assert.Contains($"USER phone@127.0.0.1:{_servers.Phone.Port}", commands);
                Assert.Contains(component.GetDirectoryListing("/"), item => item.Name == "via-ftp-proxy.txt");
            }
        }

        [Fact]
        public void RefusedLoginThroughTheFtpProxyTellsWhoseCredentialsFailed()
        {
            // Here the proxy lets the login through and the phone server refuses it, so the FTP
            // credentials are blamed.
            using (var component = new RebexFtpComponent.FtpComponent(FtpProxySettings("wrong")))
            {
                Assert.Throws<WrongFtpCredentialsException>(() => component.OpenConnection());
            }
            // The phone server plays a proxy with an account of its own, which the first two steps carry.
            FtpConnectionSettings settings = Settings(ProxyConnectionType.Ftp, _servers.Phone.Port, "wrong",
                "USER %proxy_user%", "PASS %proxy_pass%");
            using (var component = new RebexFtpComponent.FtpComponent(settings))
            {
                Assert.Throws<WrongProxyCredentialsException>(() => component.OpenConnection());
            }
        }

        [Theory]
        [InlineData(ProxyConnectionType.Socks4)]
        [InlineData(ProxyConnectionType.Socks5)]
        [InlineData(ProxyConnectionType.Http)]
        public void SessionAndDataConnectionsRunThroughTheProxy(ProxyConnectionType type)
        {
            // Each proxy type is tested against its own daemon's port.
            int port = type == ProxyConnectionType.Socks4 ? _servers.Socks4Port
                : type == ProxyConnectionType.Socks5 ? _servers.Socks5Port : _servers.HttpPort;
            // The local file sits outside the served root and is deleted at the end, so only the
            // upload puts a copy in the served folder.
            string local = Path.Combine(_servers.Phone.Root, "..", Path.GetRandomFileName());
            File.WriteAllText(local, "through " + type);
            using (var component = new RebexFtpComponent.FtpComponent(Settings(type, port)))
            {
                component.OpenConnection();
                // The upload and the listing both need data connections, so finding the file and
                // its contents shows that data connections also pass through the proxy.
                component.UploadFile(local, $"/{type}.txt");

                Assert.Contains(component.GetDirectoryListing("/"), item => item.Name == $"{type}.txt");
                Assert.Equal("through " + type, File.ReadAllText(_servers.Phone.Local($"{type}.txt")));
                Assert.False(component.IsToUsePassiveMode());
                component.SetFtpMode(FtpMode.Active);
                Assert.True(component.IsToUsePassiveMode());
            }
            File.Delete(local);
        }

        [Fact]
        public void CheckProxySettingsPassesGoodProxiesAndNamesTheFault()
        {
            var commands = new List<string>();
            using (var component = new RebexFtpComponent.FtpComponent(_servers.Phone.Settings()))
            {
                component.CommandSent += (sender, e) => commands.Add(e.Command);
                // The component is never connected; Assert.Empty below checks that checking
                // proxies sends nothing that the CommandSent event reports.
                component.CheckProxySettings(FtpProxySettings());
                component.CheckProxySettings(Settings(ProxyConnectionType.Socks4, _servers.Socks4Port));
                component.CheckProxySettings(Settings(ProxyConnectionType.Socks5, _servers.Socks5Port));
                component.CheckProxySettings(Settings(ProxyConnectionType.Http, _servers.HttpPort));
                Assert.Empty(commands);

                FtpConnectionSettings badHost = Settings(ProxyConnectionType.Socks5, _servers.Socks5Port);
                ((ProxySettings)badHost.ProxySetting).HostAddress = "not a host!";
                Assert.Throws<WrongProxyIpException>(() => component.CheckProxySettings(badHost));
                // FreePort gives a port nothing listens on, so the connection is refused, and the
                // test expects this to be reported as a wrong proxy address.
                Assert.Throws<WrongProxyIpException>(() => component.CheckProxySettings(Settings(ProxyConnectionType.Socks4, PhoneServer.FreePort())));
                Assert.Throws<WrongProxyIpException>(() => component.CheckProxySettings(Settings(ProxyConnectionType.Ftp, PhoneServer.FreePort())));
                // A wrong proxy password for SOCKS5 and HTTP is expected to give
                // WrongProxyCredentialsException rather than a wrong address.
                Assert.Throws<WrongProxyCredentialsException>(
                    () => component.CheckProxySettings(Settings(ProxyConnectionType.Socks5, _servers.Socks5Port, "wrong")));
                Assert.Throws<WrongProxyCredentialsException>(
                    () => component.CheckProxySettings(Settings(ProxyConnectionType.Http, _servers.HttpPort, "wrong")));
                Assert.Throws<WrongProxyCredentialsException>(() => component.CheckProxySettings(
                    Settings(ProxyConnectionType.Ftp, _servers.Phone.Port, "wrong", "USER %proxy_user%", "PASS %proxy_pass%")));
                // None of the checks may leave a session open.
                Assert.False(component.IsConnectionOpen());

                // After the checks, the component's own settings have no proxy, so it logs
                // straight in with "USER phone".
                component.OpenConnection();
                Assert.Contains("USER phone", commands);
            }
        }
    }
}
