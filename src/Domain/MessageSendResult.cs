/*
 * Outcome of one send attempt: an overall success flag plus separate code and text fields for the
 * application layer and the DingTalk layer.
 */
namespace ZenlaTia.Notification.Domain
{
    /// <summary>
    /// 发送结果
    /// </summary>
    public class MessageSendResult
    {
        /// <summary>
        /// 是否发送成功
        /// </summary>
        public bool Success { get; set; }
        public int ErrCode { get; set; }
        public string? ErrCodeValue { get; set; }
        public string? ErrMessage { get; set; }

        public int AppErrCode { get; set; }
        /// <summary>
        /// Derived value: true only when AppErrCode is exactly 200, so the default of 0 counts as
        /// failure.
        /// </summary>
        public bool AppSuccess => AppErrCode == 200;
        public string? AppErrMessage { get; set; }
        public string? AppErrDetail { get; set; }
        public int DingErrCode { get; set; }
        /// <summary>
        /// Same rule for the DingTalk layer: only a DingErrCode of 200 counts as success.
        /// </summary>
        public bool DingSuccess => DingErrCode == 200;
        public string? DingErrMessage { get; set; }
        public string? DingErrDetail { get; set; }
    }
}
