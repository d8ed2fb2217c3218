/*
 * Starts a Python FTP server script on a free loopback port, serving a new temporary folder, and
 * blocks until the server accepts connections. Tests use it to get connection settings or an
 * already logged-in component, and to turn remote paths into local ones inside the served folder.
 * Dispose kills the process and then deletes the folder. The static helpers Start, Stop, FreePort,
 * WaitForPort and RepositoryFile are also used by ProxyServers to run the proxy daemons.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FtpTransferCore.ClientSettings;
using RebexFtpComponent;

namespace FtpComponent.Tests
{
    /// <summary>
    /// Runs stubs/phone_ftp_server.py on a free port of 127.0.0.1, serving a new temporary folder.
    /// </summary>
    public sealed class PhoneServer : IDisposable
    {
        public const string UserName = "phone";
        public const string Password = "secret";
        /// <summary>
        /// The server process, owned by this object and killed in Dispose.
        /// </summary>
        private readonly Process _process;

        /// <summary>
        /// xUnit builds class fixtures through this parameterless constructor; extra script options
        /// such as "--no-sd-card" go through the internal one.
        /// </summary>
        public PhoneServer() : this(new string[0])
        {
        }

        internal PhoneServer(params string[] options)
        {
            Root = Directory.CreateTempSubdirectory("phone-ftp-").FullName;
            // The port is picked before the process starts because the script takes it as an
            // argument.
            Port = FreePort();
            // The script gets its path, the root folder and the port, followed by any extra
            // options.
            _process = Start("/usr/bin/python3", new[] { RepositoryFile("stubs/phone_ftp_server.py"), Root, Port.ToString() }.Concat(options).ToArray());
            // The constructor returns only once something listens on the port, or throws
            // TimeoutException after about ten seconds.
            WaitForPort(Port);
        }

        public string Root { get; }

        public int Port { get; }

        public string Local(string remotePath)
        {
            // The leading slash is trimmed because Path.Combine would otherwise treat the remote
            // path as rooted and drop Root; "/one/two" becomes Root/one/two.
            return Path.Combine(Root, remotePath.TrimStart('/'));
        }

        public FtpConnectionSettings Settings(FtpMode mode = FtpMode.Passive)
        {
            return new FtpConnectionSettings { Host = "127.0.0.1", Port = Port, UserName = UserName, Password = Password, Mode = mode };
        }

        public RebexFtpComponent.FtpComponent Connect(FtpMode mode = FtpMode.Passive)
        {
            var component = new RebexFtpComponent.FtpComponent(Settings(mode));
            component.OpenConnection();
            return component;
        }

        public void Dispose()
        {
            Stop(_process);
            Directory.Delete(Root, true);
        }

        public static Process Start(string fileName, params string[] arguments)
        {
            // Output is redirected and drained by the empty handlers below, so a chatty child
            // process does not block on a full pipe and does not write into the test output.
            var startInfo = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true };
            // ArgumentList passes each argument as it is, so paths that contain spaces stay single
            // arguments.
            foreach (string argument in arguments)
                startInfo.ArgumentList.Add(argument);
            Process process = Process.Start(startInfo);
            process.OutputDataReceived += (sender, e) => { };
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public static void Stop(Process process)
        {
            if (!process.HasExited)
                process.Kill(true);
            process.WaitForExit();
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free port; the listener is stopped at once
            // so that the server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitForPort(int port)
        {
            // The loop makes 100 tries 100 ms apart, which is about ten seconds in all.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    // A successful connection proves that the port is open and is closed again
                    // straight away by the using block.
                    using (new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException($"Nothing listens on port {port}.");
        }

        public static string RepositoryFile(string relativePath)
        {
            // The search walks from the test binary folder up through its parents until the
            // relative path exists, so the script in the repository is found from any build output
            // folder.
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string path = Path.Combine(dir.FullName, relativePath);
                if (File.Exists(path))
                    return path;
            }
            throw new FileNotFoundException(relativePath);
        }
    }
}
