/*
 * Message subtype that adds an optional Wrapper string, indexed non-uniquely as IX_Wrapper.
 * Several messages may share a wrapper value. Its manager adds nothing to what DomainService
 * provides.
 */
using AOPMethodsCommon;
using FreeSql.DataAnnotations;
using ZenlaTia.Data;
using ZenlaTia.Domain;
using Rougamo;

namespace ZenlaTia.Notification.Domain
{
    /// <summary>
    /// 消息
    /// </summary>
    [AutoMethods(
       template = TemplateMethod.CustomTaskMoAsyncExceptionSyn,
       CustomTemplateFileName = "template.txt"
                    )]
    [Index("IX_Wrapper", nameof(Wrapper), false)]
    public class MessageWrap : Message
    {
        /// <summary>
        /// 包装器
        /// <para>用于标示消息属于哪个包装器</para>
        /// </summary>
        public string? Wrapper { get; set; }

        public MessageWrap()
        { 
        }
    }

    public class MessageWrapManager : DomainService<MessageWrap>, IMessageWrapManager
    {
        
    }
}
