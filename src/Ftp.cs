/*
 * Wraps one FluentFTP client behind a lock so the application can connect from an FtpConfig, keep
 * the control session alive, and run file and directory commands. Each public operation checks its
 * arguments and calls EnsureConnected, which reconnects through Connect when the session has
 * dropped. It then calls the client and turns failures into this library's FtpException. A
 * System.Timers timer started by UseKeepAlive sends NOOP or reconnects on a thread-pool thread,
 * sharing _client and _lock with Connect and Disconnect. The Async variants only run the
 * synchronous method on the thread pool.
 */
using FluentFTP;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;


namespace SolleRa.Ftp
{
    /// <summary>
    /// FTP客户端
    /// </summary>
    public class Ftp :IDisposable
    {
        /// <summary>
        /// This is the caller's own FtpConfig object, not a copy, so UseKeepAlive writing
        /// KeepAliveInterval back into it also changes what the caller sees.
        /// </summary>
        private readonly FtpConfig _config;
        /// <summary>
        /// Connect replaces this reference whenever the client is not connected, so a FtpClient
        /// obtained earlier through Client can be a different object from the one now in use.
        /// </summary>
        private FtpClient _client;
        private bool _disposed;
        /// <summary>
        /// Created on the first UseKeepAlive call with a positive interval and reused afterwards;
        /// it stays null while keep-alive was never enabled.
        /// </summary>
        private System.Timers.Timer _timer;
        /// <summary>
        /// Serialises Connect, Disconnect, the Client getter and the keep-alive tick, so a NOOP
        /// never runs while the client is being replaced.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// 创建FTP连接
        /// </summary>
        /// <param name="config"></param>
        public Ftp(FtpConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // Validation runs before any network call, so a bad setting throws ArgumentException
            // and no connection is attempted.
            _config.Validate();
            // Connecting here means the constructor itself throws FtpException when the server is
            // unreachable or the login fails.
            _client = Connect();
            // A KeepAliveInterval of 0 leaves keep-alive off; Validate has already rejected
            // negative values.
            if (_config.KeepAliveInterval > 0)
                UseKeepAlive(_config.KeepAliveInterval);
        }

        /// <summary>
        /// 初始化Ftp实例（推荐使用FtpConfig）
        /// </summary>
        /// <param name="host"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        /// <param name="keepAliveInterval"></param>
        [Obsolete("建议改用 new Ftp(FtpConfig)")]
        public Ftp(string host, string username, string password, int keepAliveInterval = 5)
        {
            // Every setting not passed in keeps its FtpConfig default, for example port 21,
            // RemoteFolder "/" and UTF-8.
            _config = new FtpConfig
            {
                Host = host,
                Username = username,
                Password = password,
                KeepAliveInterval = keepAliveInterval,
            };
            _client = Connect();
            // Called unconditionally; an interval of 0 or less goes to StopKeepAlive, which has no
            // timer to stop yet.
            UseKeepAlive(keepAliveInterval);
        }

        /// <summary>
        /// Raised by Connect only after login and the change to RemoteFolder have both succeeded;
        /// handlers run while _lock is held, so they must not block on another thread that calls
        /// into this instance.
        /// </summary>
        public event EventHandler? OnConnected;

        /// <summary>
        /// Raised only when a connected session was actually closed.
        /// </summary>
        public event EventHandler? OnDisconnected;

        /// <summary>
        /// Raised on the timer thread when a NOOP or reconnect throws; the exception is not
        /// rethrown, so keep-alive failures show up only here.
        /// </summary>
        public event EventHandler<FtpErrorEventArgs>? OnKeepAliveFailed;

        /// <summary>
        /// Raised by Connect just before it throws, and by Disconnect instead of throwing.
        /// </summary>
        public event EventHandler<FtpErrorEventArgs>? OnError;

        /// <summary>
        /// 获取FTP客户端实例
        /// </summary>
        public FtpClient Client
        {
            get
            {
                lock (_lock)
                {
                    // After construction _client is always set, even when the last connect failed,
                    // so the getter can return an unconnected client; check IsConnected.
                    return _client ?? throw new InvalidOperationException("FTP客户端未初始化");
                }
            }
        }

