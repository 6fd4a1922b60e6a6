/*
 * Adds helpers to FluentFTP's FtpClient for downloading, uploading, deleting, existence and size
 * checks, and for picking files from the current directory listing by suffix or newest
 * modification time. The newest-file helpers keep only files, sort newest first and take the first
 * count full names. The single-file variants take element 0 of that result.
 */
using FluentFTP;
using System;
using System.IO;
using System.Linq;

namespace SolleRa.Ftp
{
    public static class FtpExtension
    {
        /// <summary>
        /// Missing local directories are created first and an existing local file is overwritten;
        /// any status other than Success gives false.
        /// </summary>
        public static  bool DownloadFile(this FtpClient client, string localPath, string remotePath)
        {
            // 确保本地目录存在
            var directory = Path.GetDirectoryName(localPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            return client.DownloadFile(localPath, remotePath, FtpLocalExists.Overwrite, FtpVerify.None) == FtpStatus.Success;
        }
        /// <summary>
        /// With no files in the listing the array is empty, so indexing it throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static string GetLatestFile(this FtpClient client)
        {
            // 获取最新的文件
            return client.GetLatestNFile(1)[0];
        }


        public static string[] GetLatestNFile(this FtpClient client, int count)
        {
            // 获取最新的文件
            FtpListItem[] list = client.GetListing().Where(i => i.Type == FtpObjectType.File).ToArray();
            if (list.Length == 0)
            {
                return Array.Empty<string>();
            }
            // Take would stop at the end anyway, and a count of 0 or less yields an empty array.
            if(list.Length < count )
            {
                count = list.Length; // 确保不超过实际可用数量
            }
            // Comparing y to x sorts newest first, so files modified at 10:00, 12:00 and 11:00
            // become 12:00, 11:00, 10:00, and count 2 returns the first two; equal times keep no
            // guaranteed order.
            Array.Sort(list, (x, y) => y.Modified.CompareTo(x.Modified));
            return list.Take(count).Select(i => i.FullName).ToArray();
        }

        public static string[] GetFilesByExtension(this FtpClient client, string extension)
        {
            // 根据后缀获取文件
            if (string.IsNullOrEmpty(extension))
            {
                throw new ArgumentException("Extension cannot be null or empty.");
            }
            // A bare suffix gets its dot, so csv and .csv behave alike, and the case-insensitive
            // match also finds A.CSV.
            if (!extension.StartsWith("."))
            {
                extension = "." + extension;
            }
            return client.GetListing().Where(i => i.Type == FtpObjectType.File && i.Name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                .Select(i => i.FullName).ToArray();
        }

        /// <summary>
        /// Throws IndexOutOfRangeException when no file has the suffix, for the same reason as
        /// GetLatestFile.
        /// </summary>
        public static string GetLatestFileByExtension(this FtpClient client, string extension)
        {
            // 获取最新的指定后缀文件
            return client.GetLatestNFilesByExtension(extension, 1)[0];
        }

        public static string[] GetLatestNFilesByExtension(this FtpClient client, string extension, int count)
        {
            // 获取最新的指定后缀文件
            if (string.IsNullOrEmpty(extension))
            {
                throw new ArgumentException("Extension cannot be null or empty.");
            }
            if (!extension.StartsWith("."))
            {
                extension = "." + extension;
            }
            // Applies the suffix filter, then the same newest-first selection as GetLatestNFile.
            FtpListItem[] list = client.GetListing().Where(i => i.Type == FtpObjectType.File && i.Name.EndsWith(extension, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (list.Length == 0)
            {
                return Array.Empty<string>();
            }
            if (list.Length < count)
            {
                count = list.Length; // 确保不超过实际可用数量
            }
            Array.Sort(list, (x, y) => y.Modified.CompareTo(x.Modified));
            return list.Take(count).Select(i => i.FullName).ToArray();
        }

        public static bool FileExists(this FtpClient client, string remotePath)
        {
            // 检查文件是否存在
            return client.FileExists(remotePath);
        }

        public static bool UploadFile(this FtpClient client, string localPath, string remotePath)
        {
            // 上传文件
            if (!File.Exists(localPath))
            {
                throw new FileNotFoundException("Local file does not exist.", localPath);
            }
            // Overwrites an existing remote file, but false means missing remote directories are
            // not created, unlike Ftp.UploadFile.
            return client.UploadFile(localPath, remotePath,FtpRemoteExists.Overwrite,false,FtpVerify.None)==FtpStatus.Success;
        }

        public static bool DeleteFile(this FtpClient client, string remotePath)
        {
            // 删除文件
            if (!client.FileExists(remotePath))
            {
                // A missing file gives false instead of a failed delete; server errors during the
                // delete itself still throw.
                return false;
            }
            client.DeleteFile(remotePath);
            return true;
        }

        public static long GetFileSize(this FtpClient client, string remotePath)
        {
            // 获取文件大小
            if (!client.FileExists(remotePath))
            {
                // -1 distinguishes a missing file from an empty one of size 0, at the cost of an
                // extra round trip for the existence check.
                return -1; // 文件不存在
            }
            return client.GetFileSize(remotePath);
        }
    }
}
