using AOPMethodsCommon;
using Furion.DependencyInjection;
using FreeSql.DataAnnotations;
using ZenlaTia.Domain;
using System;
using System.Collections.Generic;

namespace ZenlaTia.Notification
{
    /// <summary>
    /// 短信发送记录
    /// </summary>
    [AutoMethods(template = TemplateMethod.CustomTemplateFile, CustomTemplateFileName = "template.txt")]
    public class SMSSend : CreationAuditedEntity<long>, IMayTenant
    {
        /// <summary>
        /// Null when no tenant could be resolved; SendSMSSave also stores a tenant id of 0 as null.
        /// </summary>
        public long? TenantId { get; set; }

        /// <summary>
        /// 短信服务商
        /// </summary>
        [Column(DbType = "int", MapType = typeof(int))]
        public SendService? SendService { get; set; }

        /// <summary>
        /// 签名
        /// </summary>
        [Column(DbType = "int", MapType = typeof(int))]
        public SignNameEnum? SignName { get; set; }

        /// <summary>
        /// 相关类型
        /// </summary>
        public string TypeName { get; set; }

        /// <summary>
        /// 模版code
        /// </summary>
        public string TemplateCode { get; set; }

        /// <summary>
        /// 发送给
        /// </summary>
        public string PhoneNumbers { get; set; }

        /// <summary>
        /// 发送的消息
        /// </summary>
        public string Message { get; set; }

        public string TryContent { get; set; }

        /// <summary>
        /// Holds the generated code for sends made through SendCode; other sends keep whatever the
        /// request carried.
        /// </summary>
        public string SMSCode { get; set; }

        /// <summary>
        /// 短信计费条数
        /// </summary>
        public int FeeCount { get; set; }
        /// <summary>
        /// 短信每条条数
        /// </summary>
        public int FeeOneCount { get; set; }


        /// <summary>
        /// 发送是否成功
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// 发送失败条数
        /// </summary>
        public int ErrCount { get; set; }
        /// <summary>
        /// 发送返回码
        /// </summary>
        public string SendCode { get; set; }
        /// <summary>
        /// 发送返回消息
        /// </summary>
        public string SendMessage { get; set; }
        /// <summary>
        /// 短信uuid
        /// </summary>
        public string SendBizId { get; set; }
        /// <summary>
        /// 成功条数
        /// </summary>
        public int SuccessCount { get; set; }
        /// <summary>
        /// 是否营销短信
        /// </summary>
        public bool IsMarketing { get; set; }

        /// <summary>
        /// Per-number receipts, linked back through SMSSendResult.SMSSendId. SendSMSSave inserts
        /// the record without filling this list.
        /// </summary>
        public List<SMSSendResult> Result { get; set; }

    }

    [AutoMethods(template = TemplateMethod.CustomTemplateFile, CustomTemplateFileName = "template.txt")]
    public class SMSSendResult : Entity<long>
    {
        /// <summary>
        /// Key of the owning SMSSend record. SMSSend is the navigation to the same row.
        /// </summary>
        public long SMSSendId { get; set; }

        public SMSSend SMSSend { get; set; }

        /// <summary>
        /// 手机号
        /// </summary>
        public string Mobile { get; set; }

        /// <summary>
        /// 回执时间
        /// </summary>
        public DateTime? Time { get; set; }
        /// <summary>
        /// 发送是否成功
        /// </summary>
        public bool? Success { get; set; }
        /// <summary>
        /// 回执码
        /// </summary>
        public string ResultInfo { get; set; }
        /// <summary>
        /// 回执返回
        /// </summary>
        public string Code { get; set; }

    }

    /// <summary>
    /// Has no members of its own; all behaviour comes from DomainService&lt;SMSSendResult&gt;.
    /// </summary>
    public class SMSSendResultManager : DomainService<SMSSendResult>, ISMSSendResultManager, IDomainService<SMSSendResult>
    {
    }
}
