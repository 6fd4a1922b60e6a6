/*
 * Exercises FtpExtension's static helpers and the file-picking extension methods on a client made
 * by Ftp.Create, against the pyftpdlib server shared by the "ftp" collection. The first test takes
 * one file through upload, existence, size, download and delete, and checks the false and -1
 * results once the file is gone. The second test writes files straight into the server's root with
 * set modification times. It then checks the extension filter and the newest-first ordering
 * through the server's listing.
 */
using FluentFTP;
using Xunit;

namespace SolleRa.Ftp.Tests
{
    [Collection("ftp")]
    public class FtpExtensionTests
    {
        private readonly FtpServer _server;

        public FtpExtensionTests(FtpServer server) => _server = server;

        [Fact]
        public void FileHelpers_UploadExistsSizeDownloadDelete()
        {
            var folder = _server.Folder("ext");
            var source = Path.Combine(_server.Scratch, "a.txt");
            File.WriteAllText(source, "12345");
            // The client comes from Ftp.Create, and the test owns it, so it is disposed here;
            // every helper takes it as its first argument.
            using var client = Ftp.Create(_server.Config());

            Assert.True(FtpExtension.UploadFile(client, source, folder + "/a.txt"));
            // A missing local file throws FileNotFoundException instead of returning false.
            Assert.Throws<FileNotFoundException>(() => FtpExtension.UploadFile(client, source + ".missing", folder + "/b.txt"));
            Assert.True(FtpExtension.FileExists(client, folder + "/a.txt"));
            Assert.Equal(5, FtpExtension.GetFileSize(client, folder + "/a.txt"));
            // Neither x nor y exists yet, so the download has to create the parent folders.
            var target = Path.Combine(_server.Scratch, "x", "y", "a.txt");
            Assert.True(FtpExtension.DownloadFile(client, target, folder + "/a.txt"));
            Assert.Equal("12345", File.ReadAllText(target));

            Assert.True(FtpExtension.DeleteFile(client, folder + "/a.txt"));
            // Deleting a file that is already gone returns false rather than throwing.
            Assert.False(FtpExtension.DeleteFile(client, folder + "/a.txt"));
            Assert.False(FtpExtension.FileExists(client, folder + "/a.txt"));
            Assert.Equal(-1, FtpExtension.GetFileSize(client, folder + "/a.txt"));
        }

        [Fact]
        public void Pickers_KeepFilesOnlyNewestFirst()
        {
            var folder = _server.Folder("pick");
            var now = DateTime.UtcNow;
            // The files are 3, 1 and 2 hours old, so the newest-first order is b, c, a. "c.tcsv"
            // ends in "csv" without being a .csv file, and "b.CSV" differs only in case, so
            // together they show how the extension is matched.
            foreach (var (name, hoursAgo) in new[] { ("a.csv", 3), ("b.CSV", 1), ("c.tcsv", 2) })
            {
                File.WriteAllText(_server.Local($"{folder}/{name}"), name);
                File.SetLastWriteTimeUtc(_server.Local($"{folder}/{name}"), now.AddHours(-hoursAgo));
            }
            // 最新的是目录，挑选时必须跳过
            _server.Folder("pick/newest.csv");
            _server.Folder("pick-empty");
            using var client = Ftp.Create(_server.Config());
            // The pickers work on the current directory and return full remote paths.
            client.SetWorkingDirectory(folder);

            Assert.Equal(new[] { "/pick/a.csv", "/pick/b.CSV" }, client.GetFilesByExtension("csv").OrderBy(n => n));
            Assert.Equal(client.GetFilesByExtension("csv").OrderBy(n => n), client.GetFilesByExtension(".Csv").OrderBy(n => n));
            Assert.Equal("/pick/b.CSV", client.GetLatestFile());
            // Asking for 5 with only 3 files returns the 3.
            Assert.Equal(new[] { "/pick/b.CSV", "/pick/c.tcsv", "/pick/a.csv" }, client.GetLatestNFile(5));
            Assert.Equal("/pick/b.CSV", client.GetLatestFileByExtension("csv"));
            Assert.Equal(new[] { "/pick/b.CSV", "/pick/a.csv" }, client.GetLatestNFilesByExtension("csv", 5));
            // A leading dot and upper case give the same match as "csv".
            Assert.Equal(new[] { "/pick/b.CSV" }, client.GetLatestNFilesByExtension(".CSV", 1));
            Assert.Throws<ArgumentException>(() => client.GetFilesByExtension(""));
            Assert.Throws<ArgumentException>(() => client.GetLatestNFilesByExtension("", 1));

            client.SetWorkingDirectory("/pick-empty");
            // An empty folder makes GetLatestFile throw IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => client.GetLatestFile());
        }
    }
}
