/*
 * Tests message handling against the Default database. A raw message becomes a queued message plus
 * one copy per tenant (receiver and sender) under the same id. A repeat within two minutes is
 * dropped and long titles are cut to 240 characters. A wrapped message is stored as a MessageWrap
 * unless it carries a DingTalk action card. A send result is traced, unqueued and copied to both
 * tenants. The last test checks UserHelper's lookups in the master database.
 */
using FreeSql;
using Newtonsoft.Json;
using ZenlaTia.Data;
using ZenlaTia.Domain;
using ZenlaTia.Master.Identity;
using ZenlaTia.Notification.Domain;
using ZenlaTia.Notification.Dtos;
using Xunit;

namespace ZenlaTia.Notification.Tests;

public class MessageManagerTests
{
    private readonly IMessageManager _manager = TestHost.Get<IMessageManager>();

    /// <summary>
    /// Sender is tenant 7 and receiver is tenant 5. The random title lets each test find its own
    /// rows. Of the two items, only the second has an Id.
    /// </summary>
    private static RawMessage Raw(string title = null) => new()
    {
        FromTenantId = 7,
        ToTenantId = 5,
        ToUserId = 3,
        Type = "询价提醒",
        Title = title ?? "询价 " + Guid.NewGuid(),
        Content = "请及时报价",
        Url = "http://portal.test/inquiry/1",
        Items = new() { new MessageItem { Title = "a" }, new MessageItem { Id = "x", Title = "b" } }
    };

    private static Task<T> Find<T>(string title) where T : Message =>
        DbPool.GetByKey("Default").Select<T>().Where(o => o.Title == title).FirstAsync();

    [Fact]
    public async Task RawMessage_is_queued_and_copied_to_both_tenants_under_one_id()
    {
        var raw = Raw();
        await _manager.HandleRawMessageAsync(raw);

        var queued = await _manager.GetScheduledMessageAsync((await Find<Message>(raw.Title)).Id);
        Assert.NotNull(queued.ScheduleTime);
        // The item without an Id is given "1", and "x" is kept.
        Assert.Equal(new[] { "1", "x" }, queued.Items.Select(o => o.Id));
        var to = await _manager.GetMessageAsync(queued.Id, 5);
        var from = await _manager.GetMessageAsync(queued.Id, 7);
        Assert.Equal((5L, 7L), (to.TenantId.Value, from.TenantId.Value));
        Assert.Equal(raw.Content, to.Content);
        // Tenant 6 is neither sender nor receiver, so it has no copy.
        Assert.Null(await _manager.GetMessageAsync(queued.Id, 6));
    }

    [Fact]
    public async Task Same_message_within_two_minutes_is_dropped_and_long_title_is_cut()
    {
        // The title is 36 Guid characters plus 300 more, 336 in all, and is stored as its first
        // 240.
        var title = Guid.NewGuid() + new string('长', 300);
        await _manager.HandleRawMessageAsync(Raw(title));
        await _manager.HandleRawMessageAsync(Raw(title));

        var cut = title[..240];
        var first = await Find<Message>(cut);
        Assert.NotNull(first);
        // The second identical raw message creates no further row with the cut title.
        Assert.Null(await DbPool.GetByKey("Default").Select<Message>().Where(o => o.Title == cut && o.Id != first.Id).FirstAsync());
    }

    [Fact]
    public async Task Wrapped_message_is_kept_aside_unless_it_is_an_action_card()
    {
        var wrapped = Raw();
        wrapped.Wrapper = "daily";
        await _manager.HandleRawMessageAsync(wrapped);
        Assert.Equal("daily", (await Find<MessageWrap>(wrapped.Title)).Wrapper);
        Assert.Null(await Find<Message>(wrapped.Title));

        var card = Raw();
        card.Wrapper = "daily";
        // The ExtraData key must be written exactly like this for the message to count as an
        // action card and skip wrapping.
        card.ExtraData["DingMeaage:Action_Card:1"] = "{}";
        await _manager.HandleRawMessageAsync(card);
        Assert.NotNull(await Find<Message>(card.Title));
        Assert.Null(await Find<MessageWrap>(card.Title));
    }

