/*
 * Tests DingTalkManager against a local DingTalk service reached through TestHost.Url. It covers
 * group robots signed with a key, app robots that find a member's DingTalk id by phone or by name,
 * work notices built from action cards, and the order in which missing settings are reported. Each
 * test creates its own member with random ids. It then reads what arrived from TestHost.Outbox,
 * keyed by robot token or by DingTalk user id.
 */
using System.Net;
using FreeSql;
using Newtonsoft.Json.Linq;
using ZenlaTia.Data;
using ZenlaTia.Master.Identity;
using ZenlaTia.Notification.DingTalk.Push;
using ZenlaTia.Notification.Domain;
using ZenlaTia.Notification.Dtos;
using Xunit;
using Card = DingTalk.Api.Request.OapiMessageCorpconversationAsyncsendV2Request.ActionCardDomain;

namespace ZenlaTia.Notification.Tests;

public class DingTalkManagerTests
{
    private readonly DingTalkManager _manager = TestHost.Get<DingTalkManager>();

    /// <summary>
    /// Id 42 and ToTenantId 5 reappear in the expected card link as ddTenantId=5&amp;data=42. The
    /// robot text keeps only the Content before the full-width comma.
    /// </summary>
    private static Message Remind(string title = "询价提醒") => new() { Id = 42, ToTenantId = 5, Type = "询价提醒", Title = title, Content = "甲厂发出了询价，点击查看详情" };

    /// <summary>
    /// The access_token in this webhook is also the key that the robot's outbox is read under.
    /// </summary>
    private static string Webhook => TestHost.Url + "/robot/send?access_token=standin-robot-token";

    /// <summary>Adds a member to the stand-in's directory as an admin would, and a master user with that phone.</summary>
    private async Task<(DingTalkUserDto Dto, string DingUserId, string Name)> Member(string name = null)
    {
        // A random DingTalk id and a fresh mobile keep members from colliding across tests and
        // runs.
        var (dingUserId, mobile) = ("ding" + Guid.NewGuid().ToString("N")[..10], TestHost.NewMobile());
        name ??= "员工" + Guid.NewGuid().ToString("N")[..6];
        var token = _manager.GetApplicationAccessToken("app", "secret");
        using var http = new HttpClient();
        await http.PostAsync($"{TestHost.Url}/topapi/v2/user/create?access_token={token}", new FormUrlEncodedContent(new Dictionary<string, string> { ["userid"] = dingUserId, ["name"] = name, ["mobile"] = mobile }));
        // The master user shares the member's phone and tenant 5. Its Property starts as "{}" so
        // that the manager can store DingUserId into it, which is checked later.
        var user = await new DefaultRepository<User, long>(DbPool.GetByKey("master")).InsertAsync(new User { TenantId = 5, Name = name, PhoneNumber = mobile, IsActive = true, Property = "{}" });
        return (new DingTalkUserDto { EnableDingTalk = true, UserId = user.Id, PhoneNumber = mobile, AppKey = "app", AppSecret = "secret", RobotCode = "robot" }, dingUserId, name);
    }

    [Fact]
    public async Task Group_robot_gets_the_signed_message_and_a_wrong_key_is_refused()
    {
        var title = "提醒 " + Guid.NewGuid();
        // The Key carries the robot's signing secret. Sending the same message with a different
        // secret must come back as BadRequest.
        var robot = new DingTalkUserDto { EnableDingTalk = true, IsRobot = true, Webhook = Webhook, Key = "SECstandin-robot-secret" };
        var sent = await _manager.SendMessage(Remind(title), robot, null);

        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
        // The expected text is traced from Remind: the title, CRLF, "甲厂发出了询价" (Content cut at
        // "，"), then CRLF.
        Assert.Contains(TestHost.Outbox("standin-robot-token"), o => o.Text == $"{title}\r\n甲厂发出了询价\r\n");
        robot.Key = "SECwrong";
        Assert.Equal(HttpStatusCode.BadRequest, (await _manager.SendMessage(Remind(), robot, null)).StatusCode);
    }

    [Fact]
    public async Task Content_checks_come_before_sending()
    {
        var robot = new DingTalkUserDto { EnableDingTalk = true, IsRobot = true, Webhook = Webhook, Key = "SECstandin-robot-secret" };
        // An empty message is refused with 无提醒内容 before any request is made.
        Assert.Equal("无提醒内容", (await _manager.SendMessage(new Message(), robot, null)).Content);
        var before = TestHost.Outbox("standin-robot-token").Length;
        var machine = await _manager.SendMessage(Remind("机联网报警"), robot, null);
        // A 机联网报警 message returns OK yet adds nothing to the robot's outbox, since the length
        // stays at its earlier count.
        Assert.Equal((HttpStatusCode.OK, before), (machine.StatusCode, TestHost.Outbox("standin-robot-token").Length));
        // In the DingTalkMessage overload, a missing Webhook is reported before a missing keyword.
        Assert.Equal("未找到机器人Webhook", (await _manager.SendMessage(new DingTalkMessage { Title = "t", Key = "k" })).Content);
        Assert.Equal("未找到自定义关键词", (await _manager.SendMessage(new DingTalkMessage { Title = "t", Webhook = Webhook })).Content);
    }

