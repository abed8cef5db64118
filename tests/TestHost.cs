using Microsoft.Extensions.Configuration;
using StandIn;
using ZenlaTia.Notification;

namespace ZenlaTia.Notification.Tests;

/// <summary>
/// Starts the stand-in servers in-process on a free port and joins the library through its own registration,
/// against the MariaDB that scripts/mariadb.sh started.
/// </summary>
public static class TestHost
{
    /// <summary>
    /// Lazy runs Start once, on the first read of Services, Configuration or Url, and every later
    /// read reuses the result.
    /// </summary>
    private static readonly Lazy<(IServiceProvider Services, IConfigurationRoot Configuration, string Url)> Host = new(Start);

    public static IServiceProvider Services => Host.Value.Services;

    public static IConfigurationRoot Configuration => Host.Value.Configuration;

    public static string Url => Host.Value.Url;

    public static T Get<T>() => (T)Services.GetService(typeof(T));

    /// <summary>
    /// Next excludes its upper bound, so the suffix runs from 10000000 to 99999998 and the result
    /// always has 11 digits.
    /// </summary>
    public static string NewMobile() => "139" + Random.Shared.Next(10000000, 99999999);

    public static OutboxEntry[] Outbox(string to) => StandInServer.Outbox.Where(o => o.To == to).ToArray();

    private static (IServiceProvider, IConfigurationRoot, string) Start()
    {
        var standIn = StandInServer.Build("--urls", "http://127.0.0.1:0");
        standIn.StartAsync().GetAwaiter().GetResult();
        // Port 0 lets the OS choose, so the real address is only known from Urls after StartAsync
        // has bound it.
        var url = standIn.Urls.First();
        string Db(string name) => $"Server=127.0.0.1;Port=3306;User ID=zenlatia;Password=zenlatia;Database={name}";
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:Default"] = Db("zenlatia_notification"),
            ["ConnectionStrings:master"] = Db("zenlatia_master"),
            ["Endpoints:FeiGe"] = url,
            ["Endpoints:QiRui"] = url + "/mt",
            ["Endpoints:Aliyun"] = url,
            ["Endpoints:DingTalkOapi"] = url,
            ["Endpoints:DingTalkApi"] = url,
            ["Endpoints:JPushPush"] = url + "/v3/push",
            ["Endpoints:JPushDevice"] = url,
            ["JPush:AppKey"] = "standin-jpush-app",
            ["JPush:AppSecret"] = "standin-jpush-secret",
            ["Base:Url"] = "http://portal.test"
        }).Build();
        return (NotificationModule.Build(configuration), configuration, url);
    }
}
