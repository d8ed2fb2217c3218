/*
 * Integration tests that drive RebexFtpComponent.FtpComponent against a local phone FTP server and
 * check login, the command and reply events, session state, both data-connection modes and
 * directory changes. Each test builds its own component from the fixture's settings, logs in
 * either itself or through PhoneServer.Connect, and disposes the component at the end. The server
 * and its root folder are shared by every test in the class, so files written by one test stay
 * visible to the others.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FtpTransferCore.ClientSettings;
using FtpTransferCore.FtpComponentContract.Enums;
using FtpTransferCore.FtpComponentContract.Exceptions;
using Xunit;

namespace FtpComponent.Tests
{
    /// <summary>
    /// xUnit creates one PhoneServer before the first test of this class and disposes it after the
    /// last one.
    /// </summary>
    public class ConnectionTests : IClassFixture<PhoneServer>
    {
        private readonly PhoneServer _server;

        public ConnectionTests(PhoneServer server)
        {
            _server = server;
        }

        [Fact]
        public void NamedUserLogsInAndEventsCarryTheRealCommandsAndReplies()
        {
            var commands = new List<string>();
            var responses = new List<string>();
            using (var component = new RebexFtpComponent.FtpComponent(_server.Settings()))
            {
                // The handlers are attached before OpenConnection so that the login exchange
                // (USER, SYST and their replies) is captured; PhoneServer.Connect would log in
                // before any handler could be attached.
                component.CommandSent += (sender, e) => commands.Add(e.Command);
                component.ResponseReceived += (sender, e) => responses.Add(e.Response);
                component.OpenConnection();

                // The test expects the SYST reply "215 UNIX Type: L8" to give ServerOsName.Unix
                // and the login folder to be "/".
                Assert.Equal("/", component.RootDirectory);
                Assert.Equal(ServerOsName.Unix, component.ServerOsName);
                Assert.Contains("USER phone", commands);
                Assert.Contains("SYST", commands);
                Assert.Contains("230 Login successful.", responses);
                Assert.Contains("215 UNIX Type: L8", responses);
            }
        }

        [Fact]
        public void AnonymousLogsIn()
        {
            var settings = _server.Settings();
            // The user name and password stay set in the settings; the test checks only that the
            // anonymous login opens the session.
            settings.UseAnonymousCredential = true;
            using (var component = new RebexFtpComponent.FtpComponent(settings))
            {
                component.OpenConnection();
                Assert.True(component.IsConnectionOpen());
            }
        }

        [Fact]
        public void WrongPasswordGivesWrongFtpCredentialsException()
        {
            var settings = _server.Settings();
            // Only the FTP password is wrong here, and the refused login is expected to surface as
            // WrongFtpCredentialsException rather than as a general FTP error.
            settings.Password = "wrong";
            using (var component = new RebexFtpComponent.FtpComponent(settings))
            {
                Assert.Throws<WrongFtpCredentialsException>(() => component.OpenConnection());
            }
        }

        [Fact]
        public void SessionStateFollowsTheConnection()
        {
            var commands = new List<string>();
            using (var component = _server.Connect())
            {
                // Connect has already logged in, so this list collects only later commands, such
                // as the NOOP that KeepAlive sends.
                component.CommandSent += (sender, e) => commands.Add(e.Command);
                Assert.True(component.IsConnectionOpen());
                Assert.True(component.IsFtpReady());
                Assert.False(component.IsBusy);

                component.KeepAlive();
                Assert.Contains("NOOP", commands);

                component.CloseConnection();
                Assert.False(component.IsConnectionOpen());
                Assert.False(component.IsFtpReady());
            }
        }

        [Theory]
        [InlineData(FtpMode.Passive, "PASV")]
        [InlineData(FtpMode.Active, "PORT")]
        public void ListingWorksInBothModes(FtpMode mode, string dataCommand)
        {
            // Both theory cases write the same file into the shared root, so the second case
            // overwrites the first; the listing needs a known entry to look for.
            File.WriteAllText(_server.Local("mode.txt"), "x");
            var commands = new List<string>();
            using (var component = new RebexFtpComponent.FtpComponent(_server.Settings(mode)))
            {
                component.CommandSent += (sender, e) => commands.Add(e.Command);
                component.OpenConnection();

                Assert.Contains(component.GetDirectoryListing("/"), item => item.Name == "mode.txt");
                // StartsWith is used because PORT carries the client address and port as
                // arguments, while PASV is sent bare.
                Assert.Contains(commands, command => command.StartsWith(dataCommand));
            }
        }

        [Fact]
        public void SetFtpModeWritesTheModeIntoTheSettings()
        {
            using (var component = _server.Connect())
            {
                // The mode is changed on a session that is already open; the test checks only that
                // the settings object records the change.
                component.SetFtpMode(FtpMode.Active);
                Assert.Equal(FtpMode.Active, component.FtpConnectionSettings.Mode);
            }
        }

        [Fact]
        public void ChangeWorkingDirectoryMovesAcrossFolders()
        {
            // CreateDirectory makes both levels at once; "/missing" is never created, so the last
            // change of folder fails.
            Directory.CreateDirectory(_server.Local("one/two"));
            using (var component = _server.Connect())
            {
                component.ChangeWorkingDirectory("/one");
                Assert.Equal("/one", component.GetCurrentDirectory());
                // The relative name is resolved against the current folder, so "two" from "/one"
                // gives "/one/two".
                component.ChangeWorkingDirectory("two");
                Assert.Equal("/one/two", component.GetCurrentDirectory());

                // The test expects a folder that does not exist to give
                // FileOrFolderUnavailableException.
                Assert.Throws<FileOrFolderUnavailableException>(() => component.ChangeWorkingDirectory("/missing"));
            }
        }
    }
}
