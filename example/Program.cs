using System;
using System.IO;
using FtpTransferCore.ClientSettings;
using RebexFtpComponent;

// Connects to the FTP server named on the command line, lists its start folder, uploads a local
// file and downloads it back: FtpExample HOST PORT USER PASSWORD LOCAL-FILE
var settings = new FtpConnectionSettings
{
    Host = args[0],
    Port = int.Parse(args[1]),
    UserName = args[2],
    Password = args[3]
};
string localPath = args[4];
string remotePath = "/" + Path.GetFileName(localPath);
string downloadedPath = localPath + ".downloaded";

using (var component = new FtpComponent(settings))
{
    component.OpenConnection();
    Console.WriteLine($"Connected to {settings.Host}:{settings.Port} ({component.ServerOsName}), root {component.RootDirectory}");
    foreach (var item in component.GetDirectoryListing(component.RootDirectory))
        Console.WriteLine($"  {(item.IsDirectory ? "dir " : "file")} {item.FullPath} {item.Size} {item.ModifiedTime:u}");
    component.UploadFile(localPath, remotePath);
    Console.WriteLine($"Uploaded {localPath} to {remotePath} ({component.GetFileSize(remotePath)} bytes)");
    component.DownloadFile(remotePath, downloadedPath);
    bool isSame = File.ReadAllBytes(localPath).AsSpan().SequenceEqual(File.ReadAllBytes(downloadedPath));
    Console.WriteLine($"Downloaded {remotePath} to {downloadedPath}: {(isSame ? "same bytes" : "DIFFERENT bytes")}");
    component.CloseConnection();
}
