namespace ZenlaTia.Notification.Services.SendMessageDtos
{
    /// <summary>
    /// 向钉钉群发送消息
    /// </summary>
    public class SendMessageToDingTalkGroupDto
    {
        /// <summary>
        /// These properties carry no JsonProperty names, so they serialize under their C# names.
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// 私人机器人的Webhook
        /// </summary>
        public string WebHook { get; set; }
        /// <summary>
        /// 消息的标题
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// 钉钉md语法的消息内容
        /// </summary>
        public string Content { get; set; }
    }
}
