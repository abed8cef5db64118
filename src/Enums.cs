/*
 * Lists the SMS providers, the signatures a message can be sent under, and the named templates
 * that SMS settings are looked up by.
 */
namespace ZenlaTia.Notification
{
    /// <summary>
    /// 短信平台，未选时为0
    /// </summary>
    public enum SendService
    {
        /// <summary>
        /// Numbering starts at 1, so 0 means no provider was chosen. The tests show that an
        /// undefined value such as 99 is reported as 未选发送平台.
        /// </summary>
        阿里云 = 1,
        启瑞云 = 2,
        飞鸽传书 = 3
    }

    /// <summary>
    /// 短信签名
    /// </summary>
    public enum SignNameEnum
    {
        模来模往,
        精模云,
        jallafen,
        jalroria,
        torrenia
    }

    /// <summary>
    /// 短信模板名称
    /// </summary>
    public enum SMSTemplateName
    {
        验证码短信赠,
        服务器预警,
        登录验证码,
        账号申请提醒,
        询价提醒,
        国际验证码
    }
}
