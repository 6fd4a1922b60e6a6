/*
 * Checks FtpConfig's Validate, its two presets and Clone, each starting from a fresh default
 * instance. One fact shows that the defaults and a set of boundary values pass. A theory spoils
 * one setting at a time and expects an ArgumentException whose message contains a fragment naming
 * that setting. The last fact gives every public property a non-default value through reflection,
 * then checks that the clone carries each value and can be changed without touching the original.
 */
using System.Security.Authentication;
using Xunit;

namespace SolleRa.Ftp.Tests
{
    public class FtpConfigTests
    {
        [Fact]
        public void Validate_PassesDefaultsAndAllowedEdges()
        {
            new FtpConfig().Validate();
            // Each value here sits at an accepted edge: empty password and remote folder, proxy
            // port 0 while no proxy host is set, a passive range starting at 50000, and keep-alive
            // 0.
            new FtpConfig { Password = "", RemoteFolder = "", ProxyPort = 0, PassivePortStart = 50000, PassivePortEnd = 50100, KeepAliveInterval = 0 }.Validate();
        }

        /// <summary>
        /// Each row pairs an action that spoils a default config with a text the message must
        /// contain. The row that sets both Username and Port expects 'Port', so Port is reported
        /// ahead of Username. The two passive rows separate a reversed range from an ordered range
        /// below 1024. RemoteFolder "data" fails while "" passes in the first test.
        /// </summary>
        public static TheoryData<Action<FtpConfig>, string> BadSettings => new()
        {
            { c => c.Host = " ", "'Host'" },
            { c => c.Port = 0, "'Port'" },
            { c => c.Port = 65536, "'Port'" },
            { c => { c.Username = ""; c.Port = 0; }, "'Port'" },
            { c => c.Username = "", "'Username'" },
            { c => c.Password = null!, "'Password'" },
            { c => c.ConnectTimeout = 0, "'ConnectTimeout'" },
            { c => c.ReadTimeout = 0, "'ReadTimeout'" },
            { c => c.WriteTimeout = 0, "'WriteTimeout'" },
            { c => c.RetryAttempts = -1, "'RetryAttempts'" },
            { c => c.RetryInterval = -1, "'RetryInterval'" },
            { c => c.KeepAliveInterval = -1, "'KeepAliveInterval'" },
            { c => c.BufferSize = 0, "'BufferSize'" },
            { c => { c.PassivePortStart = 50100; c.PassivePortEnd = 50000; }, "起始值必须小于结束值" },
            { c => { c.PassivePortStart = 1000; c.PassivePortEnd = 2000; }, "1024-65535" },
            { c => c.ProxyHost = "proxy", "'ProxyPort'" },
            { c => c.RemoteFolder = "data", "'RemoteFolder'" },
            { c => c.Encoding = "no-such-encoding", "'Encoding'" },
        };

        [Theory]
        [MemberData(nameof(BadSettings))]
        public void Validate_ThrowsAtFirstBadSetting(Action<FtpConfig> spoil, string expected)
        {
            var config = new FtpConfig();
            spoil(config);
            // Assert.Contains matches a substring, so the message only has to include the
            // fragment, quotes included for the property names.
            var ex = Assert.Throws<ArgumentException>(config.Validate);
            Assert.Contains(expected, ex.Message);
        }

        [Fact]
        public void Presets_AndCloneGiveIndependentCopies()
        {
            var basic = FtpConfig.CreateBasic("ftp.local", "u", "p");
            Assert.Equal(("ftp.local", "u", "p", 21, false), (basic.Host, basic.Username, basic.Password, basic.Port, basic.UseSsl));
            var secure = FtpConfig.CreateSecure("ftp.local", "u", "p");
            // The secure preset is expected on port 990 with SSL on both the control and data
            // connections and with invalid certificates refused.
            Assert.Equal((990, true, true, false), (secure.Port, secure.UseSsl, secure.DataConnectionSsl, secure.AcceptInvalidCertificate));

            // 每个属性都改成非默认值，克隆必须逐一带上
            var original = new FtpConfig();
            foreach (var property in typeof(FtpConfig).GetProperties())
            {
                // The new value is chosen by the type of the current value: strings get "x"
                // appended, ints grow by 7, bools flip, and the two enums get fixed values. A
                // property of any other type stops the test with its name.
                object value = property.GetValue(original) switch
                {
                    string s => s + "x",
                    int i => i + 7,
                    bool b => !b,
                    SslProtocols => SslProtocols.Tls13,
                    FtpTransferMode => FtpTransferMode.Active,
                    _ => throw new InvalidOperationException(property.Name),
                };
                // Every public property must have a public setter, or SetValue throws here.
                property.SetValue(original, value);
            }
            var clone = original.Clone();
            foreach (var property in typeof(FtpConfig).GetProperties())
                Assert.Equal(property.GetValue(original), property.GetValue(clone));

            clone.Host = "other";
            clone.KeepAliveInterval = 99;
            Assert.Equal(("127.0.0.1x", 12), (original.Host, original.KeepAliveInterval));
        }
    }
}
