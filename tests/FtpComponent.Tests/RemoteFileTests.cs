/*
 * Checks the component's remote file and folder operations against a PhoneServer shared by all
 * tests of the class. Each test sets up folders and files through the fixture's Local paths,
 * connects, calls the component with slash-rooted remote paths, and checks the result through the
 * component and directly on disk. Each test works under its own top-level folder so their files
 * stay apart. One test starts its own server with the --no-mlsd argument and records the commands
 * sent, to see how deletes behave there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DSUtilities.IO.FileSystemUtilities;
using FtpTransferCore.FtpComponentContract.Exceptions;
using Xunit;

namespace FtpComponent.Tests
{
    /// <summary>
    /// xUnit creates one PhoneServer for all tests of this class and passes it to each test
    /// instance. Files written by one test therefore stay visible to the others.
    /// </summary>
    public class RemoteFileTests : IClassFixture<PhoneServer>
    {
        private readonly PhoneServer _server;

        public RemoteFileTests(PhoneServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Cuts off the sub-second ticks, so 12:00:00.7 becomes 12:00:00. Disk times are compared
        /// only after this, so the component's times are expected at whole-second precision.
        /// </summary>
        private static DateTime Seconds(DateTime time)
        {
            return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerSecond);
        }

        [Fact]
        public void ListingGivesFilesAndFoldersWithTheirDetailsAndKeepsTheWorkingFolder()
        {
            Directory.CreateDirectory(_server.Local("list/sub"));
            File.WriteAllText(_server.Local("list/a.txt"), "12345");
            File.WriteAllText(_server.Local("list/b.bin"), "1");
            // "640" parsed in base 8 is 416. It is set here and later read back as the string
            // "640" from the listed item.
            File.SetUnixFileMode(_server.Local("list/a.txt"), (UnixFileMode)Convert.ToInt32("640", 8));
            using (var component = _server.Connect())
            {
                var listing = component.GetDirectoryListing("/list").ToDictionary(item => item.Name);

                // Listing a path must not move the working folder, which stays at the root after
                // connecting.
                Assert.Equal("/", component.GetCurrentDirectory());
                Assert.Equal(new[] { "a.txt", "b.bin", "sub" }, listing.Keys.OrderBy(name => name));
                IFileSystemItem file = listing["a.txt"];
                Assert.Equal("/list/a.txt", file.FullPath);
                Assert.False(file.IsDirectory);
                Assert.Equal(5, file.Size);
                Assert.Equal(Seconds(File.GetLastWriteTimeUtc(_server.Local("list/a.txt"))), file.ModifiedTime);
                // Permissions is reached through the concrete FileSystemItem, because the
                // IFileSystemItem view used above does not expose it.
                Assert.Equal("640", ((FileSystemItem)file).Permissions.GetPermissionsString());
                Assert.True(listing["sub"].IsDirectory);
                Assert.Equal("/list/sub", listing["sub"].FullPath);
            }
        }

        [Fact]
        public void QuestionsAboutRemoteItemsMatchTheServer()
        {
            Directory.CreateDirectory(_server.Local("ask/dir"));
            File.WriteAllText(_server.Local("ask/file.txt"), "1234567");
            using (var component = _server.Connect())
            {
                Assert.True(component.IsFileExists("/ask/file.txt"));
                Assert.False(component.IsFileExists("/ask/none.txt"));
                // A missing parent folder also gives false rather than an exception.
                Assert.False(component.IsFileExists("/nowhere/none.txt"));
                Assert.True(component.IsDirectoryExists("/ask/dir"));
                Assert.False(component.IsDirectoryExists("/ask/none"));
                Assert.Equal(7, component.GetFileSize("/ask/file.txt"));
                Assert.Equal(Seconds(File.GetLastWriteTimeUtc(_server.Local("ask/file.txt"))),
                    component.GetFileLastModifiedDateTime("/ask/file.txt"));
                // Takes the parent path and "DIR" rather than the folder's full path. The expected
                // value is the write time of ask/dir.
                Assert.Equal(Seconds(Directory.GetLastWriteTimeUtc(_server.Local("ask/dir"))),
                    component.GetDirLastModifiedDateTime("/ask", "DIR"));
            }
        }

        [Fact]
        public void CreateRenameAndMoveChangeTheServerFolder()
        {
            using (var component = _server.Connect())
            {
                component.CreateDirectory("/made");
                component.CreateDirectory("/made/inner");
                // The file is written straight to disk inside a folder the component just created,
                // so the component sees it only through the server.
                File.WriteAllText(_server.Local("made/old.txt"), "x");
                component.Rename("/made/old.txt", "/made/new.txt");
                component.Move("/made/new.txt", "/made/inner/new.txt");

                Assert.True(Directory.Exists(_server.Local("made/inner")));
                Assert.False(File.Exists(_server.Local("made/old.txt")));
                Assert.True(File.Exists(_server.Local("made/inner/new.txt")));
                // Renaming a source that does not exist raises FileOrFolderUnavailableException.
                Assert.Throws<FileOrFolderUnavailableException>(() => component.Rename("/made/none.txt", "/made/x.txt"));
            }
        }

        [Fact]
        public void DeletesRemoveFilesFoldersAndTrees()
        {
            Directory.CreateDirectory(_server.Local("del/tree/one/two"));
            Directory.CreateDirectory(_server.Local("del/empty"));
            File.WriteAllText(_server.Local("del/file.txt"), "x");
            File.WriteAllText(_server.Local("del/tree/one/two/deep.txt"), "x");
            File.WriteAllText(_server.Local("del/tree/top.txt"), "x");
            using (var component = _server.Connect())
            {
                component.DeleteFile("/del/file.txt");
                component.DeleteDirectory("/del/empty");
                // The working folder sits inside /del while the tree under it is deleted
                // recursively.
                component.ChangeWorkingDirectory("/del");
                component.DeleteDirectoryRecursively("/del/tree");

                Assert.Empty(Directory.GetFileSystemEntries(_server.Local("del")));
                // Deleting a file that is already gone raises the same exception as a failed
                // rename.
                Assert.Throws<FileOrFolderUnavailableException>(() => component.DeleteFile("/del/file.txt"));
            }
        }

        [Fact]
        public void DeletesFallBackWhenTheServerCannotServeMultiFileOperations()
        {
            // A separate server, disposed at the end, so its argument does not affect the shared
            // fixture.
            using (var server = new PhoneServer("--no-mlsd"))
            {
                Directory.CreateDirectory(server.Local("tree/one/two"));
                Directory.CreateDirectory(server.Local("empty"));
                Directory.CreateDirectory(server.Local("full"));
                File.WriteAllText(server.Local("tree/one/two/deep.txt"), "x");
                File.WriteAllText(server.Local("tree/top.txt"), "x");
                File.WriteAllText(server.Local("full/kept.txt"), "x");
                var commands = new List<string>();
                using (var component = server.Connect())
                {
                    component.CommandSent += (sender, e) => commands.Add(e.Command);
                    component.DeleteDirectoryRecursively("/tree");
                    component.DeleteDirectory("/empty");
                    // This delete of a non-empty folder must not throw, and its file must remain
                    // on disk.
                    component.DeleteDirectory("/full");
                }

                // The recorded commands show the recursive delete entering subfolders with CWD,
                // deleting files by full path with DELE, and removing the top folder with RMD.
                Assert.Contains("CWD /tree/one", commands);
                Assert.Contains("DELE /tree/one/two/deep.txt", commands);
                Assert.Contains("RMD /tree", commands);
                Assert.False(Directory.Exists(server.Local("tree")));
                Assert.False(Directory.Exists(server.Local("empty")));
                Assert.True(File.Exists(server.Local("full/kept.txt")));
            }
        }

        [Fact]
        public void SetFileLastModifiedDateTimeSetsTheServersTime()
        {
            File.WriteAllText(_server.Local("timed.txt"), "x");
            var time = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            using (var component = _server.Connect())
            {
                component.SetFileLastModifiedDateTime("/timed.txt", time);
                // Exact equality: the server stores the given whole-second UTC time unchanged.
                Assert.Equal(time, File.GetLastWriteTimeUtc(_server.Local("timed.txt")));

                // A null time leaves the server's time as it was.
                component.SetFileLastModifiedDateTime("/timed.txt", null);
                Assert.Equal(time, File.GetLastWriteTimeUtc(_server.Local("timed.txt")));
            }
        }

        [Fact]
        public void SetUnixFilePermissionsChangesTheModeOrFails()
        {
            Directory.CreateDirectory(_server.Local("modes"));
            File.WriteAllText(_server.Local("modes/run.sh"), "x");
            var commands = new List<string>();
            using (var component = _server.Connect())
            {
                component.CommandSent += (sender, e) => commands.Add(e.Command);
                component.ChangeWorkingDirectory("/modes");
                // Single works because run.sh is the only entry in the folder.
                var item = component.GetDirectoryListing("/modes").Single();
                component.SetUnixFilePermissions(item, new UnixFilePermissions(Convert.ToInt32("751", 8)));

                // The command names the file relative to the working folder /modes, with the mode
                // in octal.
                Assert.Contains("SITE CHMOD 751 run.sh", commands);
                Assert.Equal((UnixFileMode)Convert.ToInt32("751", 8), File.GetUnixFileMode(_server.Local("modes/run.sh")));
                // An item built by hand for a file that does not exist; the failed change surfaces
                // as SetUnixFilePermissionsFailedException.
                var missing = new FileSystemItem("none.sh", "/modes/none.sh", false, 0, null, null, null, new UnixFilePermissions());
                Assert.Throws<SetUnixFilePermissionsFailedException>(
                    () => component.SetUnixFilePermissions(missing, new UnixFilePermissions(Convert.ToInt32("644", 8))));
            }
        }
    }
}
