/*
 * Provides path helpers together with the types that describe entries in listings. FileSystemItem
 * is fixed at construction apart from its FTP and symlink flags. UnixFilePermissions turns a mode
 * number into the octal text that a permission command takes.
 */
using System;

namespace DSUtilities.IO.FileSystemUtilities
{
    /// <summary>
    /// Path helpers that take both '/' and '\' as separators, so they serve FTP paths too.
    /// </summary>
    public static class Path
    {
        public static string GetFileName(string path)
        {
            // Returns the part after the last '/' or '\'. "/pub/a.txt" gives "a.txt". A path
            // without separators comes back whole, since -1 + 1 = 0. A trailing separator gives an
            // empty name.
            return path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        }

        public static string Combine(string path1, string path2)
        {
            // Unlike GetFileName, this relies on System.IO.Path.Combine. It therefore joins with
            // the platform separator, and a rooted second path such as "/b" replaces the first.
            return System.IO.Path.Combine(path1, path2);
        }
    }

    public interface IFileSystemItem
    {
        string Name { get; }
        string FullPath { get; }
        bool IsDirectory { get; }
        long? Size { get; }
        DateTime? ModifiedTime { get; }
    }

    public class FileSystemItem : IFileSystemItem
    {
        public FileSystemItem(string name, string fullPath, bool isDirectory, long? size, DateTime? modifiedTime,
            DateTime? creationTime, DateTime? lastAccessTime, UnixFilePermissions permissions)
        {
            Name = name;
            FullPath = fullPath;
            IsDirectory = isDirectory;
            Size = size;
            ModifiedTime = modifiedTime;
            CreationTime = creationTime;
            LastAccessTime = lastAccessTime;
            Permissions = permissions;
        }

        public string Name { get; }
        public string FullPath { get; }
        public bool IsDirectory { get; }
        public long? Size { get; }
        public DateTime? ModifiedTime { get; }
        public DateTime? CreationTime { get; }
        public DateTime? LastAccessTime { get; }
        public UnixFilePermissions Permissions { get; }
        public bool IsFtpItem { get; set; }
        public bool IsSymlink { get; set; }
        public string SymlinkPath { get; set; }
    }

    /// <summary>
    /// Unix mode bits, written as the octal digits that SITE CHMOD takes (0755 gives "755").
    /// </summary>
    public class UnixFilePermissions
    {
        private readonly int _mode;

        /// <summary>
        /// Leaves the mode at 0, which prints as "0". Neither constructor sets
        /// ArePermissionsUnknown.
        /// </summary>
        public UnixFilePermissions()
        {
        }

        public UnixFilePermissions(int mode)
        {
            _mode = mode;
        }

        public bool ArePermissionsUnknown { get; set; }

        public string GetPermissionsString()
        {
            // Masking with 4095 keeps the low twelve bits: the permission bits plus setuid, setgid
            // and sticky. Mode 33261 (octal 100755) gives 493 and so "755". Octal 4755 gives
            // "4755". No leading zero is written.
            return Convert.ToString(_mode & 4095, 8);
        }
    }
}
