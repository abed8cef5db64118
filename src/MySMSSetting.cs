/*
 * Holds fixed tables of SMS credentials and message templates and answers lookups against them.
 * GetSMSOption picks a credential entry by exact send service, sign name and API type, and falls
 * back to a keyless option when none matches; SMSOption turns its stored key names into configured
 * values only when they are read. Template lookup by name filters on send service and sorts
 * entries of the requested sign first, so a template from another sign on the same service is used
 * when that sign has none. Lookup by code matches only code and service. Both tables are static
 * read-only lists built once, though their items keep public setters.
 */
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

namespace ZenlaTia.Notification
{
    /// <summary>
    /// 短信配置
    /// </summary>
    public static class MySMSSetting
    {
        /// <summary>
        /// Maps a sign name to a fixed numeric sign id; any other sign, including null, yields 0,
        /// which callers receive as an ordinary value rather than an error.
        /// </summary>
        public static long GetSignId_FeiGe(SignNameEnum? signName)
        {
            if (signName == SignNameEnum.模来模往)
            {
                return 187250;
            }
            if (signName == SignNameEnum.jallafen)
            {
                return 187251;
            }
            return 0;
        }

        /// <summary>
        /// 获取短信配置
        /// </summary>
        /// <param name="sendService"></param>
        /// <param name="signName"></param>
        /// <param name="apiType"></param>
        /// <returns></returns>
        public static SMSOption GetSMSOption(SendService sendService, SignNameEnum? signName = null, string apiType = null)
        {
            // Every field must match exactly, and nullable equality treats null as equal to null,
            // so (启瑞云, null, null) returns the unsigned 启瑞云 entry while (飞鸽传书, null, null) matches
            // nothing because each 飞鸽传书 entry carries an ApiType; the first match in list order
            // wins.
            var option = SMSOptions.FirstOrDefault(o => o.SignName == signName && o.SendService == sendService && o.ApiType == apiType);
            if (option == null)
            {// 找不到这个签名，返回没有密钥的配置
                // The fallback keeps the requested service, sign and type but has null key names,
                // so its AppKey and AppSecret read as null instead of throwing.
                return new SMSOption(sendService, signName, null, null, apiType);
            }
            return option;
        }

        /// <summary>
        /// 获取模板
        /// </summary>
        /// <param name="name"></param>
        /// <param name="signName"></param>
        /// <param name="sendService"></param>
        /// <returns></returns>
        public static SMSTemplateItem GetSMSTemplateItem(SMSTemplateName name, SignNameEnum signName, SendService? sendService = SendService.启瑞云)
        {
            // 本签名的模板优先，本签名没有时用该平台的同名模板
            return Templates.Where(o => o.Name == name && o.SendService == sendService).OrderBy(o => o.SignName != signName).FirstOrDefault();
        }
        /// <summary>
        /// 获取模板
        /// </summary>
        /// <param name="code"></param>
        /// <param name="signName"></param>
        /// <param name="sendService"></param>
        /// <returns></returns>
        public static SMSTemplateItem GetSMSTemplateItemByCode(string code, SignNameEnum signName, SendService? sendService = SendService.启瑞云)
        {
            // Unlike name lookup there is no sign preference: the first template in list order
            // with this code and service is returned, and a null code matches the 启瑞云 and 飞鸽传书
            // entries whose Code is null.
            return Templates.FirstOrDefault(o => o.Code == code && o.SendService == sendService);
        }

        #region 短信配置