        /// <summary>
        /// 获取连接状态
        /// </summary>
        public bool IsConnected => _client?.IsConnected ?? false;

        /// <summary>
        /// 获取当前工作目录
        /// </summary>
        public string WorkingDirectory => _client?.GetWorkingDirectory() ?? string.Empty;

        /// <summary>
        /// 创建FTP连接
        /// </summary>
        /// <returns>FTP客户端实例</returns>
        /// <exception cref="FtpException">连接或登录失败时抛出</exception>
        public FtpClient Connect()
        {
            lock (_lock)
            {
                // An already connected client is returned unchanged, which lets EnsureConnected
                // and the keep-alive path call this repeatedly without opening new sessions.
                if (_client?.IsConnected == true)
                    return _client;

                // Timeouts are converted from seconds to milliseconds here, so ReadTimeout 30
                // becomes 30000.
                var config = CreateFluentFtpConfig();

                // A new client is created on every real connect; the earlier, unconnected one is
                // disposed, so a reference any earlier caller of Client still holds is disposed too.
                _client?.Dispose();
                _client = new FtpClient(_config.Host, _config.Username, _config.Password, _config.Port);

                try
                {
                    // The config must be assigned before Connect so the timeouts and retry count
                    // apply to this login.
                    _client.Config = config;

                    // An empty name keeps the client's default encoding; a name GetEncoding does
                    // not know throws and is reported as a connection failure.
                    if (!string.IsNullOrWhiteSpace(_config.Encoding))
                        _client.Encoding = System.Text.Encoding.GetEncoding(_config.Encoding);

                    _client.Config.DataConnectionType = _config.TransferMode == FtpTransferMode.Active ? FtpDataConnectionType.PORT : FtpDataConnectionType.PASV;

                    // Performs the network connect and login; any failure jumps to the catch
                    // below.
                    _client.Connect();

                    // Changing to RemoteFolder after login makes relative paths in later calls
                    // resolve inside that folder, including the default remote name in UploadFile.
                    if (!string.IsNullOrWhiteSpace(_config.RemoteFolder))
                        _client.SetWorkingDirectory(_config.RemoteFolder);

                    OnConnected?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    // OnError fires before the wrap, and _client keeps the new unconnected client,
                    // so the next EnsureConnected attempts a full connect again.
                    OnError?.Invoke(this, new FtpErrorEventArgs(ex));
                    throw new FtpException($"连接FTP服务器失败: {ex.Message}", ex);
                }

                return _client;
            }
        }

        /// <summary>
        /// 断开FTP连接
        /// </summary>
        public void Disconnect()
        {
            lock (_lock)
            {
                try
                {
                    // With no client or an already closed session nothing happens, so calling
                    // Disconnect twice has no effect.
                    if (_client?.IsConnected == true)
                    {
                        _client.Disconnect();
                        OnDisconnected?.Invoke(this, EventArgs.Empty);
                    }
                }
                catch (Exception ex)
                {
                    // Errors while closing are reported and swallowed, so Reconnect and Dispose
                    // carry on with their next step.
                    OnError?.Invoke(this, new FtpErrorEventArgs(ex));
                }
            }
        }

        /// <summary>
        /// 重新连接
        /// </summary>
        public void Reconnect()
        {
            // The two steps take the lock separately, so a keep-alive tick in between may
            // reconnect first; Connect then returns that client without raising OnConnected.
            Disconnect();
            Connect();
        }

        /// <summary>
        /// 启用keepAlive功能
        /// </summary>
        /// <param name="interval">间隔时间</param>
        public void UseKeepAlive(int interval = 5)
        {
            // Zero or negative stops an existing timer instead of throwing.
            if (interval <= 0)
            {
                StopKeepAlive();
                return;
            }

            // Keeps the config in step so KeepAliveInterval reports the interval actually in use.
            if (_config != null)
                _config.KeepAliveInterval = interval;

            if (_timer != null)
            {
                // An existing timer is retuned and restarted rather than replaced, so its Elapsed
                // handler is never attached twice; interval 10 gives 10000 ms.
                _timer.Interval = interval * 1000;
                _timer.Start();
                return;
            }

            // The interval is in seconds; the default 5 gives a tick every 5000 ms, repeating
            // until StopKeepAlive.
            _timer = new System.Timers.Timer(interval * 1000);
            _timer.Elapsed += (sender, args) =>
            {
                try
                {
                    // The tick waits for _lock, so it never interleaves with Connect or
                    // Disconnect.
                    lock (_lock)
                    {
                        if (_client == null)
                            return;

                        // NOOP keeps an idle control connection in use; a dropped client is
                        // reconnected with FluentFTP's own Connect, so no OnConnected is raised
                        // and no change to RemoteFolder is made.
                        if (_client.IsConnected)
                            _client.Execute("NOOP");
                        else
                            _client.Connect();
                    }
                }
                catch (Exception ex)
                {
                    OnKeepAliveFailed?.Invoke(this, new FtpErrorEventArgs(ex));
                }
            };
            _timer.Start();
        }