    [Fact]
    public async Task Send_result_is_traced_unqueued_and_written_to_both_tenants()
    {
        var raw = Raw();
        await _manager.HandleRawMessageAsync(raw);
        var message = await Find<Message>(raw.Title);

        await _manager.SetSendResultAsync(message, new MessageSendResult
        {
            Success = false, ErrCode = 40035, ErrCodeValue = "缺少参数", ErrMessage = "发送失败",
            AppErrCode = 200, AppErrDetail = "ok", DingErrCode = 400, DingErrMessage = "钉钉信息发送失败"
        });

        // The trace records the overall outcome as "发送结果:False".
        Assert.Contains("发送结果:False", (await DbPool.GetByKey("Default").Select<MessageTrace>().Where(o => o.MessageId == message.Id).FirstAsync()).TraceInfo);
        Assert.Null(await _manager.GetScheduledMessageAsync(message.Id));
        foreach (var tenantId in new long[] { 5, 7 })
        {
            var copy = await _manager.GetMessageAsync(message.Id, tenantId);
            // AppErrCode 200 gives APPSuccess true and DingErrCode 400 gives DingSuccess false,
            // while Success and the messages are copied from the result.
            Assert.Equal((false, "发送失败", true, false, "钉钉信息发送失败"), (copy.Success.Value, copy.ErrMessage, copy.APPSuccess.Value, copy.DingSuccess.Value, copy.DingErrMessage));
            // The numeric ErrCode 40035 is kept in the message's data as the string "40035".
            Assert.Equal("40035", copy.GetData<string>("ErrCode"));
            Assert.Equal("ok", copy.GetData<string>("AppErrDetail"));
            Assert.NotNull(copy.SendTime);
        }
    }

    [Fact]
    public async Task UserHelper_finds_logins_and_users_in_master()
    {
        var master = DbPool.GetByKey("master");
        var users = new DefaultRepository<User, long>(master);
        var logins = new DefaultRepository<UserLogin, long>(master);
        var phone = TestHost.NewMobile();
        var name = "用户" + Guid.NewGuid().ToString("N")[..8];
        var user = await users.InsertAsync(new User { TenantId = 5, Name = name, PhoneNumber = phone, IsActive = true });
        // A second user in tenant 6 shares the name and phone, which the lookups below rely on.
        var other = await users.InsertAsync(new User { TenantId = 6, Name = name, PhoneNumber = phone, IsActive = true });
        var openId = "open-" + Guid.NewGuid();
        await logins.InsertAsync(new UserLogin { UserId = other.Id, LoginProvider = "Wechat", ProviderKey = openId });
        // A DingTalk login stores its settings as a serialized DingTalkUserDto in ProviderKey.
        await logins.InsertAsync(new UserLogin { UserId = user.Id, LoginProvider = "DingTalk", ProviderKey = JsonConvert.SerializeObject(new DingTalkUserDto { EnableDingTalk = true, Webhook = "hook" }) });
        await logins.InsertAsync(new UserLogin { UserId = other.Id, LoginProvider = "DingTalk", ProviderKey = "not json" });

        Assert.Equal(openId, await UserHelper.GetOpenIdByUserId("Wechat", other.Id));
        // The tenant 5 user has no Wechat login of its own, yet gets the openId of the namesake
        // with the same phone.
        Assert.Equal(openId, await UserHelper.GetOpenIdByUserId("Wechat", user.Id));
        Assert.Equal("hook", (await UserHelper.GetDingTalkWebhookByUserId("DingTalk", user.Id)).Webhook);
        // A DingTalk ProviderKey that is not JSON gives null rather than an error.
        Assert.Null(await UserHelper.GetDingTalkWebhookByUserId("DingTalk", other.Id));
        Assert.Equal(other.Id, (await UserHelper.GetUserLoginByOpenId(openId)).UserId);
        // The name lookup is limited to the given tenant, so tenant 6 yields the second user.
        Assert.Equal(other.Id, (await UserHelper.GetUserByName(name, 6)).Id);
    }
}
