/*
 * Message is a persisted notification record. It holds the sender and recipient, content for
 * several channels, delivery status per channel, scheduling and retry data, and JSON-mapped Items
 * and ExtraData columns. The attributes index Group, ToUserId and Readed. BuildUniqueKey hashes
 * the routing and content fields into an MD5 key. GetExtraData reads ExtraData by exact key, then
 * by case-insensitive key. ReplaceUrl rewrites outside or inner base addresses to a local one, in
 * the message Url and in each item's Url. MessageItem describes one entry of Items.
 */
using AOPMethodsCommon;
using FreeSql.DataAnnotations;
using Furion.DataEncryption;
using ZenlaTia.Domain;
using ZenlaTia.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace ZenlaTia.Notification.Domain
{
    /// <summary>
    /// 消息
    /// </summary>
    [Index("IX_Group", "Group", false)]
    [Index("IX_ToUserId", "ToUserId", false)]
    [Index("IX_Readed", "Readed", false)]
    [AutoMethods(template = TemplateMethod.CustomTemplateFile, CustomTemplateFileName = "template.txt")]
    public partial class Message : CreationAuditedEntity<long>,IMayTenant,IProperty
    {
        public long? FromTenantId { get; set; }

        /// <summary>
        /// ToTenantId forms the part after "@" in the push alias that JPushManager builds.
        /// </summary>
        public long? ToTenantId { get; set; }

        public long? FromUserId { get; set; }

        /// <summary>
        /// SendMessage refuses to push when this is null, since the alias starts with it.
        /// </summary>
        public long? ToUserId { get; set; }

        [StringLength(50)]
        public string? FromName { get; set; }

        [StringLength(50)]
        public string? ToName { get; set; }
        /// <summary>
        /// 租户ID
        /// </summary>
        public long? TenantId { get; set; }
        /// <summary>
        /// 分组，简易做抽象多态
        /// </summary>
        [StringLength(50)]
        public string? Group { get; set; }
        /// <summary>
        /// 类型
        /// </summary>
        public string? Type { get; set; }
        /// <summary>
        /// 标题
        /// </summary>
        [StringLength(-1)]
        public string? Title { get; set; }
        /// <summary>
        /// 内容
        /// </summary>
        [StringLength(-1)]
        public string? Content { get; set; }
        /// <summary>
        /// 微信标题
        /// </summary>
        public string? Title_Wechat { get; set; }
        /// <summary>
        /// 微信内容
        /// </summary>
        public string? Content_Wechat { get; set; }
        
        /// <summary>
        /// URL
        /// 用于App跳转以及微信公众号的Url跳转
        /// </summary>
        public string? Url { get; set; }
        /// <summary>
        /// 图片
        /// </summary>
        public string? Pic { get; set; }
        /// <summary>
        /// 状态 true即已发送
        /// </summary>
        public bool? Success { get; set; }
        /// <summary>
        /// 发送时间
        /// </summary>
        public DateTime? SendTime { get; set; }
        /// <summary>
        /// 发送错误内容
        /// </summary>
        public string? ErrMessage { get; set; }
        /// <summary>
        /// These hold the success flag and error text for the app channel and the Ding channel,
        /// separate from the overall Success and ErrMessage.
        /// </summary>
        public bool? APPSuccess { get; set; }
        public string? APPErrMessage { get; set; }
        public bool? DingSuccess { get; set; }
        public string? DingErrMessage { get; set; }
        /// <summary>
        /// 用于App中判断是否已读
        /// </summary>
        public bool Readed { get; set; }
        /// <summary>
        /// 用于标记PC端是否已弹出框
        /// </summary>
        public bool DesktopAlerted { get; set; } = false;
        /// <summary>
        /// 发送的提供程序
        /// </summary>
        public string? SendingProvider { get; set; }
        /// <summary>
        /// 定时发送时间
        /// </summary>
        public DateTime? ScheduleTime { get; set; }
        /// <summary>
        /// 计划发送时间
        /// </summary>
        public DateTime? PlanScheduleTime { get; set; }
        /// <summary>
        /// 补偿次数
        /// </summary>
        public int ReTryCount { get; set; }

        public string? Property { get; set; }


        /// <summary>
        /// Stored as JSON in a single column. The property starts as an empty list but is nullable,
        /// so ReplaceUrl checks it for null.
        /// </summary>
        [JsonMap]
        public List<MessageItem>? Items { get; set; } = new();

        /// <summary>
        /// Free-form key/value data, stored as JSON. It starts empty so lookups don't begin from
        /// null.
        /// </summary>
        [JsonMap]
        public Dictionary<string,string> ExtraData { get; set; } = new();

        /// <summary>
        /// Ignored by the column mapping. The value is read and written through GetData/SetData
        /// under the key "RemindLogId" rather than as its own column.
        /// </summary>
        [ColumnAttribute(IsIgnore = true)]
        public long? RemindLogId
        {
            get {
                return this.GetData<long?>("RemindLogId");
            }
            set {
                this.SetData("RemindLogId", value);
            }
        }

        public string BuildUniqueKey()
        {
            // The fields are concatenated without separators, and the +"" turns null numbers into
            // empty strings. For example, FromTenantId 1, ToTenantId null, FromUserId 5, ToUserId
            // 9, Title "Hi", Content and Url null give "159Hi", which is then hashed. Both flags
            // are passed as false.
            return MD5Encryption.Encrypt(FromTenantId+"" + ToTenantId+"" + FromUserId+"" + ToUserId+"" + Title + Content + Url, false, false);
        }
        public string GetExtraData(string key, string defaultValue = "")
        {
            // An exact key match is tried first, because it is a direct dictionary lookup.
            if(ExtraData?.ContainsKey(key) == true)
            {
                return ExtraData[key];
            }
            // A case-insensitive fallback, for example a stored key "OrderNo" is found by
            // GetExtraData("orderno"). When several keys differ only by case, the first in
            // enumeration order wins.
            if(ExtraData?.Any(o=>o.Key?.ToLower() == key?.ToLower()) == true)
            {
                return ExtraData?.FirstOrDefault(o => o.Key?.ToLower() == key?.ToLower()).Value;
            }
            // A null ExtraData or no match returns the default, and a null default becomes "".
            return defaultValue ?? "";
        }

        /// <summary>
        /// 解决远程过来的地址可能是外网地址，需要在本地进行替换
        /// </summary>
        /// <param name="baseUrl"></param>
        /// <param name="baseUrlOut"></param>
        /// <param name="baseUrlInner"></param>
        public void ReplaceUrl(string baseUrl, string baseUrlOut, string baseUrlInner)
        {
            // Without a target base address there is nothing to replace with, so neither Url nor
            // the items are touched.
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return;
            }
            
            // The outside address is replaced before the inner one, and String.Replace swaps every
            // occurrence. For example, baseUrlOut "ext", baseUrl "loc" and Url "ext/a" give
            // "loc/a".
            if (!string.IsNullOrWhiteSpace(baseUrlOut))
            {
                this.Url = this.Url?.Replace(baseUrlOut, baseUrl);
            }
            if (!string.IsNullOrWhiteSpace(baseUrlInner))
            {
                this.Url = this.Url?.Replace(baseUrlInner, baseUrl);
            }

            //解决远程过来的地址可能是外网地址，需要在本地进行替换
            if(this.Items == null)
            {
                return;
            }

            // Each item gets the same two replacements in the same order. Items whose Url is null
            // stay null.
            foreach (var item in this.Items)
            {
                if (!string.IsNullOrWhiteSpace(baseUrlOut))
                {
                    item.Url = item.Url?.Replace(baseUrlOut, baseUrl);
                }
                if (!string.IsNullOrWhiteSpace(baseUrlInner))
                {
                    item.Url = item.Url?.Replace(baseUrlInner, baseUrl);
                }
            }
        }
    }

    /// <summary>
    /// An entry inside a message's Items. It has its own read flag and extra data, and ReplaceUrl
    /// rewrites its Url together with the parent's Url.
    /// </summary>
    public class MessageItem
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string SubTitle { get; set; }
        public string Content { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// 用于标记已读
        /// </summary>
        public bool Readed { get; set; }

        /// <summary>
        /// Per-item key/value data. It starts empty and is serialized together with the parent's
        /// Items.
        /// </summary>
        public Dictionary<string,string> ExtraData { get; set; } = new();
    }
}
