/*
 * Checks uploads, downloads, resumes, chunked uploads, server-to-server copies and CRC checks
 * against the shared PhoneServer fixture. Local files hold seeded random bytes and live in a
 * temporary folder that each test instance creates and Dispose deletes. Tests subscribe to
 * CommandSent, TransferProgressChanged and MobileProgressChanged to record commands and progress
 * values. AssertInOrder checks that expected commands appear in sequence among other commands.
 * Finally, remote content is compared byte for byte with its source through the fixture's Local
 * paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FtpTransferCore.ClientSettings;
using FtpTransferCore.FtpComponentContract.Exceptions;
using Rebex;
using Xunit;

namespace FtpComponent.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temporary folder, and
    /// Dispose removes it afterwards.
    /// </summary>
    public class TransferTests : IClassFixture<PhoneServer>, IDisposable
    {
        private readonly PhoneServer _server;
        /// <summary>
        /// CreateTempSubdirectory makes a folder with a unique name that starts with "local-".
        /// </summary>
        private readonly string _localFolder = Directory.CreateTempSubdirectory("local-").FullName;

        public TransferTests(PhoneServer server)
        {
            _server = server;
        }

        public void Dispose()
        {
            Directory.Delete(_localFolder, true);
        }

        /// <summary>
        /// A seeded Random gives the same bytes for the same seed and length. A different seed
        /// gives different content, which the CRC test relies on.
        /// </summary>
        private string LocalFile(string name, int length, int seed = 1)
        {
            var bytes = new byte[length];
            new Random(seed).NextBytes(bytes);
            string path = Path.Combine(_localFolder, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Each expected command is searched for only after the previous match. With commands [A,
        /// B, A] and expected A, A, the matches are at 0 and then 2.
        /// </summary>
        private static void AssertInOrder(List<string> commands, params string[] expected)
        {
            int index = -1;
            foreach (string command in expected)
            {
                int next = commands.IndexOf(command, index + 1);
                // A missing command gives IndexOf -1, which is never greater than index, because
                // index starts at -1 and only grows.
                Assert.True(next > index, $"'{command}' not found in order in: {string.Join(" | ", commands)}");
                index = next;
            }
        }

        [Fact]
        public void UploadFileSendsEachFileInItsModeWithTheNoticesAndProgress()
        {
            string text = Path.Combine(_localFolder, "notes.txt");
            File.WriteAllText(text, "line one\nline two\n");
            string binary = LocalFile("photo.jpg", 200000);
            var commands = new List<string>();
            long lastProgress = 0;
            using (var component = _server.Connect())
            {
                // Files with a .txt extension go in ASCII mode (TYPE A); others go in binary (TYPE
                // I).
                component.TransferModeSettings = new TransferModeSettings { AsciiExtensions = { ".txt" } };
                component.CommandSent += (sender, e) => commands.Add(e.Command);
                component.TransferProgressChanged += (sender, e) => lastProgress = e.BytesTransferred;
                component.UploadFile(text, "/notes.txt");
                // The command count after the first upload splits the log, so each upload's
                // sequence is checked on its own part.
                int textEnd = commands.Count;
                component.UploadFile(binary, "/photo.jpg");

                Assert.Equal(200000, lastProgress);
                // 18 is the byte length of the two 9-byte lines. FSIZ and the STOR are followed by
                // TRQU listing the file under "C".
                AssertInOrder(commands.GetRange(0, textEnd), "FSIZ 18 notes.txt", "TYPE A", "STOR /notes.txt", "TRQU {\"C\":[\"notes.txt\"]}");
                AssertInOrder(commands.GetRange(textEnd, commands.Count - textEnd), "FSIZ 200000 photo.jpg", "TYPE I", "STOR /photo.jpg", "TRQU {\"C\":[\"photo.jpg\"]}");
                Assert.Equal(File.ReadAllBytes(text), File.ReadAllBytes(_server.Local("notes.txt")));
                Assert.Equal(File.ReadAllBytes(binary), File.ReadAllBytes(_server.Local("photo.jpg")));

                Assert.Throws<FileOrFolderUnavailableException>(() => component.UploadFile(binary, "/missing/photo.jpg"));
                // A failed upload ends with TRQU listing the file under "R" instead.
                Assert.Equal("TRQU {\"R\":[\"photo.jpg\"]}", commands[commands.Count - 1]);
            }
        }

        [Fact]
        public void ResumeFileUploadSendsTheRestAfterTheOffset()
        {
            string local = LocalFile("resume.bin", 300000);
            // The server already holds the first 100000 bytes, so resuming at that offset sends
            // only the remaining 200000.
            File.WriteAllBytes(_server.Local("resume.bin"), File.ReadAllBytes(local)[..100000]);
            using (var component = _server.Connect())
            {
                component.ResumeFileUpload(local, "/resume.bin", 100000);
            }
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(_server.Local("resume.bin")));
        }

        [Fact]
        public void UploadMobileFileSendsChunksAfterRemovingTheOldFile()
        {
            string local = LocalFile("mobile.bin", 1200000);
            // An older file is present so that the leading DELE is exercised before the first
            // chunk.
            File.WriteAllText(_server.Local("mobile.bin"), "an older and longer file than the first chunk would leave");
            var progress = new List<long>();
            var libraryProgress = new List<long>();
            var commands = new List<string>();
            using (var component = _server.Connect())
            {
                component.MobileProgressChanged += (sender, e) => progress.Add(e.BytesTransferred);
                component.TransferProgressChanged += (sender, e) => libraryProgress.Add(e.BytesTransferred);
                component.CommandSent += (sender, e) => commands.Add(e.Command);
                component.UploadMobileFile(local, "/mobile.bin");

                // Chunks are 512000 bytes: 1200000 = 512000 + 512000 + 176000. That is one STOR
                // and two APPE commands, with progress reported after each chunk.
                Assert.Equal(new long[] { 512000, 1024000, 1200000 }, progress);
                // A chunked upload reports only MobileProgressChanged; the ordinary upload below
                // still raises TransferProgressChanged.
                Assert.Empty(libraryProgress);
                AssertInOrder(commands, "DELE /mobile.bin", "STOR /mobile.bin", "APPE /mobile.bin");
                Assert.Equal(2, commands.FindAll(command => command == "APPE /mobile.bin").Count);
                Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(_server.Local("mobile.bin")));

                component.UploadFile(local, "/again.bin");
                Assert.Equal(1200000, libraryProgress[libraryProgress.Count - 1]);

                // A zero-length file still creates the remote file.
                component.UploadMobileFile(LocalFile("empty.bin", 0), "/empty.bin");
                Assert.True(File.Exists(_server.Local("empty.bin")));
            }
        }

        [Fact]
        public void ResumeMobileFileUploadAppendsFromTheOffset()
        {
            string local = LocalFile("mobile-resume.bin", 700000);
            File.WriteAllBytes(_server.Local("mobile-resume.bin"), File.ReadAllBytes(local)[..150000]);
            var progress = new List<long>();
            using (var component = _server.Connect())
            {
                component.MobileProgressChanged += (sender, e) => progress.Add(e.BytesTransferred);
                component.ResumeMobileFileUpload(local, "/mobile-resume.bin", 150000);
            }
            // Progress counts from the offset: 150000 + 512000 = 662000, then the last 38000 bytes
            // bring it to 700000.
            Assert.Equal(new long[] { 662000, 700000 }, progress);
            Assert.Equal(File.ReadAllBytes(local), File.ReadAllBytes(_server.Local("mobile-resume.bin")));
        }

        [Fact]
        public void AbortTransferStopsAChunkedUploadAfterTheChunkInFlight()
        {
            string local = LocalFile("stopped.bin", 1200000);
            using (var component = _server.Connect())
            {
                // Aborting from the first progress event stops the upload once the first chunk is
                // stored.
                component.MobileProgressChanged += (sender, e) => component.AbortTransfer();

                var exception = Assert.Throws<OperationAbortedException>(() => component.UploadMobileFile(local, "/stopped.bin"));
                Assert.Equal("Stopped", exception.Message);
                // Only the first 512000-byte chunk reaches the server, as both the disk and
                // GetFileSize confirm.
                Assert.Equal(512000, new FileInfo(_server.Local("stopped.bin")).Length);
                Assert.Equal(512000, component.GetFileSize("/stopped.bin"));
            }
        }

        [Fact]
        public void DownloadAndResumedDownloadGiveTheRemoteFile()
        {
            byte[] remote = File.ReadAllBytes(LocalFile("remote.bin", 250000));
            File.WriteAllBytes(_server.Local("download.bin"), remote);
            string whole = Path.Combine(_localFolder, "whole.bin");
            string part = Path.Combine(_localFolder, "part.bin");
            // The partial local file holds the first 90000 bytes; resuming at that offset appends
            // the rest.
            File.WriteAllBytes(part, remote[..90000]);
            using (var component = _server.Connect())
            {
                component.DownloadFile("/download.bin", whole);
                component.ResumeFileDownload("/download.bin", part, 90000);
            }
            Assert.Equal(remote, File.ReadAllBytes(whole));
            Assert.Equal(remote, File.ReadAllBytes(part));
        }

        [Fact]
        public void CopyToAnotherServerMovesTheFileServerToServer()
        {
            byte[] bytes = File.ReadAllBytes(LocalFile("copy.bin", 150000));
            File.WriteAllBytes(_server.Local("copy.bin"), bytes);
            // A second server receives the copy and is disposed together with both connections.
            using (var destination = new PhoneServer())
            using (var source = _server.Connect())
            using (var target = destination.Connect())
            {
                source.CopyToAnotherServer(target, "/copy.bin", "/copied.bin");
                Assert.Equal(bytes, File.ReadAllBytes(destination.Local("copied.bin")));
                Assert.Equal(150000, target.GetFileSize("/copied.bin"));
            }
        }

        [Fact]
        public void CrcChecksumsOfTheSameBytesAreEqual()
        {
            string local = LocalFile("crc.bin", 100000);
            // Seed 2 gives content that differs from crc.bin, so its checksum is expected to
            // differ.
            string other = LocalFile("other.bin", 100000, 2);
            using (var component = _server.Connect())
            {
                component.UploadFile(local, "/crc.bin");

                Assert.True(component.IsCrcChecksumSupported());
                // The checksum of the local file and of its uploaded copy must agree.
                Assert.Equal(component.GetLocalCrcChecksum(local), component.GetRemoteCrcChecksum("/crc.bin"));
                Assert.NotEqual(component.GetLocalCrcChecksum(other), component.GetRemoteCrcChecksum("/crc.bin"));
            }
        }
    }
}
