// Stand-in for the Rebex library's ProxySocket (its packages need a paid licence key): a TCP
// connection through a SOCKS4, SOCKS5 or HTTP CONNECT proxy. FluentFTP keeps its own proxy
// handshakes inside its FTP clients, so the three handshakes are written here.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;

namespace Rebex.Net
{
    public class ProxySocket
    {
        private readonly FtpProxy _proxy;
        private TcpClient _tcpClient;

        public ProxySocket(FtpProxy proxy)
        {
            _proxy = proxy;
        }

        public int Timeout { get; set; } = 60000;

        public static bool IsValidHost(string host)
        {
            return !string.IsNullOrWhiteSpace(host) && Uri.CheckHostName(host) != UriHostNameType.Unknown;
        }

        public void Connect(string host, int port)
        {
            _tcpClient = new TcpClient { ReceiveTimeout = Timeout, SendTimeout = Timeout };
            try
            {
                _tcpClient.Connect(_proxy.Host, _proxy.Port);
            }
            catch (SocketException e)
            {
                throw new ProxySocketException($"The proxy {_proxy.Host}:{_proxy.Port} cannot be reached.", e);
            }
            NetworkStream stream = _tcpClient.GetStream();
            switch (_proxy.ProxyType)
            {
                case FtpProxyType.Socks4:
                    ConnectSocks4(stream, host, port);
                    break;
                case FtpProxyType.Socks5:
                    ConnectSocks5(stream, host, port);
                    break;
                case FtpProxyType.HttpConnect:
                    ConnectHttp(stream, host, port);
                    break;
            }
        }

        public void Close()
        {
            _tcpClient?.Close();
        }

        private void ConnectSocks4(Stream stream, string host, int port)
        {
            IPAddress address = Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            byte[] userId = Encoding.ASCII.GetBytes(_proxy.Credentials?.UserName ?? string.Empty);
            stream.Write(new byte[] { 4, 1, (byte)(port >> 8), (byte)port }
                .Concat(address.GetAddressBytes()).Concat(userId).Concat(new byte[] { 0 }).ToArray());
            byte[] reply = ReadExactly(stream, 8);
            if (reply[1] != 0x5A)
                throw new ProxySocketException($"The SOCKS4 proxy refused the connection (reply {reply[1]}).");
        }

        private void ConnectSocks5(Stream stream, string host, int port)
        {
            var credentials = _proxy.Credentials;
            stream.Write(credentials == null ? new byte[] { 5, 1, 0 } : new byte[] { 5, 2, 0, 2 });
            byte method = ReadExactly(stream, 2)[1];
            if (method == 0xFF)
                throw CredentialsRefused("The SOCKS5 proxy accepts none of the offered authentication methods.");
            if (method == 2)
            {
                byte[] user = Encoding.UTF8.GetBytes(credentials.UserName);
                byte[] password = Encoding.UTF8.GetBytes(credentials.Password);
                stream.Write(new byte[] { 1, (byte)user.Length }.Concat(user)
                    .Concat(new[] { (byte)password.Length }).Concat(password).ToArray());
                if (ReadExactly(stream, 2)[1] != 0)
                    throw CredentialsRefused("The SOCKS5 proxy refused the user name or password.");
            }
            byte[] hostBytes = Encoding.ASCII.GetBytes(host);
            stream.Write(new byte[] { 5, 1, 0, 3, (byte)hostBytes.Length }.Concat(hostBytes)
                .Concat(new[] { (byte)(port >> 8), (byte)port }).ToArray());
            byte[] reply = ReadExactly(stream, 4);
            if (reply[1] != 0)
                throw new ProxySocketException($"The SOCKS5 proxy refused the connection (reply {reply[1]}).");
            int addressLength = reply[3] == 1 ? 4 : reply[3] == 4 ? 16 : ReadExactly(stream, 1)[0];
            ReadExactly(stream, addressLength + 2);
        }

        private void ConnectHttp(Stream stream, string host, int port)
        {
            var request = new StringBuilder($"CONNECT {host}:{port} HTTP/1.1\r\nHost: {host}:{port}\r\n");
            if (_proxy.Credentials != null)
            {
                string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    _proxy.Credentials.UserName + ":" + _proxy.Credentials.Password));
                request.Append($"Proxy-Authorization: Basic {token}\r\n");
            }
            stream.Write(Encoding.ASCII.GetBytes(request.Append("\r\n").ToString()));
            var response = new StringBuilder();
            while (!response.ToString().EndsWith("\r\n\r\n"))
                response.Append((char)ReadExactly(stream, 1)[0]);
            string status = response.ToString().Split(' ')[1];
            if (status == "401" || status == "407")
                throw CredentialsRefused("The HTTP proxy refused the credentials.");
            if (status != "200")
                throw new ProxySocketException($"The HTTP proxy refused the connection ({status}).");
        }

        private static ProxySocketException CredentialsRefused(string message)
        {
            return new ProxySocketException(message, new AuthenticationException(message));
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            try
            {
                stream.ReadExactly(buffer, 0, count);
            }
            catch (EndOfStreamException e)
            {
                throw new ProxySocketException("The proxy closed the connection.", e);
            }
            return buffer;
        }
    }
}
