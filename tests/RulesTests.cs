/*
 * Checks rules that need no service: mapping message types to groups, building SMS text and
 * template codes, counting fees, looking up SMS settings, reading extra data, rewriting URLs,
 * deduplication keys for raw messages, explaining HTTP statuses, and FeiGe timestamps.
 */
using System.Net;
using ZenlaTia.Notification.DingTalk.Push.Model;
using ZenlaTia.Notification.Domain;
using Xunit;

namespace ZenlaTia.Notification.Tests;

public class RulesTests
{
    [Theory]
    [InlineData("外协加工发送提醒", "协作")]
    [InlineData("新品试模预约提醒", "试模")]
    [InlineData("项目事务归档提醒", "项目事务")]
    [InlineData("没有的提醒", "其他")]
    public void CalcGroup_maps_listed_and_falls_back_by_name(string type, string group) =>
        Assert.Equal(group, GroupHelper.CalcGroup(type));

    [Fact]
    public void Message_by_content_is_signed_and_marketing_gets_the_suffix()
    {
        var sms = new SMSSendParams { SendService = SendService.启瑞云, SignName = SignNameEnum.精模云, Content = "新品上市回T退订", IsMarketing = true, PhoneNumbers = "13900000001,13900000002" };
        // The signature is wrapped in 【】 in front of the text. Marketing keeps the 回T退订 suffix,
        // and non-marketing text loses it.
        Assert.Equal("【精模云】新品上市回T退订", sms.Message);
        sms.IsMarketing = false;
        Assert.Equal("【精模云】新品上市", sms.Message);
    }

    [Fact]
    public void Message_by_template_name_or_code_fills_the_params()
    {
        var byName = new SMSSendParams { SendService = SendService.阿里云, SignName = SignNameEnum.模来模往, TemplateName = SMSTemplateName.登录验证码, TemplateParam = "{\"code\":\"123456\"}" };
        // The template chosen by name is filled from the JSON params, and its code is written back
        // into TemplateCode.
        Assert.Equal("【模来模往】您的登录验证码为 123456 ，该验证码5分钟内有效，请勿泄露于他人", byName.Message);
        Assert.Equal("SMS_461510457", byName.TemplateCode);

        var byCode = new SMSSendParams { SendService = SendService.阿里云, TemplateCode = "SMS_461670253", TemplateParam = "{\"name\":\"甲厂\",\"type\":\"模具\",\"time\":\"明天\"}" };
        // With no SignName set, the template found by code supplies the signature 精模云 and the
        // TemplateName.
        Assert.Equal("【精模云】甲厂发出了询价，类型：模具，截止时间明天，请及时报价", byCode.Message);
        Assert.Equal(SMSTemplateName.询价提醒, byCode.TemplateName);

        var broken = new SMSSendParams { SendService = SendService.阿里云, SignName = SignNameEnum.模来模往, TemplateCode = "SMS_461510457", TemplateParam = "not json" };
        // Params that are not JSON leave the template unfilled, and the raw params follow the
        // signature.
        Assert.Equal("【模来模往】not json", broken.Message);
    }

    [Fact]
    public void Fee_counts_segments_past_70_and_only_when_sent()
    {
        var sms = new SMSSendParams { SignName = SignNameEnum.模来模往, Content = new string('字', 140), PhoneNumbers = "13900000001,13900000002" };
        // 64 characters give one fee unit and 140 give three. FeeCount is FeeOneCount times the
        // two numbers (6), but only after Success.
        Assert.Equal(1, new SMSSendParams { SignName = SignNameEnum.模来模往, Content = new string('字', 64) }.FeeOneCount);
        Assert.Equal(3, sms.FeeOneCount);
        Assert.Equal(0, sms.FeeCount);
        sms.Success = true;
        Assert.Equal(6, sms.FeeCount);
    }

