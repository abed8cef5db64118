/*
 * Tracks notification messages in two kinds of storage: a repository with no table suffix, and
 * per-tenant copies whose table name ends in the tenant id. Incoming raw messages are either
 * stored as wraps or passed to SchedulerAsync. SchedulerAsync drops repeats of the same unique key
 * for two minutes, trims long titles and saves the message. If the message is due, it stamps
 * ScheduleTime and copies it into the recipient's and sender's tenant tables through
 * SaveToTenantAsync. SetSendResultAsync later deletes the unsuffixed row and writes the send
 * outcome into each tenant copy.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Mail;
using Mapster;
using System.Data;
using FreeSql;
using ZenlaTia.Extensions;
using ZenlaTia.Logging.MethodLogging;
using Furion;
using System.Dynamic;
using ZenlaTia.Domain;
using Furion.DependencyInjection;
using Newtonsoft.Json.Linq;
using ZenlaTia.Notification.Domain;
using System.Diagnostics;
using ZenlaTia.Notification.Services;

namespace ZenlaTia.Notification.Domain
{
    public class MessageManager : DomainService<Message>, IMessageManager
    {
        /// <param name="tenantId">为空则为当前租户，可以指定其他租户</param>
        [LoggingMoAttribute]
        public IBaseRepository<Message, long> PerTenantRepository(long? tenantId = null)
        {
            var res = IocManager.Resolve<IBaseRepository<Message, long>>();
            // The table name gets a tenant suffix, chosen in this order: the argument, then the
            // session's tenant, then 0. For example, tenant 5 turns a mapped name X into X_5.
            res.AsTable((oldname) => $"{oldname}_{tenantId ?? CurrentSession?.TenantId ?? 0}");
            return res;
        }

        [LoggingMoAttribute]
        public async Task<Message> GetMessageAsync(long messageId, long tenantId)
        {
            // Global filters are disabled so that only the id and the tenant table decide which
            // row is found.
            return await PerTenantRepository(tenantId).Select.DisableGlobalFilter().Where(o => o.Id == messageId).FirstAsync();
        }

        [LoggingMoAttribute]
        public async Task<Message> GetScheduledMessageAsync(long messageId)
        {
            return await Select.DisableGlobalFilter().Where(o => o.Id == messageId).FirstAsync();
        }


        [LoggingMoAttribute]
        private async Task<bool> ExistsCache(string key)
        {
            // Any cache failure counts as "not present", so a broken cache skips deduplication
            // instead of blocking scheduling.
            try
            {
                return await CacheManager.ExistsAsync(key);
            }
            catch
            {
                return false;
            }
        }

        [LoggingMoAttribute]
        public async Task SchedulerAsync(Message message, bool isReSend = false)
        {
            // A second call that builds the same key within the two-minute cache lifetime returns
            // without doing anything.
            string uniqueKey = $"uniquekey1:{message.BuildUniqueKey()}@message";
            //已存在
            if (await this.ExistsCache(uniqueKey))
                return;
            // Errors while writing the key are ignored, so deduplication is best-effort.
            try
            {
                //缓存
                await CacheManager.SetAsync(uniqueKey, "", TimeSpan.FromMinutes(2));
            }
            catch { }

            try
            {
                //新的消息默认需要处理
                message.Success = null;
                message.ScheduleTime = null;
                // Each of these fields keeps only its first 240 characters, so a 300-character
                // title becomes 240; null fields are left as they are.
                if (message.Title?.Length > 240)
                {
                    message.Title = message.Title?.Substring(0, 240);
                }
                if (message.Title_Wechat?.Length > 240)
                {
                    message.Title_Wechat = message.Title_Wechat?.Substring(0, 240);
                }
                if (message.Content_Wechat?.Length > 240)
                {
                    message.Content_Wechat = message.Content_Wechat?.Substring(0, 240);
                }
                // This repository has no AsTable suffix, unlike PerTenantRepository.
                var repository = IocManager.Resolve<IBaseRepository<Message, long>>();
                // Id 0 means a new row to insert. An existing row is updated only when not
                // resending, so a resend leaves the stored row unchanged.
                if (message.Id == 0)
                {
                    await repository.InsertAsync(message);
                }
                else if (!isReSend)
                {
                    await repository.UpdateAsync(message);
                }

                //需要处理
                if (message.PlanScheduleTime == null || message.PlanScheduleTime.Value <= DateTime.Now)
                {
                    if (!isReSend)
                    {
                        //立即发送
                        //在消息量过大时会有影响
                        message.ScheduleTime = DateTime.Now;
                        await repository.UpdateAsync(message);
                        //广播
                        await SaveToTenantAsync(message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Removing the key lets a retry within the two minutes get through. The error is
                // rethrown as a plain Exception carrying the original message text.
                await CacheManager.RemoveAsync(uniqueKey);
                throw new Exception(ex.Message);
            }
        }

        [LoggingMoAttribute]
        public async Task HandleRawMessageAsync(RawMessage rawMessage)
        {
            if (rawMessage != null)
            {
                this.EnsureItemIdGenerated(rawMessage);
                // An ExtraData key beginning with "DingMeaage:action_card", ignoring case, clears
                // Wrapper and forces direct scheduling.
                if (rawMessage.ExtraData?.Any(o => o.Key?.ToLower().StartsWith("DingMeaage:action_card".ToLower()) ?? false) ?? false)
                {
                    rawMessage.Wrapper = null;
                }
                // A non-empty Wrapper stores the message as a MessageWrap through
                // MessageWrapManager, and it is not scheduled here.
                if (rawMessage.Wrapper.IsNotNullOrEmpty())
                {
                    await IocManager.Resolve<MessageWrapManager>().Repository.InsertAsync(rawMessage.Adapt<MessageWrap>());
                }
                else
                {
                    await this.SchedulerAsync(rawMessage.Adapt<Message>());
                }
            }
        }
        [LoggingMoAttribute]
        private void EnsureItemIdGenerated(RawMessage rawMessage)
        {
            // Only blank item ids are filled, numbered from 1. For example, ids "", "x", " "
            // become "1", "x", "2".
            int itemId = 1;
            rawMessage.Items?.ForEach(o =>
            {
                if (string.IsNullOrWhiteSpace(o.Id))
                    o.Id = (itemId++).ToString();
            });
        }
        [LoggingMoAttribute]
        public async Task SaveToTenantAsync(Message message)
        {
            // The copy in the recipient table uses tenant 0 when ToTenantId is null.
            message.TenantId = message.ToTenantId;
            await PerTenantRepository(message.ToTenantId ?? 0).InsertOrUpdateAsync(message);

            // A second copy goes to the sender's table only when a sender tenant is set and
            // differs from the recipient. The message object is left holding FromTenantId.
            if (message.FromTenantId != null && message.ToTenantId != message.FromTenantId)
            {
                message.TenantId = message.FromTenantId;
                //更新状态
                await PerTenantRepository(message.FromTenantId).InsertOrUpdateAsync(message);
            }
        }

        [LoggingMoAttribute]
        public async Task SetSendResultAsync(Message message, MessageSendResult sendResult)
        {
            // The trace stores the success flag along with the type, the recipient name and both
            // tenant ids.
            await IocManager.Resolve<IMessageTraceManager>().Trace(message.Id, $"发送结果:{sendResult.Success}（{message.Type}—{message.ToName}—{message.TenantId}—{message.FromTenantId}）");

            //使用修改之前的消息
            await IocManager.Resolve<IBaseRepository<Message, long>>().DeleteAsync(message);
            // The result goes to the recipient's tenant table first, and then to the sender's,
            // matching the tenants SaveToTenantAsync wrote to.
            await SetSendResultInnerAsync(message.Id, message.ToTenantId ?? 0, sendResult, message);
            if (message.FromTenantId != null && message.ToTenantId != message.FromTenantId)
            {
                await SetSendResultInnerAsync(message.Id, message.FromTenantId.Value, sendResult, message);
            }
        }

        [LoggingMoAttribute]
        private async Task SetSendResultInnerAsync(long messageId, long tenantId, MessageSendResult sendResult, Message sendMessage = null)
        {
            var repository = PerTenantRepository(tenantId);
            Message message = await repository.Select.DisableGlobalFilter().Where(o => o.Id == messageId).FirstAsync();
            // A missing tenant copy is created from the sent message and read again. Its TenantId
            // is set in memory before the update below.
            if (message == null && sendMessage != null)
            {
                await repository.InsertOrUpdateAsync(sendMessage);
                message = await repository.Select.DisableGlobalFilter().Where(o => o.Id == messageId).FirstAsync();
                message.TenantId = tenantId;
            }
            if (message != null)
            {
                message.SendTime = DateTime.Now;

                message.Success = sendResult.Success;
                message.ErrMessage = sendResult.ErrMessage;
                // The error codes live in the message's extra data; ErrCode is stored as text.
                message.SetData("ErrCode", sendResult.ErrCode.ToString());
                message.SetData("ErrCodeValue", sendResult.ErrCodeValue);

                message.APPSuccess = sendResult.AppSuccess;
                message.APPErrMessage = sendResult.AppErrMessage;
                message.SetData("APPErrCode", sendResult.AppErrCode);
                message.SetData("AppErrDetail", sendResult.AppErrDetail);

                message.DingSuccess = sendResult.DingSuccess;
                message.DingErrMessage = sendResult.DingErrMessage;
                message.SetData("DingErrDetail", sendResult.DingErrDetail);

                // The stored title, content, url and items are replaced with those of the message
                // that was actually sent.
                if (sendMessage != null)
                {
                    message.Title = sendMessage.Title;
                    message.Content = sendMessage.Content;
                    message.Url = sendMessage.Url;
                    message.Items = sendMessage.Items;
                }


                await repository.UpdateAsync(message);
            }
        }
    }
}
