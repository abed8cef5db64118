/*
 * Records free-text trace notes against a message id. Trace builds one MessageTrace and inserts it
 * through the Orm supplied by DomainService.
 */
using AOPMethodsCommon;
using ZenlaTia.Domain;
using Rougamo;
using System.Threading.Tasks;
using ZenlaTia.Logging.MethodLogging;

namespace ZenlaTia.Notification.Domain
{
    /// <summary>
    /// 消息跟踪
    /// </summary>
    [AutoMethods(
       template = TemplateMethod.CustomTaskMoAsyncExceptionSyn,
       CustomTemplateFileName = "template.txt"
                    )]
    public class MessageTrace : CreationAuditedEntity<long>
    {
        public MessageTrace() 
        {
        }

        public MessageTrace(long messageId,string traceInfo)
        {
            this.MessageId = messageId;
            // A null traceInfo throws before anything is stored. messageId is not checked, so any
            // value, including zero, is accepted.
            this.TraceInfo = traceInfo ?? throw new ArgumentNullException(nameof(traceInfo));
        }

        /// <summary>
        /// 消息Id
        /// </summary>
        public long MessageId { get; set; }

        /// <summary>
        /// 跟踪信息
        /// </summary>
        public string TraceInfo { get; set; }
    }

    public class MessageTraceManager : DomainService<MessageTrace> ,IMessageTraceManager
    {
        [LoggingMo]
        public async Task Trace(long messageId, string traceInfo)
        {
            MessageTrace trace = new MessageTrace(messageId,traceInfo);
            // The insert runs immediately and is awaited. The affected-row count it returns is
            // discarded, so a zero-row insert is not reported to the caller.
            await this.Orm.Insert(trace).ExecuteAffrowsAsync();
        }
    }
}
