/*
 * Carries one message addressed to a single person: a title and markdown content, plus the user
 * id, access token and robot code as plain strings.
 */
namespace ZenlaTia.Notification.Services.SendMessageDtos
{
    /// <summary>
    /// 向钉钉个人发送消息
    /// </summary>
    public class SendMessageToDingTalkPersonDto
    {
        /// <summary>
        /// 消息的标题
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// 钉钉md语法的消息内容
        /// </summary>
        public string Content { get; set; }
        public string UserId { get; set; }  
        public string AccessToken { get; set; }
        public string RobotCode { get; set; }
    }
}
