/*
 * Holds every connection setting for Ftp as mutable properties with defaults, checks them in
 * Validate, and offers factory presets and a copy method. Ftp's main constructor calls Validate
 * and reads the host, credentials, port, timeouts, retry count, encoding, transfer mode,
 * RemoteFolder and KeepAliveInterval. Timeouts here are in seconds, and Ftp multiplies them by
 * 1000. The presets return configs that have not been validated yet. Clone gives an independent
 * copy, which matters because Ftp writes KeepAliveInterval back into the object it was given.
 */
using System;
using System.Security.Authentication;
using System.Text;
using SolleRa.Config;

namespace SolleRa.Ftp
{
    /// <summary>
    /// Ftp maps this value to a FluentFTP data connection type each time it connects.
    /// </summary>
    public enum FtpTransferMode
    {
        /// <summary>
        /// 主动模式
        /// </summary>
        Active,        // 主动模式

        /// <summary>
        /// 被动模式
        /// </summary>
        Passive        // 被动模式（大多数情况下推荐被动模式）
    }
    public class FtpConfig : ConfigBase
    {
        /// <summary>
        /// 服务器地址
        /// </summary>
        public string Host { get; set; } = "127.0.0.1";

        /// <summary>
        /// 端口号
        /// </summary>
        public int Port { get; set; } = 21;

        /// <summary>
        /// 用户名
        /// </summary>
        public string Username { get; set; } = "ftpuser";

        /// <summary>
        /// 密码
        /// </summary>
        public string Password { get; set; } = "123456";

        /// <summary>
        /// 远程文件夹路径，默认为根目录
        /// </summary>
        public string RemoteFolder { get; set; } = "/";

        /// <summary>
        /// 连接超时时间（秒）
        /// </summary>
        public int ConnectTimeout { get; set; } = 5;

        /// <summary>
        /// 读取超时时间（秒）
        /// </summary>
        public int ReadTimeout { get; set; } = 30;

        /// <summary>
        /// 写入超时时间（秒）
        /// </summary>
        public int WriteTimeout { get; set; } = 30;

        /// <summary>
        /// 保持连接间隔（秒）0表示不保持连接
        /// </summary>
        public int KeepAliveInterval { get; set; } = 5;

        /// <summary>
        /// 重试次数
        /// </summary>
        public int RetryAttempts { get; set; } = 3;

        /// <summary>
        /// 重试间隔（毫秒）
        /// </summary>
        public int RetryInterval { get; set; } = 1000;

        /// <summary>
        /// 是否使用SSL/FTPS加密
        /// </summary>
        public bool UseSsl { get; set; } = false;

        /// <summary>
        /// SSL/TLS协议版本
        /// </summary>
        public SslProtocols SslProtocol { get; set; } = SslProtocols.Tls12;

        /// <summary>
        /// 是否接受无效的证书
        /// </summary>
        public bool AcceptInvalidCertificate { get; set; } = false;

        /// <summary>
        /// 数据连接是否使用SSL加密
        /// </summary>
        public bool DataConnectionSsl { get; set; } = true;

        /// <summary>
        /// 传输模式（主动/被动）
        /// </summary>
        public FtpTransferMode TransferMode { get; set; } = FtpTransferMode.Passive;

        /// <summary>
        /// 被动模式端口范围起始值
        /// </summary>
        public int PassivePortStart { get; set; } = 0; // 0表示服务器自动选择

        /// <summary>
        /// 被动模式端口范围结束值
        /// </summary>
        public int PassivePortEnd { get; set; } = 0;   // 0表示服务器自动选择

        /// <summary>
        /// 编码格式
        /// </summary>
        public string Encoding { get; set; } = "UTF-8";

        /// <summary>
        /// 是否使用二进制模式（默认true）
        /// </summary>
        public bool UseBinaryMode { get; set; } = true;

        /// <summary>
        /// 缓冲区大小（字节）
        /// </summary>
        public int BufferSize { get; set; } = 8192;

        /// <summary>
        /// 是否启用上传文件校验
        /// </summary>
        public bool EnableUploadVerification { get; set; } = false;

        /// <summary>
        /// 代理服务器地址（可选）
        /// </summary>
        public string ProxyHost { get; set; } = string.Empty;

        /// <summary>
        /// 代理服务器端口（可选）
        /// </summary>
        public int ProxyPort { get; set; } = 0;

        /// <summary>
        /// 代理用户名（可选）
        /// </summary>
        public string ProxyUsername { get; set; } = string.Empty;

        /// <summary>
        /// 代理密码（可选）
        /// </summary>
        public string ProxyPassword { get; set; } = string.Empty;


        /// <summary>
        /// Throws ArgumentException at the first invalid setting, checked in the order below, and
        /// never corrects a value.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(Host))
                throw new ArgumentException("FTP服务器地址不能为空", nameof(Host));

            // 0 and 65536 are rejected; 21 and 990 pass.
            if (Port <= 0 || Port > 65535)
                throw new ArgumentException("FTP服务器端口必须在1-65535范围内", nameof(Port));

            if (string.IsNullOrWhiteSpace(Username))
                throw new ArgumentException("FTP用户名不能为空", nameof(Username));

