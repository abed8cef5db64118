/*
 * Carries one SMS send through its life: the caller fills the base fields, a provider client fills
 * the receipt fields, and saving reads the computed Message and fee values. Message builds the
 * final text from Content or from a configured template found by name or code, substitutes
 * TemplateParam values, and prefixes the sign name in 【】. Reading Message has side effects: it
 * rewrites Content and fills a missing TemplateCode, SignName or TemplateName. FeeOneCount counts
 * one part for up to 70 characters and one part per 67 beyond that, so 71 characters bill 2 and
 * 140 bill 3. FeeCount multiplies the part count by the comma-separated entries, blanks included,
 * and is 0 unless Success is set.
 */
using ZenlaTia.Extensions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ZenlaTia.Notification;

/// <summary>
/// Request fields supplied by the caller; SendService decides which provider client handles the
/// message.
/// </summary>
public class SMSSendParamsBase
{
    /// <summary>
    /// 发送短信服务
    /// </summary>
    public SendService SendService { get; set; }

    /// <summary>
    /// 短信接收号码,支持以逗号分隔的形式进行批量调用，批量上限为1000个手机号码,批量调用相对于单条调用及时性稍有延迟,验证码类型的短信推荐使用单条调用的方式
    /// </summary>
    public string PhoneNumbers { get; set; }

    /// <summary>
    /// 短信签名,2-12个字符
    /// </summary>
    public SignNameEnum? SignName { get; set; }

    /// <summary>
    /// 模版名称
    /// </summary>
    public SMSTemplateName? TemplateName { get; set; }

    /// <summary>
    /// 短信模板ID,4-32个字符
    /// </summary>
    public string TemplateCode { get; set; } = null!;

    /// <summary>
    /// 短信模板变量对应的实际值,JSON格式<example>{"code":"***","Code":"***"}</example>
    /// </summary>
    public string TemplateParam { get; set; } = null!;

    /// <summary>
    /// 短信验证码
    /// </summary>
    public string SMSCode { get; set; } = null!;

    /// <summary>
    /// 短信内容
    /// </summary>
    public string Content { get; set; } = null!;

    /// <summary>
    /// 短信内容,失败
    /// </summary>
    public string TryContent { get; set; } = null!;

    /// <summary>
    /// 内容类型,Sms/Email等
    /// </summary>
    public string ContentType { get; set; } = null!;

    /// <summary>
    /// 发送
    /// </summary>
    public DateTime? SendTime { get; set; }

    /// <summary>
    /// 是否营销短信
    /// </summary>
    public bool IsMarketing { get; set; }

    /// <summary>
    /// 租户编号
    /// </summary>
    public long? TenantId { get; set; }
}

/// <summary>
/// Adds the provider receipt fields and the derived text and fee values that are read when the send
/// is saved.
/// </summary>
public class SMSSendParams : SMSSendParamsBase
{
    /// <summary>
    /// 上行短信扩展码,扩展码字段控制在7位或以下，无特殊需求用户请忽略此字段
    /// <para>小程序跳转后如果需要回传参数可在此处传值</para>
    /// <remarks>对发送的短信进行编号，当上行回执没有带上行短信扩展码时，使用外部流水号匹配详情发送记录</remarks>
    /// <remarks>传入外部流水号，调用发送查询接口OutId返回原始值</remarks>
    /// </summary>
    public string SmsUpExtendCode { get; set; } = null!;

    /// <summary>
    /// 外部流水号
    /// </summary>
    public string OutId { get; set; } = null!;

    /// <summary>
    /// 短信内容
    /// </summary>
    public string Message
    {
        get
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(Content))
                {
                    // Writing the prefixed text back to Content keeps later reads from adding the
                    // sign a second time; for example "你好" becomes "【X】你好" only once.
                    if (!Content.StartsWith($"【{SignName}】"))
                    {
                        Content = $"【{SignName}】{Content}";
                    }
                    return ConcatStr(Content);
                }

                // The lookup by name falls back to the 模来模往 sign when none is set. If that finds
                // nothing, a non-blank TemplateCode is tried next.
                var tempMessage = this.TemplateName is null
                    ? null
                    //匹配模版
                    : MySMSSetting.GetSMSTemplateItem(this.TemplateName.Value, SignName ?? SignNameEnum.模来模往, this.SendService);

                //匹配模版Code
                tempMessage ??= (string.IsNullOrWhiteSpace(TemplateCode) ? null : MySMSSetting.GetSMSTemplateItemByCode(TemplateCode, SignName ?? SignNameEnum.模来模往, this.SendService));

                // ??= fills only nulls, so an empty TemplateCode or a sign the caller already set
                // is kept.
                TemplateCode ??= tempMessage?.Code;
                SignName ??= tempMessage?.SignName;
                TemplateName ??= tempMessage?.Name;

                var tempContent = tempMessage?.Content;
                // TemplateParam must be a JSON object of string values; anything else throws and
                // is handled by the catch.
                foreach (var item in JsonConvert.DeserializeObject<Dictionary<string, string>>(TemplateParam))
                {
                    // For example, the template "验证码${code}" with {"code":"123456"} gives
                    // "验证码123456". With no template, tempContent stays null and only the bracketed
                    // sign remains.
                    tempContent = tempContent?.Replace("${" + item.Key + "}", item.Value);
                }

                return ConcatStr($"【{SignName}】{tempContent}");
            }
            catch
            {
                // On any exception, the raw TemplateParam JSON becomes the body after the sign.
                return ConcatStr($"【{SignName}】{TemplateParam}");
            }
        }
    }

    /// <summary>
    /// 短信内容长度
    /// </summary>
    public int FeeOneCount => string.IsNullOrWhiteSpace(Message) || Message.Length <= 70 ? 1 : (int)Math.Ceiling(Message.Length / 67.0M);

    /// <summary>
    /// 计费条数
    /// </summary>
    public int FeeCount => Success ? (PhoneNumbers?.Split(',').Length ?? 1) * FeeOneCount : 0;

    /// <summary>
    /// 计费条数(仅供参考)
    /// </summary>
    public int? FeeAllCount { get; set; }

    /// <summary>
    /// 发送回执编码
    /// </summary>
    public string SendCode { get; set; } = null!;

    /// <summary>
    /// 发送回执消息
    /// </summary>
    public string SendMessage { get; set; } = null!;

    /// <summary>
    /// 发送回执ID
    /// </summary>
    public string SendBizId { get; set; } = null!;

    /// <summary>
    /// 是否发送成功
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// 无效号码数
    /// </summary>
    public int InvalidCount { get; set; }

    /// <summary>
    /// 成功条数
    /// </summary>
    public int SuccessCount { get; set; }

    /// <summary>
    /// 黑名单数量
    /// </summary>
    public int BlackCount { get; set; }

    /// <summary>
    /// 发送回执数据
    /// </summary>
    public string SendReturn { get; set; } = null!;

    /// <summary>
    /// 组装说明等关键字
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    private string ConcatStr(string str)
    {
        // Null becomes empty. Both opt-out phrases are then stripped so neither is duplicated.
        str ??= "";
        //纠正拼接文字
        str = str.Replace("回T退订", "").Replace("拒收请回复R", "");
        // Marketing text always ends with 回T退订, whatever the provider; any other text is returned
        // with both phrases removed.
        if (IsMarketing)
        {
            return str + "回T退订";
        }
        if (this.SendService == SendService.飞鸽传书)
        {
            str = str.Replace("回T退订", "拒收请回复R");
        }
        return str;
    }
}