        /// <summary>
        /// Several signs share one key pair (模来模往 and 精模云 both use the _1 names), and the strings
        /// here are configuration key names resolved by SMSOption, not the values that get sent.
        /// </summary>
        static readonly List<SMSOption> SMSOptions = new List<SMSOption>() {
            new SMSOption(SendService.阿里云, null,  "ALIYUN_ACCESS_KEY_ID", "ALIYUN_ACCESS_KEY_SECRET"),
            new SMSOption(SendService.启瑞云, null, "QIRUIYUN_APP_KEY_1", "QIRUIYUN_APP_SECRET_1"),
            new SMSOption(SendService.启瑞云, SignNameEnum.模来模往, "QIRUIYUN_APP_KEY_1", "QIRUIYUN_APP_SECRET_1"),
            new SMSOption(SendService.启瑞云, SignNameEnum.精模云, "QIRUIYUN_APP_KEY_1", "QIRUIYUN_APP_SECRET_1"),
            new SMSOption(SendService.启瑞云, SignNameEnum.jallafen, "QIRUIYUN_APP_KEY_2", "QIRUIYUN_APP_SECRET_2"),
            new SMSOption(SendService.启瑞云, SignNameEnum.jalroria, "QIRUIYUN_APP_KEY_3", "QIRUIYUN_APP_SECRET_3"),
            new SMSOption(SendService.启瑞云, SignNameEnum.torrenia, "QIRUIYUN_APP_KEY_4", "QIRUIYUN_APP_SECRET_4"),
            new SMSOption(SendService.飞鸽传书,null,"FEIGE_NOTIFY_API_KEY","FEIGE_NOTIFY_SECRET","通知短信"),
            new SMSOption(SendService.飞鸽传书,null,"FEIGE_MARKETING_API_KEY","FEIGE_MARKETING_SECRET","营销短信"),
            new SMSOption(SendService.飞鸽传书,null,"FEIGE_INTERNATIONAL_API_KEY","FEIGE_INTERNATIONAL_SECRET","国际短信"),
            new SMSOption(SendService.飞鸽传书,null,"FEIGE_VOICE_CODE_API_KEY","FEIGE_VOICE_CODE_SECRET","语音验证码"),
            new SMSOption(SendService.飞鸽传书,null,"FEIGE_VOICE_NOTIFY_API_KEY","FEIGE_VOICE_NOTIFY_SECRET","语音通知"),
            new SMSOption(SendService.飞鸽传书,null,"FEIGE_VIDEO_API_KEY","FEIGE_VIDEO_SECRET","视频短信"),
        };

        /// <summary>
        /// 模板
        /// </summary>
        static readonly List<SMSTemplateItem> Templates = new List<SMSTemplateItem>() {
            new SMSTemplateItem(SendService.阿里云, SignNameEnum.模来模往, SMSTemplateName.验证码短信赠, "SMS_280505295", "您的验证码为：${code}，请勿泄露于他人！"),
            new SMSTemplateItem(SendService.阿里云, SignNameEnum.模来模往, SMSTemplateName.服务器预警, "SMS_461520365", "${name}服务，节点${index}发生故障，未能接入负载均衡，请及时处理"),
            new SMSTemplateItem(SendService.阿里云, SignNameEnum.模来模往, SMSTemplateName.登录验证码, "SMS_461510457", "您的登录验证码为 ${code} ，该验证码5分钟内有效，请勿泄露于他人"),
            new SMSTemplateItem(SendService.阿里云, SignNameEnum.模来模往, SMSTemplateName.账号申请提醒, "SMS_461540423", "有新公司申请，公司：${name}，类型：${type}，名字：${user}，手机${phone}，请及时处理。"),
            new SMSTemplateItem(SendService.阿里云, SignNameEnum.模来模往, SMSTemplateName.询价提醒, "SMS_461555433", "${name}发出了询价，类型：${type}，截止时间${time}，请及时报价"),
            new SMSTemplateItem(SendService.阿里云, SignNameEnum.精模云, SMSTemplateName.登录验证码, "SMS_461825028", "您的登录验证码为 ${code} ，该验证码5分钟内有效，请勿泄露于他人"),
            new SMSTemplateItem(SendService.阿里云, SignNameEnum.精模云, SMSTemplateName.询价提醒, "SMS_461670253", "${name}发出了询价，类型：${type}，截止时间${time}，请及时报价"),
            new SMSTemplateItem(SendService.阿里云, SignNameEnum.精模云, SMSTemplateName.账号申请提醒, "SMS_461670254", "有新公司申请，公司：${name}，类型：${type}，名字：${user}，手机${phone}，请及时处理。"),
            new SMSTemplateItem(SendService.阿里云, SignNameEnum.模来模往, SMSTemplateName.国际验证码, "SMS_465665695", "Your login verification code is ${code}, which is valid for 5 minutes."),
            new SMSTemplateItem(SendService.启瑞云, SignNameEnum.模来模往, SMSTemplateName.登录验证码, null, "您的登录验证码为 ${code} ，该验证码5分钟内有效，请勿泄露于他人"),
            new SMSTemplateItem(SendService.飞鸽传书, SignNameEnum.模来模往, SMSTemplateName.登录验证码, null, "您的登录验证码为 ${code} ，该验证码5分钟内有效，请勿泄露于他人"),
        };

