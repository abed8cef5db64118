/*
 * Sends one SMS through Alibaba Cloud's Dysmsapi client and writes the result back onto the
 * request it was given, which it then returns. The access keys come from MySMSSetting for the 阿里云
 * service, and the endpoint comes from configuration, with the public host as a fallback. A
 * gateway error (TeaException) or any other exception raised during the call is caught and
 * recorded as SendCode and SendMessage. In that case Success is left as it was.
 */
using AlibabaCloud.SDK.Dysmsapi20170525.Models;
using Newtonsoft.Json;

namespace ZenlaTia.Notification
{
    /// <summary>
    /// 阿里云短信
    /// </summary>
    public static class AliSMSClient
    {
        /// <summary>
        /// This is evaluated on every send, so a configuration change applies to the next call. A
        /// missing configuration or a missing key falls back to the public host name.
        /// </summary>
        private static string Endpoint => Furion.App.Configuration?["Endpoints:Aliyun"] ?? "dysmsapi.aliyuncs.com";

        public static SMSSendParams SendSMS(SMSSendParams request)
        {
            try
            {
                // Only the service selects the option here. The signature and the third argument
                // are passed as null.
                var options = MySMSSetting.GetSMSOption(SendService.阿里云, null, null);
                var client = new AlibabaCloud.SDK.Dysmsapi20170525.Client(new AlibabaCloud.OpenApiClient.Models.Config
                {
                    AccessKeyId = options.AppKey,
                    AccessKeySecret = options.AppSecret,
                    Endpoint = Endpoint
                });
                var message = request.Message;//匹配模版，补全模版Code
                var response = client.SendSms(new SendSmsRequest
                {
                    PhoneNumbers = request.PhoneNumbers,
                    SignName = request.SignName?.ToString(),
                    TemplateCode = request.TemplateCode,
                    TemplateParam = request.TemplateParam,
                    OutId = request.OutId,
                    SmsUpExtendCode = request.SmsUpExtendCode
                });

                // Success is true only when the body's Code is exactly "OK". Other codes, such as
                // isv.SMS_TEMPLATE_ILLEGAL in the tests, are still recorded with their message.
                request.SendCode = response.Body.Code;
                request.Success = response.Body.Code == "OK";
                request.SendBizId = response.Body.BizId;
                request.SendMessage = response.Body.Message;
                // The whole response body is kept as JSON next to the fields picked out above.
                request.SendReturn = JsonConvert.SerializeObject(response.Body);
            }
            catch (Tea.TeaException error)
            {
                // The code the gateway answered with is kept, for example
                // InvalidAccessKeyId.NotFound when the key id is empty.
                request.SendCode = error?.Code;
                request.SendMessage = error.Message;
            }
            catch (Exception error)
            {
                // This fixed code marks failures that did not come back as a gateway answer.
                request.SendCode = "Exception错误";
                request.SendMessage = error.Message;
            }
            return request;
        }
    }
}
