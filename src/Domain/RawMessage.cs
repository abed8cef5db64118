using AOPMethodsCommon;
using FreeSql;
using Furion.JsonSerialization;
using ZenlaTia.Data;
using ZenlaTia.Util;
using Rougamo;

namespace ZenlaTia.Notification.Domain
{
    /// <summary>
    /// 原始消息
    /// </summary>
    public class RawMessage
    {
        /// <summary>
        /// 发送租户
        /// <br/>
        /// ＜＝0:系统级
        /// </summary>
        public long? FromTenantId { get; set; }

		/// <summary>
        /// 接收租户，若有表示仅发送给该租户，若为space（对象创建时默认赋值），则发送所有租户
        /// <br/>
        /// ＜＝0:系统级
        /// </summary>
        public long? ToTenantId { get; set; }

        /// <summary>
        /// 发送用户
        /// <br/> 
        /// 若为null，则为系统发送
        /// </summary>
        public long? FromUserId { get; set; }

        /// <summary>
        /// 接收用户
        /// <br/>
        /// 若为null，则发送给所有用户
        /// </summary>
        public long? ToUserId { get; set; }

        /// <summary>
        /// 自定义的发送者名称
        /// </summary>
        public string? FromName { get; set; }

        /// <summary>
        /// 自定义的接收者名称
        /// </summary>
        public string? ToName { get; set; }

        /// <summary>
        /// 消息所属分组
        /// <br/>
        /// 以便于前端展示
        /// </summary>
        public string? Group { get; set; }

        /// <summary>
        /// 信息类型
        /// </summary>
        public string? Type { get; set; }

        /// <summary>
        /// 信息标题
        /// </summary>
        public string? Title { get; set; }

        /// <summary>
        /// 消息正文
        /// </summary>
        public string? Content { get; set; }

        /// <summary>
        ///  微信模板消息首行
        /// </summary>
        public string? Title_Wechat { get; set; }

        /// <summary>
        /// 微信模板消息正文
        /// </summary>
        public string? Content_Wechat { get; set; }

        /// <summary>
        /// 指向内部或者外部地址Url
        /// </summary>
        public string? Url { get; set; }

        /// <summary>
        /// 封面图片Url
        /// </summary>
        public string? Pic { get; set; }

        /// <summary>
        /// 该消息额外数据
        /// </summary>
        public Dictionary<string, string> ExtraData { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// 消息项
        /// <para>每个消息项都是一个完整的消息</para>
        /// </summary>
        public List<MessageItem> Items{ get; set; } = new List<MessageItem>();

        /// <summary>
        /// 指定首选的消息提供者
        /// <para>
        /// 指定首选通道，最多情况为 wechat , sms,notification，email
        /// </para>
        /// </summary>
        public string?  SendingProvider { get; set; }

        /// <summary>
        /// 计划发送时间
        /// </summary>
        public DateTime? PlanScheduleTime { get; set; }
        
        /// <summary>
        /// 包装器
        /// <para>用于标示消息属于哪个包装器</para>
        /// </summary>
        public string? Wrapper { get; set; }

        /// <summary>
        /// 生成消息的唯一实体
        /// </summary>
        /// <returns></returns>
        public string GetUniqueKey()
        {
            return Md5Helper.Encrypt($"{Md5Helper.Encrypt(JSON.Serialize(ExtraData))}_{FromTenantId}_{ToTenantId}_{ToUserId}_{ToName}_{Type}_{Title}{Content}{(PlanScheduleTime ?? DateTime.Now).ToString("yyyyMMddHHmm")}_{(Url?.Length > 5 ? Url.Substring(Url.Length - 5) : Url)}_{string.Join(",", Items?.Select(o => o.Url?.Length > 5 ? o.Url.Substring(o.Url.Length - 5) : o.Url).ToArray()??Array.Empty<string>())}");
        }
    }
}
