/*
 * Runs a real pyftpdlib process on a loopback address, rooted at a new temp directory, and the
 * constructor blocks until the server sends its 220 greeting. Every line the server writes to
 * standard error goes into a queue, and tests count log lines to see which commands arrived.
 * Through the collection definition, xUnit builds one instance for every class marked "ftp". Those
 * classes therefore share the same port, root and log, and each test works in a folder with its
 * own name. Dispose kills the process and deletes both temp directories.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SolleRa.Ftp.Tests
{
    /// <summary>
    /// 在回环地址上启动真实的 pyftpdlib 服务器（共享一个新的临时目录），等它应答，结束时停止
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        public const string User = "tester";
        public const string Password = "secret";

        private readonly Process _process;
        /// <summary>
        /// The queue is concurrent because the ErrorDataReceived handler runs on another thread
        /// while tests call Count.
        /// </summary>
        private readonly ConcurrentQueue<string> _log = new();

        /// <summary>
        /// Port 0 stands for "pick a free port".
        /// </summary>
        public FtpServer() : this("127.0.0.1", 0) { }

        internal FtpServer(string host, int port)
        {
            Host = host;
            // Root is already set here, because property initializers run before the constructor
            // body.
            Port = port > 0 ? port : FreePort();
            // -D 让服务器把收到的每条命令写进日志，测试据此判断 NOOP、PORT、PASV 是否发出
            var start = new ProcessStartInfo("/usr/bin/python3",
                $"-u -m pyftpdlib -D -i {Host} -p {Port} -w -u {User} -P {Password} -d {Root}")
            { RedirectStandardError = true };
            // The arguments start python3 unbuffered with debug logging, write permission, the
            // fixed test login and Root as the shared directory.
            _process = Process.Start(start)!;
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) _log.Enqueue(e.Data); };
            _process.BeginErrorReadLine();
            // The loop opens a connection and reads the first line, and it returns once the server
            // greets with 220. While the process is alive, a refused connection waits 100 ms and
            // tries again, for up to 100 tries or about 10 seconds. After that, or once the
            // process has exited, the SocketException propagates.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    using var probe = new TcpClient(Host, Port);
                    if (new StreamReader(probe.GetStream()).ReadLine()?.StartsWith("220") == true)
                        return;
                }
                catch (SocketException) when (attempt < 100 && !_process.HasExited)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string Host { get; }
        public int Port { get; }
        /// <summary>
        /// Each instance gets its own temp root, so a second server started by a test shares no
        /// files with the fixture.
        /// </summary>
        public string Root { get; } = Directory.CreateTempSubdirectory("sollera-ftp-").FullName;

        /// <summary>
        /// 测试用的本地目录（不在服务器共享目录里）
        /// </summary>
        public string Scratch { get; } = Directory.CreateTempSubdirectory("sollera-local-").FullName;

        /// <summary>
        /// 服务器日志中含有 text 的行数
        /// </summary>
        public int Count(string text) => _log.Count(line => line.Contains(text));

        /// <summary>
        /// 指向本服务器的配置，默认不启用 keep-alive
        /// </summary>
        public FtpConfig Config(string remoteFolder = "/")
        {
            var config = FtpConfig.CreateBasic(Host, User, Password, Port);
            config.RemoteFolder = remoteFolder;
            // Keep-alive is off in this config so that NOOP counts only move when a test turns it
            // on.
            config.KeepAliveInterval = 0;
            return config;
        }

        /// <summary>
        /// 在共享目录中新建文件夹，返回它的远程路径
        /// </summary>
        public string Folder(string name)
        {
            Directory.CreateDirectory(Path.Combine(Root, name));
            // A nested name such as "wd/inner" also creates its missing parents, and the result is
            // the absolute remote path "/wd/inner".
            return "/" + name;
        }

        /// <summary>
        /// This maps a remote path to the matching local file under Root, letting tests set up or
        /// inspect files without FTP.
        /// </summary>
        public string Local(string remotePath) => Path.Combine(Root, remotePath.TrimStart('/'));

        public void Dispose()
        {
            // Kill(true) stops the whole process tree. The wait lets the server release its files
            // before the directories are deleted.
            if (!_process.HasExited)
                _process.Kill(true);
            _process.WaitForExit();
            foreach (var folder in new[] { Root, Scratch })
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
        }

        internal static int FreePort()
        {
            // Binding port 0 lets the OS choose a free loopback port, which is read and then
            // released for the server to use.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    /// <summary>
    /// Every class marked [Collection("ftp")] receives this one FtpServer, and xUnit runs the tests
    /// of one collection one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("ftp")]
    public class FtpCollection : ICollectionFixture<FtpServer> { }
}
