// Stand-in for the AlibabaCloud SDKs (not served by the NuGet reachable here): OpenApiClient's Config, TeaUtil's RuntimeOptions,
// the DingTalk clients (oauth2, contact, robot) and the Aliyun SMS client Dysmsapi20170525. Each client makes the real HTTP
// call to its service and reads the answer; an error answer throws Tea.TeaException.
using System.Text;
using AlibabaCloud.OpenApiClient.Models;
using AlibabaCloud.TeaUtil.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace AlibabaCloud.OpenApiClient.Models
{
    public class Config
    {
        public string Protocol { get; set; }
        public string RegionId { get; set; }
        /// <summary>Host of the service, or a whole base address such as http://127.0.0.1:5089.</summary>
        public string Endpoint { get; set; }
        public string AccessKeyId { get; set; }
        public string AccessKeySecret { get; set; }
    }
}

namespace AlibabaCloud.TeaUtil.Models
{
    /// <summary>
    /// Empty in this stub, and every client here ignores its runtime argument. The SDK's
    /// RuntimeOptions carries retry and timeout settings such as ReadTimeout and MaxAttempts.
    /// </summary>
    public class RuntimeOptions { }
}

namespace AlibabaCloud.OpenApiClient
{
    internal static class TeaHttp
    {
        private static readonly HttpClient Http = new();
        private static readonly JsonSerializerSettings CamelCase = new() { ContractResolver = new CamelCasePropertyNamesContractResolver(), NullValueHandling = NullValueHandling.Ignore };

        internal static T Json<T>(Config config, string defaultEndpoint, string path, object body, string accessToken) =>
            Send<T>(config, defaultEndpoint, path, new StringContent(JsonConvert.SerializeObject(body, CamelCase), Encoding.UTF8, "application/json"), accessToken);

        internal static T Send<T>(Config config, string defaultEndpoint, string path, HttpContent content, string accessToken = null)
        {
            var endpoint = string.IsNullOrWhiteSpace(config.Endpoint) ? defaultEndpoint : config.Endpoint;
            var baseUrl = endpoint.Contains("://") ? endpoint : $"{config.Protocol ?? "https"}://{endpoint}";
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + path) { Content = content };
            if (accessToken != null) request.Headers.Add("x-acs-dingtalk-access-token", accessToken);
            using var response = Http.Send(request);
            var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var json = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            if (!response.IsSuccessStatusCode)
            {
                var code = json.GetValue("code", StringComparison.OrdinalIgnoreCase)?.ToString() ?? ((int)response.StatusCode).ToString();
                throw new Tea.TeaException(code, json.GetValue("message", StringComparison.OrdinalIgnoreCase)?.ToString() ?? text);
            }
            return json.ToObject<T>();
        }
    }
}

namespace AlibabaCloud.SDK.Dingtalkoauth2_1_0
{
    using AlibabaCloud.SDK.Dingtalkoauth2_1_0.Models;

    public class Client(Config config)
    {
        public GetAccessTokenResponse GetAccessToken(GetAccessTokenRequest request) =>
            new() { Body = OpenApiClient.TeaHttp.Json<GetAccessTokenResponseBody>(config, "api.dingtalk.com", "/v1.0/oauth2/accessToken", request, null) };
    }
}

namespace AlibabaCloud.SDK.Dingtalkoauth2_1_0.Models
{
    public class GetAccessTokenRequest
    {
        public string AppKey { get; set; }
        public string AppSecret { get; set; }
    }

    public class GetAccessTokenResponse
    {
        public GetAccessTokenResponseBody Body { get; set; }
    }

    public class GetAccessTokenResponseBody
    {
        public string AccessToken { get; set; }
    }
}

namespace AlibabaCloud.SDK.Dingtalkcontact_1_0
{
    using AlibabaCloud.SDK.Dingtalkcontact_1_0.Models;

    public class Client(Config config)
    {
        public SearchUserResponse SearchUserWithOptions(SearchUserRequest request, SearchUserHeaders headers, RuntimeOptions runtime) =>
            new() { Body = OpenApiClient.TeaHttp.Json<SearchUserResponseBody>(config, "api.dingtalk.com", "/v1.0/contact/users/search", request, headers.XAcsDingtalkAccessToken) };
    }
}

