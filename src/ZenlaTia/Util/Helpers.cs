/*
 * Small shared helpers: an MD5 wrapper over Furion's encryption, null-tolerant string emptiness
 * checks, and a method-logging attribute that only marks methods.
 */
using Furion.DataEncryption;
using Rougamo;

namespace ZenlaTia.Util
{
    public static class Md5Helper
    {
        public static string Encrypt(string text) => MD5Encryption.Encrypt(text);
    }
}

namespace ZenlaTia.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Both extensions accept null, and null counts as empty.
        /// </summary>
        public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

        public static bool IsNotNullOrEmpty(this string? value) => !string.IsNullOrEmpty(value);
    }
}

namespace ZenlaTia.Logging.MethodLogging
{
    /// <summary>
    /// 方法日志；Rougamo 的织入在此无法获得，故仅作标记
    /// </summary>
    public class LoggingMoAttribute : MoAttribute
    {
    }
}
