using Newtonsoft.Json;

namespace ZenlaTia.Notification.Dtos
{
    /// <summary>
    /// Only Key and Webhook have JsonProperty names, so they serialize as lowercase "key" and
    /// "webhook". Every other property keeps its C# name in JSON.
    /// </summary>
    public class DingTalkUserDto
    {
        public bool EnableDingTalk { get; set; }
        /// <summary>
        /// 是否使用钉钉群机器人
        /// </summary>
        public bool IsRobot { get; set; }

        /// <summary>
        /// 当是微应用机器人时，由钉钉官方提供
        /// </summary>
        [JsonProperty("key")]
        public string Key { get; set; }
        /// <summary>
        /// 当是微应用机器人时，可以使用我们的服务器中转
        /// </summary>
        [JsonProperty("webhook")]
        public string Webhook { get; set; }

        /// <summary>
        /// 使用钉钉发此机器人。userId/PhoneNumber/AppKey/AppSecret/RobotCode/DingAgentId/DingCorpId 这些属性都是用于这个目的
        /// </summary>
        public long UserId { get; set; }

        /// <summary>
        /// 用于登录
        /// </summary>
        public string DingUserId { get; set; }
        /// <summary>
        /// 手机号，钉钉接口返回
        /// </summary>
        public string PhoneNumber { get; set; }
        /// <summary>
        /// 钉钉开发者平台-企业内部开发-应用凭证-Client Id
        /// </summary>
        public string AppKey { get; set; }
        /// <summary>
        /// 钉钉开发者平台-企业内部开发-应用凭证-Client Secret
        /// </summary>
        public string AppSecret { get; set; }
        /// <summary>
        /// 钉钉开发者平台-企业内部开发-应用凭证-机器人代码
        /// </summary>
        public string RobotCode { get; set; }
        /// <summary>
        /// Nullable, so it stays null when the JSON omits it, whereas the long UserId falls back to
        /// zero.
        /// </summary>
        public long? DingAgentId { get; set; }
        public string DingCorpId { get; set; }
    }
}
