/*
 * Builds the notification service container from configuration. Each ConnectionStrings entry
 * becomes a named MySQL ORM in DbPool, and the JPush endpoints move only when configured. The
 * repository, memory cache and managers are then registered. The finished provider is handed to
 * App.Configure. This must happen before any DomainService property is read, because those
 * properties resolve through App.RootServices.
 */
using FreeSql;
using Furion;
using Jiguang.JPush;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZenlaTia.Data;
using ZenlaTia.Domain;
using ZenlaTia.Notification.Domain;

namespace ZenlaTia.Notification
{
    /// <summary>
    /// 通知模块的注册：配置交给 App，各连接串（Default 为通知库，master 为身份库）交给 DbPool 与容器，再注册仓储、缓存与各管理器
    /// </summary>
    public static class NotificationModule
    {
        public static IServiceProvider Build(IConfiguration configuration)
        {
            foreach (var connection in configuration.GetSection("ConnectionStrings").GetChildren())
            {
                // DbPool is static, so calling Build a second time replaces each instance by its
                // name, such as Default or master, for the whole process.
                DbPool.Add(connection.Key, new FreeSqlBuilder().UseConnectionString(DataType.MySql, connection.Value).Build());
            }
            // A missing key keeps the client's current address, because the null from
            // configuration falls back to the existing value.
            JPushClient.PushUrl = configuration["Endpoints:JPushPush"] ?? JPushClient.PushUrl;
            JPushClient.DeviceUrl = configuration["Endpoints:JPushDevice"] ?? JPushClient.DeviceUrl;

            var services = new ServiceCollection();
            // The ORM named Default becomes the container's IFreeSql. GetByKey throws here if
            // ConnectionStrings has no Default entry.
            services.AddSingleton(DbPool.GetByKey("Default"));
            //PerTenantRepository 会对取到的仓储调用 AsTable，故每次都是新的仓储
            services.AddTransient(typeof(IBaseRepository<,>), typeof(DefaultRepository<,>));
            services.AddMemoryCache();
            services.AddSingleton<CacheManager>();
            // Each manager is registered both as its class and as its interface, and each
            // resolution creates a new instance.
            services.AddTransient<MessageManager>().AddTransient<IMessageManager, MessageManager>();
            services.AddTransient<MessageTraceManager>().AddTransient<IMessageTraceManager, MessageTraceManager>();
            services.AddTransient<MessageWrapManager>().AddTransient<IMessageWrapManager, MessageWrapManager>();
            services.AddTransient<SMSSendManager>().AddTransient<ISMSSendManager, SMSSendManager>();
            services.AddTransient<SMSSendResultManager>().AddTransient<ISMSSendResultManager, SMSSendResultManager>();
            services.AddTransient<DingTalkManager>();
            services.AddTransient<JPushManager>();
            var provider = services.BuildServiceProvider();
            // This runs after the provider exists, so App.RootServices and App.Configuration are
            // set before any manager can resolve through them.
            App.Configure(configuration, provider);
            return provider;
        }
    }
}
