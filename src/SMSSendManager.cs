/*
 * Sends SMS messages through one of three provider clients and stores a record of each attempt.
 * The provider is chosen by a SendService value. SendCode builds a request that carries a random
 * verification code. SendSMS takes a request the caller has already prepared. Both dispatch on the
 * service, replace the request with what the provider client returns, and pass it to SendSMSSave.
 * SendSMSSave resolves the tenant from the session, the request or a cross-tenant user lookup by
 * phone, then inserts an SMSSend row copying the receipt fields and the computed message and fee
 * values.
 */
using ZenlaTia.Data;
using ZenlaTia.Domain;
using ZenlaTia.Extensions;
using ZenlaTia.Logging.MethodLogging;
using ZenlaTia.Master.Identity;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ZenlaTia.Notification;

/// <summary>
/// 短信
/// </summary>
public class SMSSendManager : DomainService<SMSSend>, ISMSSendManager
{
    /// <summary>
    /// 发送验证码
    /// </summary>
    /// <param name="mobile">手机</param>
    /// <param name="signName">签名</param>
    /// <param name="sendService">短信平台</param>
    /// <param name="templateName">模版</param>
    /// <returns></returns>
    [LoggingMo]
    public async Task<SMSSend> SendCode(string mobile, SignNameEnum signName, SendService? sendService = null, SMSTemplateName templateName = SMSTemplateName.登录验证码)
    {
        // When no service is passed, 启瑞云 is used, so sendService.Value below cannot fail on null.
        sendService ??= SendService.启瑞云;

        // GetInt32 excludes its upper bound, so the code is a six-digit number from 100000 to
        // 999998.
        var code = RandomNumberGenerator.GetInt32(100000, 999999).ToString();
        // The same code goes into SMSCode for the stored record and into TemplateParam as JSON of
        // the form {"code":"..."} for template substitution.
        var request = new SMSSendParams
        {
            PhoneNumbers = mobile,
            SignName = signName,
            SendService = sendService.Value,
            TemplateName = templateName,
            TemplateCode = MySMSSetting.GetSMSTemplateItem(templateName, signName, sendService)?.Code,
            SMSCode = code,
            TemplateParam = JsonConvert.SerializeObject(new { code })
        };
        SMSSendParams? res = null;
        switch (sendService)
        {
            case SendService.阿里云:
                res = AliSMSClient.SendSMS(request);
                break;
            case SendService.启瑞云:
                res = QiRuiSMSClient.SendSMS(request);
                break;
            case SendService.飞鸽传书:
                res = FeiGeSMSClient.SendSMS(request);
                break;
            // An unrecognised service still produces a saved record: Success keeps its default
            // false and SendMessage says no platform was chosen.
            default:
                res = new SMSSendParams
                {
                    PhoneNumbers = mobile,
                    SignName = signName,
                    TemplateName = templateName,
                    SendService = sendService.Value,
                    SendMessage = "未选发送平台"
                };
                break;
        }
        return await SendSMSSave(res);
    }

    /// <summary>
    /// 发送短信
    /// </summary>
    [LoggingMo]
    public async Task<SMSSend> SendSMS(SMSSendParams request)
    {
        switch (request.SendService)
        {
            case SendService.阿里云:
                request = AliSMSClient.SendSMS(request);
                break;
            case SendService.启瑞云:
                request = QiRuiSMSClient.SendSMS(request);
                break;
            case SendService.飞鸽传书:
                request = FeiGeSMSClient.SendSMS(request);
                break;
            default:
                // The failure is written onto the caller's own request, so TenantId, Content and
                // the other supplied fields still reach the saved record.
                request.Success = false;
                request.SendMessage = "未选发送平台";
                break;
        }
        return await SendSMSSave(request);
    }

    /// <summary>
    /// 保存
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    [LoggingMo]
    protected async Task<SMSSend> SendSMSSave(SMSSendParams request)
    {
        // The null-conditional accesses below let saving go ahead with no session; the creator
        // fields are then null.
        var session = IocManager.Resolve<ICurrentSession>();
        long? tenantId = session?.TenantId;
        long? hasTenantId = tenantId ?? request.TenantId;
        // Only the first non-blank entry of a comma-separated list is used, untrimmed; for example
        // ",13800000000,13900000000" looks up 13800000000.
        var mobile = request.PhoneNumbers?.Split(',').FirstOrDefault(o => !string.IsNullOrWhiteSpace(o));
        if (!string.IsNullOrWhiteSpace(mobile) && hasTenantId is null or 0)
        {
            // Global filters are disabled so that active, non-deleted users of every tenant are
            // matched in the master database; the TenantId of the first match is taken.
            hasTenantId = await DbPool.GetByKey("master").Select<User>().DisableGlobalFilter().Where(o => !o.IsDeleted && o.IsActive && o.PhoneNumber == mobile)
                .FirstAsync(o => o.TenantId);
        }
        // A tenant of 0 from any source is stored as null.
        tenantId = hasTenantId is null or 0 ? null : hasTenantId;

        // Initializers run in order, so SignName, TemplateCode and TypeName are read before
        // Message, whose getter may still fill those fields in on the request; FeeOneCount and
        // FeeCount each evaluate Message again.
        var entity = new SMSSend
        {
            TenantId = tenantId,
            SendService = request.SendService,
            TypeName = request.TemplateName?.ToString() ?? request.ContentType,
            PhoneNumbers = request.PhoneNumbers,
            SignName = request.SignName,
            TemplateCode = request.TemplateCode,
            Message = request.Message,
            TryContent = request.TryContent,
            SMSCode = request.SMSCode,
            FeeCount = request.FeeCount,
            FeeOneCount = request.FeeOneCount,
            SendBizId = request.SendBizId,
            SendCode = request.SendCode,
            SendMessage = request.SendMessage,
            IsMarketing = request.IsMarketing,
            Success = request.Success,
            CreationTime = DateTime.Now,
            CreatorUserId = session?.Id,
            CreatorName = session?.Name
        };
        return await Repository.InsertAsync(entity);
    }
}
