/*
 * Tests JPushManager against a local push service. A device bound to the alias "userId@tenantId"
 * receives the push, a missing user or device is reported, a wrong app secret is refused, and
 * deleting an alias unbinds its devices.
 */
using System.Net;
using System.Text;
using ZenlaTia.Notification.Domain;
using Xunit;

namespace ZenlaTia.Notification.Tests;

public class JPushManagerTests
{
    private readonly JPushManager _manager = TestHost.Get<JPushManager>();

    /// <summary>Binds a device to an alias as the phone's SDK would.</summary>
    private static async Task Bind(string registrationId, string alias)
    {
        using var http = new HttpClient();
        // The alias is inserted into the JSON body as-is, so the aliases used here keep to
        // characters that need no escaping.
        await http.PostAsync($"{TestHost.Url}/v3/devices/{registrationId}", new StringContent($"{{\"alias\":\"{alias}\"}}", Encoding.UTF8, "application/json"));
    }

    [Fact]
    public async Task Push_reaches_the_users_device()
    {
        // Alias 3@5 is ToUserId@ToTenantId of the message sent next.
        await Bind("reg-3-5", "3@5");
        var sent = await _manager.SendMessage(new Message { ToUserId = 3, ToTenantId = 5, Type = "询价提醒", Title = "甲厂发出了询价", Url = "app://inquiry/1" });

        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
        var push = Assert.Single(TestHost.Outbox("reg-3-5"));
        // The push carries the message Title as text and its Url as extra data.
        Assert.Equal(("甲厂发出了询价", "app://inquiry/1"), (push.Text, push.Extra));
    }

    [Fact]
    public async Task Push_needs_a_user_a_device_and_the_right_keys()
    {
        // A message without ToUserId fails with 未找到用户 before any device is looked up.
        Assert.Equal("未找到用户", (await _manager.SendMessage(new Message { Title = "t" })).Content);
        // User 4 of tenant 5 has no bound device, so there is no receiver.
        Assert.Equal("未找到接收设备", (await _manager.SendMessage(new Message { ToUserId = 4, ToTenantId = 5, Title = "t" })).Content);

        await Bind("reg-8-5", "8@5");
        // The secret is changed for one send and restored in finally, so other tests keep working
        // keys. The refused push must not reach the device.
        TestHost.Configuration["JPush:AppSecret"] = "wrong";
        try
        {
            Assert.Equal(HttpStatusCode.Unauthorized, (await _manager.SendMessage(new Message { ToUserId = 8, ToTenantId = 5, Title = "t" })).StatusCode);
        }
        finally
        {
            TestHost.Configuration["JPush:AppSecret"] = "standin-jpush-secret";
        }
        Assert.Empty(TestHost.Outbox("reg-8-5"));
    }

    [Fact]
    public async Task DeleteAlias_unbinds_its_devices()
    {
        await Bind("reg-9-5", "9@5");
        Assert.Equal(new[] { "reg-9-5" }, await _manager.GetDeviceByAlias("9@5"));
        await _manager.DeleteAlias("9@5");
        Assert.Empty(await _manager.GetDeviceByAlias("9@5"));
    }
}
