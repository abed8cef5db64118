/*
 * Sends through ISMSSendManager to local gateways of the three providers. It reads what each phone
 * received from TestHost.Outbox and the saved SMSSend row from the Default database. It covers
 * verification codes, marketing fees, FeiGe's content handling and channels, gateway refusals, and
 * missing keys.
 */
using FreeSql;
using ZenlaTia.Data;
using ZenlaTia.Master.Identity;
using Xunit;

namespace ZenlaTia.Notification.Tests;

public class SMSSendManagerTests
{
    private readonly ISMSSendManager _manager = TestHost.Get<ISMSSendManager>();

    private static Task<SMSSend> Saved(long id) => DbPool.GetByKey("Default").Select<SMSSend>().Where(o => o.Id == id).FirstAsync();

    [Theory]
    [InlineData(SendService.阿里云)]
    [InlineData(SendService.启瑞云)]
    [InlineData(SendService.飞鸽传书)]
    public async Task SendCode_delivers_the_code_and_records_provider_template_and_tenant(SendService service)
    {
        var mobile = TestHost.NewMobile();
        // A master user with this mobile in tenant 5 is what makes the saved record carry TenantId
        // 5.
        await new DefaultRepository<User, long>(DbPool.GetByKey("master")).InsertAsync(new User { TenantId = 5, PhoneNumber = mobile, IsActive = true });

        var sent = await _manager.SendCode(mobile, SignNameEnum.模来模往, service);

        // The generated SMSCode must appear in the text that was delivered.
        Assert.Contains(TestHost.Outbox(mobile), o => o.Text.Contains(sent.SMSCode));
        var saved = await Saved(sent.Id);
        Assert.Equal((service, "登录验证码", true, 5L), (saved.SendService.Value, saved.TypeName, saved.Success, saved.TenantId.Value));
    }

    [Fact]
    public async Task SendCode_takes_the_template_of_its_own_signature()
    {
        var mobile = TestHost.NewMobile();
        await _manager.SendCode(mobile, SignNameEnum.精模云, SendService.阿里云);
        // The outbox Extra holds signature|template code, so 精模云 uses its own login template.
        Assert.Equal("精模云|SMS_461825028", Assert.Single(TestHost.Outbox(mobile)).Extra);
    }

    [Fact]
    public async Task Marketing_content_is_signed_suffixed_and_its_fee_saved()
    {
        var mobile = TestHost.NewMobile();
        var sent = await _manager.SendSMS(new SMSSendParams { SendService = SendService.启瑞云, SignName = SignNameEnum.jallafen, PhoneNumbers = mobile, Content = new string('新', 80), IsMarketing = true, ContentType = "Sms" });

        Assert.Equal($"【jallafen】{new string('新', 80)}回T退订", Assert.Single(TestHost.Outbox(mobile)).Text);
        var saved = await Saved(sent.Id);
        // The 80 characters, signature and suffix are billed as 2 units. TypeName comes from
        // ContentType, and TenantId stays null because no user has this phone.
        Assert.Equal((2, true, "Sms"), (saved.FeeCount, saved.IsMarketing, saved.TypeName));
        Assert.Null(saved.TenantId);
    }

    [Fact]
    public async Task FeiGe_keeps_form_characters_of_the_content()
    {
        var mobile = TestHost.NewMobile();
        await _manager.SendSMS(new SMSSendParams { SendService = SendService.飞鸽传书, SignName = SignNameEnum.模来模往, PhoneNumbers = mobile, Content = "A&B=1+1 100%" });
        await _manager.SendSMS(new SMSSendParams { SendService = SendService.飞鸽传书, SignName = SignNameEnum.模来模往, PhoneNumbers = mobile, Content = "A&B=1+1 100%", TemplateCode = "1001" });
        // Characters such as &, =, + and % arrive unchanged. Without a TemplateCode the message
        // goes to /sms/send, and with one to /sms/template.
        Assert.Equal(new[] { ("/sms/send", "A&B=1+1 100%"), ("/sms/template", "A&B=1+1 100%") }, TestHost.Outbox(mobile).Select(o => (o.Path, o.Text)));
    }

    [Fact]
    public async Task Gateway_refusals_are_saved_unsuccessful()
    {
        // The invalid number 12345 is refused with FeiGe's 参数有误 and 启瑞云's 9013, and each row is
        // saved as unsuccessful.
        var feige = await _manager.SendSMS(new SMSSendParams { SendService = SendService.飞鸽传书, SignName = SignNameEnum.模来模往, PhoneNumbers = "12345", Content = "通知" });
        Assert.Equal((false, "参数有误"), ((await Saved(feige.Id)).Success, feige.SendCode));

        var qirui = await _manager.SendSMS(new SMSSendParams { SendService = SendService.启瑞云, SignName = SignNameEnum.模来模往, PhoneNumbers = "12345", Content = "通知" });
        Assert.Equal((false, "9013"), (qirui.Success, qirui.SendCode));

        var aliyun = await _manager.SendSMS(new SMSSendParams { SendService = SendService.阿里云, SignName = SignNameEnum.模来模往, PhoneNumbers = TestHost.NewMobile(), Content = "没有模板" });
        Assert.Equal((false, "isv.SMS_TEMPLATE_ILLEGAL"), (aliyun.Success, aliyun.SendCode));

        // An undefined provider fails with 未选发送平台 instead of being sent.
        var none = await _manager.SendCode(TestHost.NewMobile(), SignNameEnum.模来模往, (SendService)99);
        Assert.Equal((false, "未选发送平台"), (none.Success, none.SendMessage));
    }

    [Fact]
    public async Task Aliyun_without_keys_is_refused_by_the_gateway()
    {
        // An empty key id is refused by the gateway. The value is cleared again in finally so
        // later tests send normally.
        TestHost.Configuration["SMS:ALIYUN_ACCESS_KEY_ID"] = "";
        try
        {
            var sent = await _manager.SendCode(TestHost.NewMobile(), SignNameEnum.模来模往, SendService.阿里云);
            Assert.Equal((false, "InvalidAccessKeyId.NotFound"), (sent.Success, sent.SendCode));
        }
        finally
        {
            TestHost.Configuration["SMS:ALIYUN_ACCESS_KEY_ID"] = null;
        }
    }

    [Fact]
    public void FeiGe_channels_reach_their_own_paths()
    {
        var mobile = TestHost.NewMobile();
        var sms = new SMSSendParams { SignName = SignNameEnum.模来模往, PhoneNumbers = mobile, Content = "设备A&B到期 100%", SMSCode = "6543" };
        Assert.Contains("\"code\":0", FeiGeSMSClient.SendGXSms(sms));
        Assert.Contains("\"code\":0", FeiGeSMSClient.SendInterSms(sms));
        Assert.Contains("\"code\":0", FeiGeSMSClient.SendVoiceSms(sms));
        Assert.Contains("\"code\":0", FeiGeSMSClient.SendVoiceTpSms(sms));
        Assert.Equal(new[] { "/sms/variable", "/SmsService/Inter", "/SmsService/Voice", "/voiceotp/send" }, TestHost.Outbox(mobile).Select(o => o.Path));
        // The voice OTP channel sends the SMSCode, while the other three send the content.
        Assert.Equal(new[] { "设备A&B到期 100%", "设备A&B到期 100%", "设备A&B到期 100%", "6543" }, TestHost.Outbox(mobile).Select(o => o.Text));
    }
}
