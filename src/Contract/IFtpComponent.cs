/*
 * Defines what an FTP client component offers the transfer program: connecting and its settings,
 * remote folder and file queries and changes, uploads and downloads with resume and abort,
 * server-to-server copy, and checksums. It also holds calls named for mobile uploads and SD card
 * access. Alongside it sit the server OS enum and the event argument types, which carry progress
 * byte counts and the text of commands and replies. The component is disposable.
 */
using System;
using System.Collections.ObjectModel;
using DSUtilities.IO.FileSystemUtilities;
using FtpTransferCore.ClientSettings;
using FtpTransferCore.FtpComponentContract.Enums;
using FtpTransferCore.FtpComponentContract.EventArgs;

namespace FtpTransferCore.FtpComponentContract
{
    /// <summary>
    /// What the FTP transfer program calls on an FTP client component.
    /// </summary>
    public interface IFtpComponent : IDisposable
    {
        /// <summary>
        /// Both progress events use the same argument type, which carries only a byte count.
        /// </summary>
        event EventHandler<TransferProgressChangedEventArgs> TransferProgressChanged;
        event EventHandler<TransferProgressChangedEventArgs> MobileProgressChanged;
        /// <summary>
        /// CommandSent and ResponseReceived each pass one command's or reply's text as a single
        /// string.
        /// </summary>
        event EventHandler<CommandSentEventArgs> CommandSent;
        event EventHandler<ResponseReadEventArgs> ResponseReceived;

        bool IsBusy { get; }
        string RootDirectory { get; }
        ServerOsName ServerOsName { get; }
        int TimeOut { get; set; }
        IFtpConnectionSettings FtpConnectionSettings { get; }
        /// <summary>
        /// This property can only be set: callers can replace the transfer-mode rule but cannot
        /// read it back from the component.
        /// </summary>
        ITransferModeSettings TransferModeSettings { set; }

        void OpenConnection();
        bool IsConnectionOpen();
        bool IsFtpReady();
        void KeepAlive();
        void CloseConnection();
        void UpdateFtpConnectionSettings(IFtpConnectionSettings settings);
        void CheckProxySettings(IFtpConnectionSettings settings);
        void SetFtpMode(FtpMode ftpMode);
        bool IsToUsePassiveMode();

        string GetCurrentDirectory();
        void ChangeWorkingDirectory(string path);
        /// <summary>
        /// Entries come back as IFileSystemItem, whose Size and ModifiedTime are nullable, so
        /// callers must handle missing values.
        /// </summary>
        Collection<IFileSystemItem> GetDirectoryListing(string path);
        bool IsFileExists(string path);
        bool IsDirectoryExists(string path);
        long GetFileSize(string path);
        DateTime GetFileLastModifiedDateTime(string path);
        /// <summary>
        /// Takes the parent folder and the folder's name separately and may return null, unlike
        /// GetFileLastModifiedDateTime.
        /// </summary>
        DateTime? GetDirLastModifiedDateTime(string dirPath, string dirName);
        /// <summary>
        /// A null time is accepted here.
        /// </summary>
        void SetFileLastModifiedDateTime(string remotePath, DateTime? newDateTime);
        void SetUnixFilePermissions(IFileSystemItem item, UnixFilePermissions permissions);
        void CreateDirectory(string path);
        void Rename(string fromPath, string toPath);
        void Move(string fromPath, string toPath);
        void DeleteFile(string path);
        void DeleteDirectory(string path);
        void DeleteDirectoryRecursively(string path);

        void UploadFile(string localPath, string remotePath);
        /// <summary>
        /// The resume calls take resumeOffset, the byte position at which the transfer continues.
        /// </summary>
        void ResumeFileUpload(string localPath, string remotePath, long resumeOffset);
        void UploadMobileFile(string localPath, string remotePath);
        void ResumeMobileFileUpload(string localPath, string remotePath, long resumeOffset);
        void DownloadFile(string remotePath, string localPath);
        void ResumeFileDownload(string remotePath, string localPath, long resumeOffset);
        void AbortTransfer();
        /// <summary>
        /// The destination is passed as a second component rather than as connection settings.
        /// </summary>
        void CopyToAnotherServer(IFtpComponent destFtpComponent, string srcFileFullPath, string destFileFullPath);

        bool IsCrcChecksumSupported();
        /// <summary>
        /// Checksums are exchanged as strings, so a remote value and a local value are compared as
        /// text.
        /// </summary>
        string GetRemoteCrcChecksum(string filePath);
        string GetLocalCrcChecksum(string filePath);

        /// <summary>
        /// The size here is unsigned, unlike the long sizes elsewhere in this interface.
        /// </summary>
        void SendFileSize(ulong fileSize, string remotePath);
        bool IsAppendSupported();
        bool IsAndroidVersionSupportSDCard();
        bool IsSDCardPermission();
        bool RequestSDCardPermission();
        bool IsSDCardAvailable();
        bool SendGeneralInformation(string info);
        bool InformTransferManuallyStopped(string filename);
    }
}

namespace FtpTransferCore.FtpComponentContract.Enums
{
    public enum ServerOsName
    {
        Unknown,
        Unix,
        Windows
    }
}

namespace FtpTransferCore.FtpComponentContract.EventArgs
{
    public class TransferProgressChangedEventArgs : System.EventArgs
    {
        public TransferProgressChangedEventArgs(long bytesTransferred)
        {
            BytesTransferred = bytesTransferred;
        }

        public long BytesTransferred { get; }
    }

    public class CommandSentEventArgs : System.EventArgs
    {
        public CommandSentEventArgs(string command)
        {
            Command = command;
        }

        public string Command { get; }
    }

    public class ResponseReadEventArgs : System.EventArgs
    {
        public ResponseReadEventArgs(string response)
        {
            Response = response;
        }

        public string Response { get; }
    }
}