    [Fact]
    public void SMS_settings_fall_back_to_a_keyless_option_and_look_templates_up_by_service()
    {
        // jallafen has its own key on 启瑞云.
        Assert.Equal("QIRUIYUN_APP_KEY_2", MySMSSetting.GetSMSOption(SendService.启瑞云, SignNameEnum.jallafen).AppKey);
        var unknown = MySMSSetting.GetSMSOption(SendService.阿里云, SignNameEnum.torrenia, "营销短信");
        // When no setting matches, an option without keys is returned that still echoes the
        // requested ApiType.
        Assert.Null(unknown.AppKey);
        Assert.Equal("营销短信", unknown.ApiType);
        Assert.Equal(187251, MySMSSetting.GetSignId_FeiGe(SignNameEnum.jallafen));
        Assert.Equal("SMS_461540423", MySMSSetting.GetSMSTemplateItem(SMSTemplateName.账号申请提醒, SignNameEnum.模来模往, SendService.阿里云).Code);
        // A template not defined for the given service gives null.
        Assert.Null(MySMSSetting.GetSMSTemplateItem(SMSTemplateName.服务器预警, SignNameEnum.模来模往, SendService.启瑞云));
        Assert.Equal(SMSTemplateName.国际验证码, MySMSSetting.GetSMSTemplateItemByCode("SMS_465665695", SignNameEnum.模来模往, SendService.阿里云).Name);
    }

    [Fact]
    public void ExtraData_is_read_case_insensitively_with_a_default()
    {
        var message = new Message { ExtraData = new() { ["RemindId"] = "9" } };
        // Keys are matched case-insensitively, and a missing key returns the default given.
        Assert.Equal("9", message.GetExtraData("remindid"));
        Assert.Equal("无", message.GetExtraData("other", "无"));
    }

    [Fact]
    public void ReplaceUrl_swaps_outer_and_inner_bases_in_message_and_items()
    {
        var message = new Message { Url = "https://out.example/a", Items = new() { new MessageItem { Url = "http://10.0.0.1/b" } } };
        // An empty new base leaves the URL unchanged. Otherwise both the outer and the inner base
        // are replaced, in the message and in every item.
        message.ReplaceUrl("", "https://out.example", "http://10.0.0.1");
        Assert.Equal("https://out.example/a", message.Url);
        message.ReplaceUrl("http://portal.test", "https://out.example", "http://10.0.0.1");
        Assert.Equal("http://portal.test/a", message.Url);
        Assert.Equal("http://portal.test/b", message.Items[0].Url);
    }

    [Fact]
    public void RawMessage_key_depends_on_content_and_schedule_minute()
    {
        RawMessage Make(string title) => new() { ToTenantId = 5, Title = title, PlanScheduleTime = new DateTime(2026, 1, 1, 8, 0, 0), Url = "http://portal.test/1" };
        // The same content and schedule minute give the same key, while another title or a minute
        // later gives a different one.
        Assert.Equal(Make("a").GetUniqueKey(), Make("a").GetUniqueKey());
        Assert.NotEqual(Make("a").GetUniqueKey(), Make("b").GetUniqueKey());
        var later = Make("a");
        later.PlanScheduleTime = later.PlanScheduleTime.Value.AddMinutes(1);
        Assert.NotEqual(Make("a").GetUniqueKey(), later.GetUniqueKey());
    }

    [Fact]
    public void HttpResponse_explains_each_status()
    {
        // OK explains nothing. Unauthorized reads 未验证. BadRequest repeats the content twice. Other
        // statuses take the given texts.
        Assert.Equal((200, null, null), new HttpResponse(HttpStatusCode.OK, null, "x").GetErrMessage());
        Assert.Equal("未验证", new HttpResponse(HttpStatusCode.Unauthorized, null, "x").GetErrMessage().Item2);
        Assert.Equal((400, "未找到用户", "未找到用户"), new HttpResponse(HttpStatusCode.BadRequest, null, "未找到用户").GetErrMessage());
        Assert.Equal((418, "错误", "详情"), new HttpResponse((HttpStatusCode)418, null, null).GetErrMessage("错误", "详情"));
    }

    [Fact]
    public void FeiGe_unix_stamps_go_both_ways()
    {
        var time = new DateTime(2026, 3, 1, 8, 30, 0);
        var stamp = FeiGeSMSClient.ToUnixStamp(time);
        // The stamp is returned as a string and round-trips to the same time, and a null stamp
        // gives null.
        Assert.Equal(time, FeiGeSMSClient.FromUnixStamp(long.Parse(stamp)));
        Assert.Null(FeiGeSMSClient.FromUnixStamp(null));
    }
}