            // Only null is rejected, so an empty password passes.
            if (Password == null)
                throw new ArgumentException("FTP密码不能为null", nameof(Password));

            if (ConnectTimeout <= 0)
                throw new ArgumentException("连接超时时间必须大于0", nameof(ConnectTimeout));

            if (ReadTimeout <= 0)
                throw new ArgumentException("读取超时时间必须大于0", nameof(ReadTimeout));

            if (WriteTimeout <= 0)
                throw new ArgumentException("写入超时时间必须大于0", nameof(WriteTimeout));

            if (RetryAttempts < 0)
                throw new ArgumentException("重试次数不能小于0", nameof(RetryAttempts));

            if (RetryInterval < 0)
                throw new ArgumentException("重试间隔不能小于0", nameof(RetryInterval));

            // Zero is allowed and means Ftp starts no keep-alive timer.
            if (KeepAliveInterval < 0)
                throw new ArgumentException("保持连接间隔不能小于0", nameof(KeepAliveInterval));

            if (BufferSize <= 0)
                throw new ArgumentException("缓冲区大小必须大于0", nameof(BufferSize));

            // The passive range is checked only when both ends are above 0, so leaving either at 0
            // skips it. For example, 50000-50100 passes, 50100-50000 fails the order check, and
            // 1000-2000 fails the range check.
            if (PassivePortStart > 0 && PassivePortEnd > 0)
            {
                if (PassivePortStart >= PassivePortEnd)
                    throw new ArgumentException("被动端口起始值必须小于结束值");

                if (PassivePortStart < 1024 || PassivePortEnd > 65535)
                    throw new ArgumentException("被动端口范围应在1024-65535之间");
            }

            // The proxy port is checked only when ProxyHost is set, so its default 0 passes
            // without a proxy; after it, an empty RemoteFolder is accepted while a relative one
            // such as data is rejected.
            if (!string.IsNullOrWhiteSpace(ProxyHost) && (ProxyPort <= 0 || ProxyPort > 65535))
                throw new ArgumentException("代理服务器端口必须在1-65535范围内", nameof(ProxyPort));

            // 验证远程文件夹路径
            if (!string.IsNullOrWhiteSpace(RemoteFolder) && !RemoteFolder.StartsWith("/"))
                throw new ArgumentException("远程目录必须以'/'开头", nameof(RemoteFolder));

            // 验证编码格式
            try
            {
                // The call only tests whether the name resolves; any failure, including a null
                // name, is rethrown as ArgumentException. Code-page names outside .NET's built-in
                // set resolve only once an encoding provider has been registered.
                System.Text.Encoding.GetEncoding(Encoding);
            }
            catch
            {
                throw new ArgumentException("不支持的编码格式: " + Encoding, nameof(Encoding));
            }
        }


        /// <summary>
        /// 创建基本的FTP配置
        /// </summary>
        public static FtpConfig CreateBasic(string host, string username, string password, int port = 21)
        {
            // Every other property keeps its default, and nothing is validated until an Ftp is
            // constructed from the result.
            return new FtpConfig
            {
                Host = host,
                Username = username,
                Password = password,
                Port = port
            };
        }

        /// <summary>
        /// 创建启用SSL的FTP配置
        /// </summary>
        public static FtpConfig CreateSecure(string host, string username, string password, int port = 990)
        {
            // Sets the TLS flags on top of the defaults, with port 990 unless another is given;
            // like CreateBasic it does not validate.
            return new FtpConfig
            {
                Host = host,
                Username = username,
                Password = password,
                Port = port,
                UseSsl = true,
                DataConnectionSsl = true,
                AcceptInvalidCertificate = false
            };
        }

        /// <summary>
        /// 克隆配置
        /// </summary>
        public FtpConfig Clone()
        {
            // Each property is copied by hand; all are strings, numbers, booleans or enums, so the
            // copy shares no mutable state with the original. A property added to the class must
            // be added here too, or clones keep its default.
            return new FtpConfig
            {
                Host = this.Host,
                Port = this.Port,
                Username = this.Username,
                Password = this.Password,
                RemoteFolder = this.RemoteFolder,
                ConnectTimeout = this.ConnectTimeout,
                ReadTimeout = this.ReadTimeout,
                WriteTimeout = this.WriteTimeout,
                KeepAliveInterval = this.KeepAliveInterval,
                RetryAttempts = this.RetryAttempts,
                RetryInterval = this.RetryInterval,
                UseSsl = this.UseSsl,
                SslProtocol= this.SslProtocol,
                AcceptInvalidCertificate = this.AcceptInvalidCertificate,
                DataConnectionSsl = this.DataConnectionSsl,
                TransferMode = this.TransferMode,
                PassivePortStart = this.PassivePortStart,
                PassivePortEnd = this.PassivePortEnd,
                Encoding = this.Encoding,
                UseBinaryMode = this.UseBinaryMode,
                BufferSize = this.BufferSize,
                EnableUploadVerification = this.EnableUploadVerification,
                ProxyHost = this.ProxyHost,
                ProxyPort = this.ProxyPort,
                ProxyUsername = this.ProxyUsername,
                ProxyPassword = this.ProxyPassword
            };
        }
    }
}
