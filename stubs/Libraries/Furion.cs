// Stand-in for Furion (not served by the NuGet reachable here): only the members that the notification code calls,
// plus App.Configure, through which the host (here the project's registration) hands over its configuration and services.
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace Furion
{
    public static class App
    {
        public static IConfiguration Configuration { get; private set; }

        public static IServiceProvider RootServices { get; private set; }

        public static void Configure(IConfiguration configuration, IServiceProvider rootServices)
        {
            Configuration = configuration;
            RootServices = rootServices;
        }

        /// <summary>Binds the configuration section named after the class less "Options" (JPushOptions -> "JPush").</summary>
        public static TOptions GetOptions<TOptions>() where TOptions : class, new()
        {
            var name = typeof(TOptions).Name;
            if (name.EndsWith("Options") && name.Length > "Options".Length) name = name[..^"Options".Length];
            return Configuration?.GetSection(name).Get<TOptions>();
        }
    }
}

namespace Furion.DependencyInjection
{
    public interface ITransient { }

    public interface IPrivateDependency { }
}

namespace Furion.Logging
{
    public static class Log
    {
        public static void Error(string message, Exception exception = null)
        {
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} ERROR {message}{(exception == null ? "" : Environment.NewLine + exception)}");
        }
    }
}

namespace Furion.JsonSerialization
{
    public static class JSON
    {
        public static string Serialize(object value) => System.Text.Json.JsonSerializer.Serialize(value);
    }
}

namespace Furion.DataEncryption
{
    public static class MD5Encryption
    {
        public static string Encrypt(string text, bool uppercase = false, bool is16 = false)
        {
            var hex = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text ?? "")));
            if (is16) hex = hex.Substring(8, 16);
            return uppercase ? hex : hex.ToLowerInvariant();
        }
    }
}
