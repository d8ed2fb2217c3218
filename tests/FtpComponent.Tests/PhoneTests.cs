/*
 * Tests for the phone-specific commands the component sends (FSIZ, APPE, SVER, SDPR, ISDM, APIF,
 * TRQU) and for paths under the "SD>" folder. Most tests use the shared PhoneServer fixture; one
 * starts its own server with "--no-sd-card" to get the negative replies. Commands are checked
 * through the CommandSent event, and uploads and deletions through the local files in the served
 * folder.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace FtpComponent.Tests
{
    public class PhoneTests : IClassFixture<PhoneServer>
    {
        private readonly PhoneServer _server;

        public PhoneTests(PhoneServer server)
        {
            _server = server;
        }

        [Fact]
        public void PhoneCommandsAreSentAndAnswered()
        {
            var commands = new List<string>();
            using (var component = _server.Connect())
            {
                // The handler is attached after login, so the list holds only the commands sent by
                // the calls below, in the order they are made.
                component.CommandSent += (sender, e) => commands.Add(e.Command);
                // The full remote path is given, but the expected command carries only the file
                // name: "FSIZ 10 a.jpg".
                component.SendFileSize(10, "/DCIM/a.jpg");

                Assert.True(component.IsAppendSupported());
                Assert.True(component.IsAndroidVersionSupportSDCard());
                Assert.True(component.IsSDCardPermission());
                Assert.True(component.RequestSDCardPermission());
                Assert.True(component.IsSDCardAvailable());
                Assert.True(component.SendGeneralInformation("{\"device\":\"test\"}"));
                Assert.True(component.InformTransferManuallyStopped("{\"S\":[\"a.jpg\"]}"));
                // Each call is expected to send exactly one command, so this exact sequence also
                // checks that no extra commands are sent.
                Assert.Equal(new[] { "FSIZ 10 a.jpg", "APPE", "SVER", "SDPR", "SDPR REQ", "ISDM",
                    "APIF {\"device\":\"test\"}", "TRQU {\"S\":[\"a.jpg\"]}" }, commands);
            }
        }

        [Fact]
        public void SdCardCommandsAreFalseOnAPhoneWithoutSdCardSupport()
        {
            // This test uses its own server instead of the fixture; the using blocks dispose the
            // component first and then stop the server.
            using (var server = new PhoneServer("--no-sd-card"))
            using (var component = server.Connect())
            {
                Assert.False(component.IsAndroidVersionSupportSDCard());
                Assert.False(component.IsSDCardPermission());
                Assert.False(component.RequestSDCardPermission());
                Assert.False(component.IsSDCardAvailable());
                // Append support is expected to stay on when the SD card commands are refused.
                Assert.True(component.IsAppendSupported());
            }
        }

        [Fact]
        public void SdCardIsReachedUnderSdPaths()
        {
            // "SD>" is an ordinary folder name inside the served root.
            Directory.CreateDirectory(_server.Local("SD>/DCIM"));
            Directory.CreateDirectory(_server.Local("other"));
            // The local file sits beside the served root, not inside it, so it never shows up on
            // the server; it is deleted at the end of the test.
            string local = Path.Combine(_server.Root, "..", Path.GetRandomFileName());
            File.WriteAllText(local, "a photo");
            var commands = new List<string>();
            using (var component = _server.Connect())
            {
                component.CommandSent += (sender, e) => commands.Add(e.Command);
                component.ChangeWorkingDirectory("/other");
                // From "/other" the test expects "SD>" to give "SD>" and not "/other/SD>", and the
                // same again from "/SD>" below.
                component.ChangeWorkingDirectory("SD>");
                Assert.Equal("SD>", component.GetCurrentDirectory());
                component.ChangeWorkingDirectory("/SD>");
                component.ChangeWorkingDirectory("SD>/DCIM");
                Assert.Equal("SD>/DCIM", component.GetCurrentDirectory());

                component.ChangeWorkingDirectory("/");
                component.UploadFile(local, "SD>/DCIM/a.jpg");
                // 7 is the byte length of "a photo", and again only the file name is sent.
                Assert.Contains("FSIZ 7 a.jpg", commands);
                // After the upload the test expects a TRQU report whose "C" list names the
                // uploaded file.
                Assert.Contains("TRQU {\"C\":[\"a.jpg\"]}", commands);
                Assert.Equal("a photo", File.ReadAllText(_server.Local("SD>/DCIM/a.jpg")));

                // The deletion goes through the "SD>" path, and the local folder must be gone
                // afterwards.
                component.DeleteDirectoryRecursively("SD>/DCIM");
                Assert.False(Directory.Exists(_server.Local("SD>/DCIM")));
            }
            File.Delete(local);
        }
    }
}