        /// <summary>
        /// 停止keepAlive功能
        /// </summary>
        public void StopKeepAlive()
        {
            try
            {
                // Only stops the timer, which stays allocated so a later UseKeepAlive restarts it
                // with the same handler; exceptions from Stop are ignored.
                _timer?.Stop();
            }
            catch { }
        }

        // ==================== 文件操作 ====================

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="localPath">本地文件路径</param>
        /// <param name="remotePath">远程文件路径（可选，默认为本地文件名）</param>
        /// <returns>操作是否成功</returns>
        /// <exception cref="ArgumentException">参数无效时抛出</exception>
        /// <exception cref="FileNotFoundException">本地文件不存在时抛出</exception>
        /// <exception cref="FtpException">上传失败时抛出</exception>
        public bool UploadFile(string localPath, string? remotePath = null)
        {
            // Both local checks run before EnsureConnected, so bad input never opens a connection.
            if (string.IsNullOrWhiteSpace(localPath))
                throw new ArgumentException("本地文件路径不能为空", nameof(localPath));

            if (!System.IO.File.Exists(localPath))
                throw new FileNotFoundException($"本地文件不存在: {localPath}");

            // 如果未指定远程路径，使用本地文件名
            if (remotePath == null)
                remotePath = System.IO.Path.GetFileName(localPath);

            // Only a null remotePath is replaced by the file name, which is relative to the
            // server's working directory, so C:\data\a.txt is uploaded as a.txt.
            EnsureConnected();

            try
            {
                // Overwrite replaces an existing remote file, and true asks FluentFTP to create
                // any missing remote directories first.
                var status = _client.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite, true);

                // Any status other than Success becomes an FtpException, so the method either
                // returns true or throws.
                if (status != FtpStatus.Success)
                    throw new FtpException($"文件上传失败: {status}");

                return true;
            }
            catch (Exception ex) when (ex is not FtpException)
            {
                // The filter lets the FtpException thrown above pass unchanged and wraps every
                // other error exactly once.
                throw new FtpException($"上传文件时发生错误: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 异步上传文件
        /// </summary>
        /// <param name="localPath">本地文件路径</param>
        /// <param name="remotePath">远程文件路径（可选）</param>
        /// <returns>异步任务</returns>
        public Task UploadFileAsync(string localPath, string? remotePath = null)
        {
            // Argument and file checks run inside the task, so their exceptions surface when the
            // task is awaited, not when it is created.
            return Task.Run(() => UploadFile(localPath, remotePath));
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="remotePath">远程文件路径</param>
        /// <param name="localPath">本地文件路径（可选，默认为远程文件名）</param>
        /// <returns>操作是否成功</returns>
        /// <exception cref="ArgumentException">参数无效时抛出</exception>
        public bool DownloadFile(string remotePath, string? localPath = null)
        {
            if (string.IsNullOrWhiteSpace(remotePath))
                throw new ArgumentException("远程文件路径不能为空", nameof(remotePath));

            // A null localPath saves under the remote file name in the process's current
            // directory, so /in/r.csv becomes r.csv.
            if (localPath == null)
                localPath = System.IO.Path.GetFileName(remotePath);

            // 确保目标目录存在
            var directory = System.IO.Path.GetDirectoryName(localPath);
            // The local directory is created before connecting, so it can exist even when the
            // download then fails.
            if (!string.IsNullOrWhiteSpace(directory) && !System.IO.Directory.Exists(directory))
                System.IO.Directory.CreateDirectory(directory);

            EnsureConnected();

            try
            {
                // This binds to FluentFTP's instance DownloadFile, which returns an FtpStatus,
                // rather than the bool extension, because an applicable instance method takes
                // precedence over an extension method.
                var status = _client.DownloadFile(localPath, remotePath);

                if (status != FtpStatus.Success)
                    throw new FtpException($"文件下载失败: {status}");

                return true;
            }
            catch (Exception ex) when (ex is not FtpException)
            {
                throw new FtpException($"下载文件时发生错误: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 异步下载文件
        /// </summary>
        public Task DownloadFileAsync(string remotePath, string? localPath = null)
        {
            return Task.Run(() => DownloadFile(remotePath, localPath));
        }

        /// <summary>
        /// 删除文件
        /// </summary>
        /// <param name="remotePath">远程文件路径</param>
        /// <returns>操作是否成功</returns>
        /// <exception cref="ArgumentException">参数无效时抛出</exception>
        public bool DeleteFile(string remotePath)
        {
            if (string.IsNullOrWhiteSpace(remotePath))
                throw new ArgumentException("远程文件路径不能为空", nameof(remotePath));

            EnsureConnected();

            try
            {
                _client.DeleteFile(remotePath);
                return true;
            }
            catch (Exception ex)
            {
                // This catch has no filter, so every failure arrives as this library's
                // FtpException with the cause as InnerException.
                throw new FtpException($"删除文件时发生错误: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 异步删除文件
        /// </summary>
        public Task DeleteFileAsync(string remotePath)
        {
            return Task.Run(() => DeleteFile(remotePath));
        }

        /// <summary>
        /// 检查文件是否存在
        /// </summary>
        public bool FileExists(string remotePath)
        {
            if (string.IsNullOrWhiteSpace(remotePath))
                throw new ArgumentException("远程文件路径不能为空", nameof(remotePath));

            EnsureConnected();

            try
            {
                // The answer comes straight from the client; only exceptions are wrapped.
                return _client.FileExists(remotePath);
            }
            catch (Exception ex)
            {
                throw new FtpException($"检查文件是否存在时发生错误: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 异步检查文件是否存在
        /// </summary>
        public Task<bool> FileExistsAsync(string remotePath)
        {
            return Task.Run(() => FileExists(remotePath));
        }

        // ==================== 目录操作 ====================

        /// <summary>
        /// 创建目录
        /// </summary>
        public void CreateDirectory(string remotePath)
        {
            if (string.IsNullOrWhiteSpace(remotePath))
                throw new ArgumentException("远程目录路径不能为空", nameof(remotePath));

            EnsureConnected();

            try
            {
                _client.CreateDirectory(remotePath);
            }
            catch (Exception ex)
            {
                throw new FtpException($"创建目录时发生错误: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 异步创建目录
        /// </summary>
        public Task CreateDirectoryAsync(string remotePath)
        {
            return Task.Run(() => CreateDirectory(remotePath));
        }

        /// <summary>
        /// 删除目录
        /// </summary>
        public void DeleteDirectory(string remotePath)
        {
            if (string.IsNullOrWhiteSpace(remotePath))
                throw new ArgumentException("远程目录路径不能为空", nameof(remotePath));

            EnsureConnected();

            try
            {
                // FluentFTP's DeleteDirectory removes the directory together with its contents.
                _client.DeleteDirectory(remotePath);
            }
            catch (Exception ex)
            {
                throw new FtpException($"删除目录时发生错误: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 异步删除目录
        /// </summary>
        public Task DeleteDirectoryAsync(string remotePath)
        {
            return Task.Run(() => DeleteDirectory(remotePath));
        }

        /// <summary>
        /// 切换工作目录
        /// </summary>
        public void SetWorkingDirectory(string remotePath)
        {
            if (string.IsNullOrWhiteSpace(remotePath))
                throw new ArgumentException("远程目录路径不能为空", nameof(remotePath));

            EnsureConnected();

            try
            {
                // The change lasts only until the next reconnect through Connect, which switches
                // back to RemoteFolder.
                _client.SetWorkingDirectory(remotePath);
            }
            catch (Exception ex)
            {
                throw new FtpException($"切换工作目录时发生错误: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 异步切换工作目录
        /// </summary>
        public Task SetWorkingDirectoryAsync(string remotePath)
        {
            return Task.Run(() => SetWorkingDirectory(remotePath));
        }

        /// <summary>
        /// 获取当前工作目录
        /// </summary>
        public string GetWorkingDirectory()
        {
            EnsureConnected();

            try
            {
                // Unlike the WorkingDirectory property, this reconnects first and wraps errors.
                return _client.GetWorkingDirectory();
            }
            catch (Exception ex)
            {
                throw new FtpException($"获取工作目录时发生错误: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 异步获取当前工作目录
        /// </summary>
        public Task<string> GetWorkingDirectoryAsync()
        {
            return Task.Run(() => GetWorkingDirectory());
        }

        /// <summary>
        /// 列出目录内容
        /// </summary>
        public List<FtpListItem> GetListing(string? remotePath = null)
        {
            EnsureConnected();

            try
            {
                // A null argument lists RemoteFolder from the config rather than the current
                // working directory, so a folder chosen with SetWorkingDirectory must be passed
                // explicitly.
                return _client.GetListing(remotePath ?? _config.RemoteFolder).ToList();
            }
            catch (Exception ex)
            {
                throw new FtpException($"列出目录内容时发生错误: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 异步列出目录内容
        /// </summary>
        public Task<List<FtpListItem>> GetListingAsync(string? remotePath = null)
        {
            return Task.Run(() => GetListing(remotePath));
        }

        // ==================== 私有方法 ====================

        private void EnsureConnected()
        {
            // IsConnected is read without the lock, but Connect checks again under the lock, so
            // two threads arriving here together create only one new client.
            if (!IsConnected)
                Connect();
        }

        private FluentFTP.FtpConfig CreateFluentFtpConfig()
        {
            // Seconds in FtpConfig become milliseconds for FluentFTP, so ConnectTimeout 5 becomes
            // 5000; RetryAttempts passes through unchanged.
            return new FluentFTP.FtpConfig
            {
                ConnectTimeout = _config.ConnectTimeout * 1000,
                ReadTimeout = _config.ReadTimeout * 1000,
                RetryAttempts = _config.RetryAttempts,
                DataConnectionType = _config.TransferMode == FtpTransferMode.Active ? FtpDataConnectionType.PORT : FtpDataConnectionType.PASV,
            };
        }


        // ==================== 静态方法 ====================

        /// <summary>
        /// 使用FtpConfig创建FTP客户端
        /// </summary>
        public static FtpClient Create(FtpConfig config)
        {
            // Validates and connects, but applies none of the timeouts, RemoteFolder or keep-alive
            // that the instance path uses; the caller owns the returned client and must dispose
            // it.
            config.Validate();

            var ftp = new FtpClient(config.Host, config.Username, config.Password, config.Port);

            try
            {
                if (!string.IsNullOrWhiteSpace(config.Encoding))
                    ftp.Encoding = System.Text.Encoding.GetEncoding(config.Encoding);

                ftp.Connect();
            }
            catch
            {
                // A client that failed to connect is disposed before the error goes on.
                ftp.Dispose();
                throw;
            }

            return ftp;
        }

        /// <summary>
        /// 测试FTP连接
        /// </summary>
        public static async Task<bool> TestConnectionAsync(FtpConfig config)
        {
            // Null is the only input that throws; every other failure, including a config that
            // fails Validate, ends as false.
            if (config == null)
                throw new ArgumentNullException();

            try
            {
                // The using disposes the client right after its state is read, so the test leaves
                // no open session.
                using var ftp = Create(config);
                return ftp.IsConnected;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 测试FTP连接（同步）
        /// </summary>
        public static bool TestConnection(FtpConfig config)
        {
            // The async method contains no await, so its task is already complete and GetResult
            // returns without waiting on a context.
            return TestConnectionAsync(config).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // A second call returns at once because _disposed is set in finally even when a step
            // below threw.
            if (_disposed) return;

            try
            {

                // The timer stops first so no new tick reconnects, then the session closes, then
                // the client is disposed.
                StopKeepAlive();
                Disconnect();
                _client?.Dispose();
            }
            catch
            { }
            finally
            {
                _disposed = true;
            }

        }
    }
}