namespace AlibabaCloud.SDK.Dingtalkcontact_1_0.Models
{
    public class SearchUserHeaders
    {
        public string XAcsDingtalkAccessToken { get; set; }
    }

    public class SearchUserRequest
    {
        public string QueryWord { get; set; }
        public int? Offset { get; set; }
        public int? Size { get; set; }
        public int? FullMatchField { get; set; }
    }

    public class SearchUserResponse
    {
        public SearchUserResponseBody Body { get; set; }
    }

    public class SearchUserResponseBody
    {
        /// <summary>
        /// Only List is kept in this stub; the SDK's body also has HasMore and TotalCount.
        /// </summary>
        public List<string> List { get; set; }
    }
}

namespace AlibabaCloud.SDK.Dingtalkrobot_1_0
{
    using AlibabaCloud.SDK.Dingtalkrobot_1_0.Models;

    public class Client(Config config)
    {
        public Task<BatchSendOTOResponse> BatchSendOTOWithOptionsAsync(BatchSendOTORequest request, BatchSendOTOHeaders headers, RuntimeOptions runtime) =>
            Task.Run(() => new BatchSendOTOResponse { Body = OpenApiClient.TeaHttp.Json<BatchSendOTOResponseBody>(config, "api.dingtalk.com", "/v1.0/robot/oToMessages/batchSend", request, headers.XAcsDingtalkAccessToken) });
    }
}

namespace AlibabaCloud.SDK.Dingtalkrobot_1_0.Models
{
    public class BatchSendOTOHeaders
    {
        public string XAcsDingtalkAccessToken { get; set; }
    }

    public class BatchSendOTORequest
    {
        public string RobotCode { get; set; }
        public List<string> UserIds { get; set; }
        public string MsgKey { get; set; }
        public string MsgParam { get; set; }
    }

    public class BatchSendOTOResponse
    {
        public BatchSendOTOResponseBody Body { get; set; }
    }

    /// <summary>
    /// Empty in this stub, so every field of the answer is dropped. The SDK's body carries fields
    /// such as ProcessQueryKey.
    /// </summary>
    public class BatchSendOTOResponseBody
    {
    }
}

namespace AlibabaCloud.SDK.Dysmsapi20170525
{
    using AlibabaCloud.SDK.Dysmsapi20170525.Models;

    public class Client(Config config)
    {
        public SendSmsResponse SendSms(SendSmsRequest request)
        {
            var form = new Dictionary<string, string>
            {
                ["Action"] = "SendSms",
                ["Version"] = "2017-05-25",
                ["Format"] = "JSON",
                ["RegionId"] = config.RegionId ?? "cn-hangzhou",
                ["AccessKeyId"] = config.AccessKeyId ?? "",
                ["PhoneNumbers"] = request.PhoneNumbers ?? "",
                ["SignName"] = request.SignName ?? "",
                ["TemplateCode"] = request.TemplateCode ?? "",
                ["TemplateParam"] = request.TemplateParam ?? "",
                ["OutId"] = request.OutId ?? "",
                ["SmsUpExtendCode"] = request.SmsUpExtendCode ?? ""
            };
            // AccessKeySecret is never used, so this stub sends the SMS request without a
            // signature, whereas the SDK signs each call with the secret.
            return new() { Body = OpenApiClient.TeaHttp.Send<SendSmsResponseBody>(config, "dysmsapi.aliyuncs.com", "/", new FormUrlEncodedContent(form)) };
        }
    }
}

namespace AlibabaCloud.SDK.Dysmsapi20170525.Models
{
    public class SendSmsRequest
    {
        public string PhoneNumbers { get; set; }
        public string SignName { get; set; }
        public string TemplateCode { get; set; }
        public string TemplateParam { get; set; }
        public string OutId { get; set; }
        public string SmsUpExtendCode { get; set; }
    }

    public class SendSmsResponse
    {
        public SendSmsResponseBody Body { get; set; }
    }

    public class SendSmsResponseBody
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public string BizId { get; set; }
        public string RequestId { get; set; }
    }
}