    [Fact]
    public async Task App_robot_finds_the_user_by_phone_and_stores_the_id()
    {
        var (dto, dingUserId, _) = await Member();
        var sent = await _manager.SendMessage(Remind(), dto, null);

        Assert.Equal(HttpStatusCode.OK, sent.StatusCode);
        var card = Assert.Single(TestHost.Outbox(dingUserId));
        Assert.Equal("sampleActionCard", card.Extra);
        // The card's button link is built from the portal base, the receiving tenant and the
        // message id.
        Assert.Equal("http://portal.test/dist/index.html#/remindMessage?ddTenantId=5&data=42", (string)JObject.Parse(card.Text)["btnJsonList"]);
        var user = await DbPool.GetByKey("master").Select<User>().Where(o => o.Id == dto.UserId).FirstAsync();
        // After the phone lookup, the member's DingTalk id is saved into the user's Property JSON.
        Assert.Equal(dingUserId, (string)JObject.Parse(user.Property)["DingUserId"]);
    }

    [Fact]
    public async Task App_robot_falls_back_to_the_name_when_the_phone_is_unknown()
    {
        var (dto, dingUserId, name) = await Member();
        // The dto's phone now matches no one in the directory, so only Message.ToName can lead to
        // the member.
        dto.PhoneNumber = TestHost.NewMobile();
        var message = Remind();
        message.ToName = name;

        Assert.Equal(HttpStatusCode.OK, (await _manager.SendMessage(message, dto, null)).StatusCode);
        Assert.Single(TestHost.Outbox(dingUserId));
        // Without ToName, the unknown phone is reported as the phone followed by 未找到钉钉id.
        Assert.Equal(dto.PhoneNumber + "未找到钉钉id", (await _manager.SendMessage(Remind(), dto, null)).Content);

        var (namesake, _, _) = await Member(name);
        namesake.PhoneNumber = TestHost.NewMobile();
        // Once a second member with the same name exists, the name fallback no longer resolves.
        // The send is refused and the first member still has only its one card.
        Assert.Equal(namesake.PhoneNumber + "未找到钉钉id", (await _manager.SendMessage(message, namesake, null)).Content);
        Assert.Single(TestHost.Outbox(dingUserId));
    }

    [Fact]
    public async Task Titled_cards_go_as_a_work_notice_and_a_refused_one_falls_back_to_the_robot()
    {
        var (dto, dingUserId, _) = await Member();
        // Setting an agent id sends titled cards as a work notice through asyncsend_v2 instead of
        // the robot.
        dto.DingAgentId = 100;
        var cards = new List<Card> { new() { Title = "询价", Markdown = "甲厂发出了询价", SingleTitle = "查看", SingleUrl = "http://portal.test/1" } };
        Assert.Equal(HttpStatusCode.OK, (await _manager.SendMessage(Remind(), dto, cards)).StatusCode);
        Assert.Equal(("asyncsend_v2", "甲厂发出了询价"), (TestHost.Outbox(dingUserId)[0].Path, TestHost.Outbox(dingUserId)[0].Text));

        // A card without Markdown is refused as a work notice and adds nothing there. The manager
        // then sends through the robot, so the outbox holds the earlier notice followed by
        // batchSend.
        cards[0].Markdown = null;
        Assert.Equal(HttpStatusCode.OK, (await _manager.SendMessage(Remind(), dto, cards)).StatusCode);
        Assert.Equal(new[] { "asyncsend_v2", "batchSend" }, TestHost.Outbox(dingUserId).Select(o => o.Path));
    }

    [Fact]
    public async Task Missing_settings_each_give_their_own_message()
    {
        var dto = new DingTalkUserDto { EnableDingTalk = true, AppKey = "app", AppSecret = "secret", RobotCode = "robot" };
        // Each assignment below removes one more setting, showing the check order: receiver, then
        // EnableDingTalk, then app key and secret, then RobotCode, then the employee's phone.
        Assert.Equal("员工手机号未录入，无法找到钉钉id", (await _manager.SendMessage(Remind(), dto, null)).Content);
        dto.RobotCode = null;
        Assert.Equal("未完善应用机器人信息", (await _manager.SendMessage(Remind(), dto, null)).Content);
        dto.AppSecret = null;
        Assert.Equal("未完善钉钉配置信息", (await _manager.SendMessage(Remind(), dto, null)).Content);
        dto.EnableDingTalk = false;
        Assert.Equal("公司未启用钉钉提醒，请联系企业管理员", (await _manager.SendMessage(Remind(), dto, null)).Content);
        Assert.Equal("未找到消息接受者", (await _manager.SendMessage(Remind(), null, null)).Content);
    }
}
