/*
 * Tests the Ftp wrapper end to end against the shared pyftpdlib server. They cover connecting and
 * validation, connect and disconnect events, automatic reconnection, keep-alive, active and
 * passive data connections, file and directory operations, listing and the static helpers. Each
 * test works in a folder of its own name under the server root. Many checks count lines in the
 * server's command log, and because the log holds every earlier test's commands too, they compare
 * a count taken before the action with one taken after it. Local files are written to Scratch, so
 * only an upload puts them on the server.
 */
using FluentFTP;
using Xunit;

namespace SolleRa.Ftp.Tests
{
    [Collection("ftp")]
    public class FtpTests
    {
        private readonly FtpServer _server;

        public FtpTests(FtpServer server) => _server = server;

        /// <summary>
        /// The file goes into Scratch, outside the server root, and a second call with the same
        /// name overwrites it.
        /// </summary>
        private string LocalFile(string name, string text)
        {
            var path = Path.Combine(_server.Scratch, name);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Polls every 100 ms and returns true as soon as the condition holds. With 5000 it checks
        /// at 0, 100, ..., 5000 ms, then returns false: 51 checks in all.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            for (var waited = 0; !condition(); waited += 100)
            {
                if (waited >= milliseconds)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        [Fact]
        public void Constructor_ConnectsLogsInEntersRemoteFolderAndStartsKeepAlive()
        {
            // The folder "/open" exists before the config points at it, and the constructor is
            // expected to end up inside it.
            var config = _server.Config(_server.Folder("open"));
            config.KeepAliveInterval = 1;
            // This count is taken first, since earlier tests may already have put NOOP lines in
            // the shared log.
            var noops = _server.Count("<- NOOP");
            using var ftp = new Ftp(config);
            Assert.True(ftp.IsConnected);
            Assert.Equal("/open", ftp.GetWorkingDirectory());
            Assert.True(WaitFor(() => _server.Count("<- NOOP") > noops));
        }

        [Fact]
        public void Constructor_ThrowsFtpExceptionWhenUnreachableOrLoginFails()
        {
            var unreachable = _server.Config();
            // Nothing listens on the freshly released port. With RetryAttempts 0 the constructor
            // fails on the first attempt.
            unreachable.Port = FtpServer.FreePort();
            unreachable.RetryAttempts = 0;
            Assert.Throws<FtpException>(() => new Ftp(unreachable));

            var badLogin = _server.Config();
            badLogin.Password = "wrong";
            // An unreachable server and a rejected login both surface as FtpException.
            Assert.Throws<FtpException>(() => new Ftp(badLogin));
        }

        [Fact]
        public void Constructor_ValidatesBeforeConnecting()
        {
            // "data" has no leading slash, so validation fails. The unchanged session count shows
            // that neither the constructor nor Create opened a connection first.
            var config = _server.Config("data");
            var sessions = _server.Count("FTP session opened");
            Assert.Throws<ArgumentException>(() => new Ftp(config));
            Assert.Throws<ArgumentException>(() => Ftp.Create(config));
            Assert.Equal(sessions, _server.Count("FTP session opened"));
        }

        [Fact]
        public void ObsoleteConstructor_ConnectsOnPort21()
        {
            // 旧构造函数固定使用 21 端口，所以在另一个回环地址上单独起一个服务器
            using var server = new FtpServer("127.0.0.2", 21);
            using var ftp = new Ftp(server.Host, FtpServer.User, FtpServer.Password, 0);
            Assert.True(ftp.IsConnected);
            Assert.Equal("/", ftp.WorkingDirectory);
        }

        [Fact]
        public void ConnectDisconnectReconnect_RaiseEventsAndNextCallReconnects()
        {
            using var ftp = new Ftp(_server.Config(_server.Folder("session")));
            int connected = 0, disconnected = 0;
            ftp.OnConnected += (_, _) => connected++;
            ftp.OnDisconnected += (_, _) => disconnected++;

            // The second Disconnect raises no second OnDisconnected, so the count stays at 1.
            ftp.Disconnect();
            ftp.Disconnect();
            Assert.False(ftp.IsConnected);
            Assert.Equal(1, disconnected);

            // The handlers were added after the constructor connected, so only Connect and
            // Reconnect count. Reconnect swaps in a new client instance, and its disconnect raises
            // OnDisconnected a second time, giving (2, 2).
            var first = ftp.Connect();
            Assert.Same(first, ftp.Client);
            Assert.True(ftp.Client.IsConnected);
            ftp.Reconnect();
            Assert.NotSame(first, ftp.Client);
            Assert.Equal((2, 2), (connected, disconnected));

            // 会话断开后，下一次操作自动重连并回到 RemoteFolder
            ftp.Client.Disconnect();
            Assert.Equal("/session", ftp.GetWorkingDirectory());
            Assert.Equal(3, connected);
        }

        [Fact]
        public void Connect_BadLoginRaisesOnErrorAndThrows()
        {
            var config = _server.Config();
            using var ftp = new Ftp(config);
            Exception? error = null;
            ftp.OnError += (_, e) => error = e.Exception;
            ftp.Disconnect();
            // The password is changed on the same config object after construction, and Connect is
            // expected to use the new value.
            config.Password = "wrong";
            var thrown = Assert.Throws<FtpException>(() => ftp.Connect());
            // OnError receives the same exception that the thrown FtpException carries as its
            // InnerException.
            Assert.Same(error, thrown.InnerException);
        }

        [Fact]
        public void KeepAlive_SendsNoopReconnectsAndStops()
        {
            var config = _server.Config();
            using var ftp = new Ftp(config);
            var noops = _server.Count("<- NOOP");
            ftp.UseKeepAlive(1);
            // UseKeepAlive writes its interval back into the config object.
            Assert.Equal(1, config.KeepAliveInterval);
            Assert.True(WaitFor(() => _server.Count("<- NOOP") > noops));

            // After the inner client is dropped, keep-alive itself is expected to reconnect within
            // the 5-second wait.
            ftp.Client.Disconnect();
            Assert.True(WaitFor(() => ftp.IsConnected));

            ftp.StopKeepAlive();
            // The first sleep lets a tick already in progress finish; the 1500 ms window after it
            // must then add no NOOP.
            Thread.Sleep(1200);
            noops = _server.Count("<- NOOP");
            Thread.Sleep(1500);
            Assert.Equal(noops, _server.Count("<- NOOP"));
        }

        [Fact]
        public void KeepAlive_RaisesOnKeepAliveFailedWhenServerIsGone()
        {
            // This test uses its own server, so disposing it mid-test leaves the shared fixture
            // running; for the same reason it is not a using declaration.
            var server = new FtpServer();
            var config = server.Config();
            config.RetryAttempts = 0;
            // 服务器消失后 NOOP 要等到读取超时才失败
            config.ReadTimeout = 1;
            using var ftp = new Ftp(config);
            var failed = 0;
            // Interlocked is used because the event may be raised on the keep-alive thread.
            ftp.OnKeepAliveFailed += (_, _) => Interlocked.Increment(ref failed);
            ftp.UseKeepAlive(1);
            server.Dispose();
            Assert.True(WaitFor(() => failed > 0, 10000));
        }

        [Theory]
        [InlineData(FtpTransferMode.Active, FtpDataConnectionType.PORT, "<- PORT")]
        [InlineData(FtpTransferMode.Passive, FtpDataConnectionType.PASV, "<- PASV")]
        public void TransferMode_ChoosesDataConnection(FtpTransferMode mode, FtpDataConnectionType type, string command)
        {
            // Each row gets a folder named after its mode, so the two runs never share files.
            var config = _server.Config(_server.Folder("mode" + mode));
            config.TransferMode = mode;
            using var ftp = new Ftp(config);
            Assert.Equal(type, ftp.Client.Config.DataConnectionType);

            var before = _server.Count(command);
            ftp.UploadFile(LocalFile("mode.txt", mode.ToString()));
            ftp.DownloadFile("mode.txt", Path.Combine(_server.Scratch, "back", "mode.txt"));
            Assert.Equal(mode.ToString(), File.ReadAllText(Path.Combine(_server.Scratch, "back", "mode.txt")));
            // The upload and the download each open one data connection, so the command appears
            // exactly twice more.
            Assert.Equal(before + 2, _server.Count(command));
        }

        [Fact]
        public async Task UploadFile_DefaultNameMakesFoldersAndOverwrites()
        {
            using var ftp = new Ftp(_server.Config(_server.Folder("up")));
            // With no remote name, the file keeps its local name inside RemoteFolder, and the
            // second upload replaces the first.
            Assert.True(ftp.UploadFile(LocalFile("a.txt", "one")));
            Assert.True(ftp.UploadFile(LocalFile("a.txt", "two")));
            Assert.Equal("two", File.ReadAllText(_server.Local("/up/a.txt")));

            // A relative path whose folders do not exist yet is created under RemoteFolder.
            await ftp.UploadFileAsync(LocalFile("b.txt", "deep"), "x/y/b.txt");
            Assert.Equal("deep", File.ReadAllText(_server.Local("/up/x/y/b.txt")));
        }

        [Fact]
        public void BadArguments_ThrowWithoutConnecting()
        {
            using var ftp = new Ftp(_server.Config());
            // Disconnecting first means the final IsConnected check proves every argument was
            // rejected before any reconnection.
            ftp.Disconnect();
            Assert.Throws<ArgumentException>(() => ftp.UploadFile(" "));
            Assert.Throws<FileNotFoundException>(() => ftp.UploadFile(Path.Combine(_server.Scratch, "missing.txt")));
            Assert.Throws<ArgumentException>(() => ftp.DownloadFile(""));
            Assert.Throws<ArgumentException>(() => ftp.DeleteFile(""));
            Assert.Throws<ArgumentException>(() => ftp.FileExists(""));
            Assert.Throws<ArgumentException>(() => ftp.CreateDirectory(""));
            Assert.Throws<ArgumentException>(() => ftp.DeleteDirectory(""));
            Assert.Throws<ArgumentException>(() => ftp.SetWorkingDirectory(""));
            Assert.False(ftp.IsConnected);
        }

        [Fact]
        public async Task DownloadFile_DefaultNameMakesFoldersAndFailsForMissingFile()
        {
            var folder = _server.Folder("down");
            File.WriteAllText(_server.Local(folder + "/r.csv"), "remote");
            using var ftp = new Ftp(_server.Config(folder));

            var cwd = Directory.GetCurrentDirectory();
            // With no local target, the file lands in the process's current directory under its
            // remote name. The current directory applies to the whole process, so it is restored
            // in finally.
            Directory.SetCurrentDirectory(_server.Scratch);
            try
            {
                Assert.True(ftp.DownloadFile(folder + "/r.csv"));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
            Assert.Equal("remote", File.ReadAllText(Path.Combine(_server.Scratch, "r.csv")));

            // The missing local folders p/q are created for the async download as well.
            await ftp.DownloadFileAsync("r.csv", Path.Combine(_server.Scratch, "p", "q", "r.csv"));
            Assert.Equal("remote", File.ReadAllText(Path.Combine(_server.Scratch, "p", "q", "r.csv")));
            // A remote file that does not exist throws FtpException here.
            Assert.Throws<FtpException>(() => ftp.DownloadFile("missing.csv", Path.Combine(_server.Scratch, "m.csv")));
        }

        [Fact]
        public async Task DeleteFile_AndFileExists()
        {
            var folder = _server.Folder("del");
            File.WriteAllText(_server.Local(folder + "/a.txt"), "a");
            File.WriteAllText(_server.Local(folder + "/b.txt"), "b");
            using var ftp = new Ftp(_server.Config(folder));

            Assert.True(ftp.FileExists("a.txt"));
            Assert.True(await ftp.FileExistsAsync("b.txt"));
            // The sync and async forms are mixed, and the last assertion reads the server's disk
            // to confirm the async delete.
            Assert.True(ftp.DeleteFile("a.txt"));
            await ftp.DeleteFileAsync("b.txt");
            Assert.False(ftp.FileExists("a.txt"));
            Assert.False(await ftp.FileExistsAsync("b.txt"));
            Assert.False(File.Exists(_server.Local(folder + "/b.txt")));
        }

        [Fact]
        public async Task CreateAndDeleteDirectory()
        {
            using var ftp = new Ftp(_server.Config(_server.Folder("dirs")));
            ftp.CreateDirectory("a/b");
            await ftp.CreateDirectoryAsync("c");
            Assert.True(Directory.Exists(_server.Local("/dirs/a/b")));
            Assert.True(Directory.Exists(_server.Local("/dirs/c")));

            File.WriteAllText(_server.Local("/dirs/a/b/f.txt"), "f");
            // Deleting "a" also removes the nested "b" and its file, so the folder ends up empty.
            ftp.DeleteDirectory("a");
            await ftp.DeleteDirectoryAsync("c");
            Assert.Empty(Directory.GetFileSystemEntries(_server.Local("/dirs")));
        }

        [Fact]
        public async Task WorkingDirectory_SetAndGet()
        {
            _server.Folder("wd");
            _server.Folder("wd/inner");
            using var ftp = new Ftp(_server.Config());
            ftp.SetWorkingDirectory("/wd");
            Assert.Equal("/wd", ftp.GetWorkingDirectory());
            // A relative path is resolved against the current remote directory, here "/wd".
            await ftp.SetWorkingDirectoryAsync("inner");
            Assert.Equal("/wd/inner", await ftp.GetWorkingDirectoryAsync());
            Assert.Equal("/wd/inner", ftp.WorkingDirectory);
        }

        [Fact]
        public async Task GetListing_NullListsRemoteFolder()
        {
            var folder = _server.Folder("list");
            _server.Folder("list/sub");
            File.WriteAllText(_server.Local(folder + "/top.txt"), "t");
            File.WriteAllText(_server.Local(folder + "/sub/in.txt"), "i");
            using var ftp = new Ftp(_server.Config(folder));
            // The working directory moves into sub, yet GetListing() with no argument still lists
            // RemoteFolder "/list".
            ftp.SetWorkingDirectory("sub");

            Assert.Equal(new[] { "sub", "top.txt" }, ftp.GetListing().Select(i => i.Name).OrderBy(n => n));
            // An absolute path lists that folder, and its only entry is in.txt.
            Assert.Equal("in.txt", Assert.Single(await ftp.GetListingAsync("/list/sub")).Name);
        }

        [Fact]
        public void Create_ReturnsConnectedClientTheCallerOwns()
        {
            // There is no using here because disposing is part of what this test checks.
            var client = Ftp.Create(_server.Config());
            Assert.True(client.IsConnected);
            client.Dispose();
            Assert.False(client.IsConnected);
        }

        [Fact]
        public async Task TestConnection_TrueFalseAndNull()
        {
            Assert.True(Ftp.TestConnection(_server.Config()));
            Assert.True(await Ftp.TestConnectionAsync(_server.Config()));
            var badLogin = _server.Config();
            badLogin.Password = "wrong";
            Assert.False(Ftp.TestConnection(badLogin));
            var badConfig = _server.Config();
            // Port 0 fails validation, yet TestConnection reports false rather than throwing. A
            // null config still throws, as the next line shows.
            badConfig.Port = 0;
            Assert.False(Ftp.TestConnection(badConfig));
            await Assert.ThrowsAsync<ArgumentNullException>(() => Ftp.TestConnectionAsync(null!));
        }

        [Fact]
        public void Dispose_StopsKeepAliveDisconnectsOnce()
        {
            var ftp = new Ftp(_server.Config());
            int disconnected = 0, failed = 0;
            ftp.OnDisconnected += (_, _) => disconnected++;
            ftp.OnKeepAliveFailed += (_, _) => failed++;
            ftp.UseKeepAlive(1);

            // Only the first Dispose disconnects. Sleeping past the interval then shows keep-alive
            // had stopped, because no failure is raised against the closed connection.
            ftp.Dispose();
            ftp.Dispose();
            Assert.False(ftp.IsConnected);
            Assert.Equal(1, disconnected);
            Thread.Sleep(1500);
            Assert.Equal(0, failed);
        }
    }
}
