/*
 * Declares the contracts for sending SMS and for handling notification messages (storing,
 * scheduling, tracing and recording send results). It also holds two option classes that are bound
 * from the JPush and Base configuration sections.
 */
namespace ZenlaTia.Notification
{
    public interface ISMSSendManager
    {
        /// <summary>
        /// The tests show that the saved record keeps the chosen provider, the template name as
        /// TypeName, and the tenant of the master user with this mobile.
        /// </summary>
        Task<SMSSend> SendCode(string mobile, SignNameEnum signName, SendService? sendService = null, SMSTemplateName templateName = SMSTemplateName.登录验证码);

        Task<SMSSend> SendSMS(SMSSendParams request);
    }

    public interface ISMSSendResultManager
    {
    }
}

namespace ZenlaTia.Notification.Domain
{
    public interface IMessageManager
    {
        /// <summary>
        /// The tests show that one raw message yields a queued message plus copies for the
        /// receiving and the sending tenant, all under one id.
        /// </summary>
        Task HandleRawMessageAsync(RawMessage rawMessage);

        Task<Message> GetMessageAsync(long messageId, long tenantId);

        Task<Message> GetScheduledMessageAsync(long messageId);

        /// <summary>
        /// The tests show that this traces the result, removes the message from the queue, and
        /// writes the outcome to both tenant copies.
        /// </summary>
        Task SetSendResultAsync(Message message, MessageSendResult sendResult);
    }

    public interface IMessageTraceManager
    {
        Task Trace(long messageId, string traceInfo);
    }

    public interface IMessageWrapManager
    {
    }

    /// <summary>
    /// 极光推送配置（配置节 JPush）
    /// </summary>
    public class JPushOptions
    {
        public string AppKey { get; set; }

        public string AppSecret { get; set; }
    }

    /// <summary>
    /// 站点配置（配置节 Base）
    /// </summary>
    public class BaseOptions
    {
        public string Url { get; set; }
    }
}
