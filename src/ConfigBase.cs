/*
 * Written from its only caller: FtpConfig derives from it and calls none of its members, so the
 * base class of this library's settings is empty.
 */
namespace SolleRa.Config
{
    /// <summary>
    /// 配置基类
    /// </summary>
    public abstract class ConfigBase
    {
    }
}