        #endregion
    }
    /// <summary>
    /// 短信模板
    /// </summary>
    public class SMSTemplateItem
    {
        /// <summary>
        /// Template sign names are non-nullable, unlike SMSOption, so each template is tied to one
        /// specific sign.
        /// </summary>
        public SMSTemplateItem(SendService sendService, SignNameEnum signName, SMSTemplateName name, string code, string content)
        {
            SignName = signName;
            SendService = sendService;
            Name = name;
            Code = code;
            Content = content;
        }
        /// <summary>
        /// 短信名字
        /// </summary>
        public SMSTemplateName Name { get; set; }
        /// <summary>
        /// 发送服务（获取签名）
        /// </summary>
        public SendService SendService { get; set; }
        /// <summary>
        /// 签名（获取appKey、appSecret）
        /// </summary>
        public SignNameEnum SignName { get; set; }
        /// <summary>
        /// 阿里云短信代码
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// 现实的短信内容，用于插入短信网，也写短信记录（使用阿里云这个属性没用）
        /// </summary>
        public string Content { get; set; }
    }

    /// <summary>
    /// One credential entry; a null SignName marks the service-wide entry, and ApiType separates
    /// several entries of one service.
    /// </summary>
    public class SMSOption
    {
        public SMSOption(SendService sendService, SignNameEnum? signName, string appKey, string appSecret, string apiType = null)
        {
            SendService = sendService;
            SignName = signName;
            AppKey = appKey;
            AppSecret = appSecret;
            ApiType = apiType;
        }

        /// <summary>
        /// 发送服务（获取签名）
        /// </summary>
        public SendService SendService { get; set; }
        /// <summary>
        /// 签名（获取appKey、appSecret）
        /// </summary>
        public SignNameEnum? SignName { get; set; }
        /// <summary>
        /// 短信的角色，一个SendService可能有多个短信角色，比如通知短信、营销短信 （使用阿里云这个属性没用）
        /// </summary>
        public string ApiType { get; set; }
        /// <summary>
        /// Each read looks up configuration key SMS: plus the stored name, so a stored
        /// QIRUIYUN_APP_KEY_1 reads SMS:QIRUIYUN_APP_KEY_1; if configuration is absent or the key
        /// is unset the stored name itself is returned, and a null name stays null.
        /// </summary>
        public string AppKey { get => FromSettings(_appKey); set => _appKey = value; }
        public string AppSecret { get => FromSettings(_appSecret); set => _appSecret = value; }
        /// <summary>
        /// These hold the names passed to the constructor or setters, never resolved values;
        /// resolution repeats on every get rather than being cached.
        /// </summary>
        private string _appKey, _appSecret;
        /// <summary>
        /// 密钥的值配置在 SMS 节下，以上面的名称为键，未配置时即为名称本身
        /// </summary>
        private static string FromSettings(string name) => name == null ? null : Furion.App.Configuration?["SMS:" + name] ?? name;
    }
}
