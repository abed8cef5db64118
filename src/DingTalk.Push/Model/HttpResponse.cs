/*
 * Holds an HTTP response's status code, headers and body text, and turns the status into a (code,
 * message, detail) tuple. Well-known failure statuses map to fixed Chinese texts. BadRequest and
 * any unlisted status instead prefer the caller's texts, then the body, then a generic fallback.
 */
using System.Net;
using System.Net.Http.Headers;

namespace ZenlaTia.Notification.DingTalk.Push.Model
{
    public class HttpResponse
    {
        public HttpStatusCode StatusCode { get; set; }
        public HttpResponseHeaders Headers { get; set; }
        public string Content { get; set; }

        public HttpResponse(HttpStatusCode statusCode, HttpResponseHeaders headers, string content)
        {
            StatusCode = statusCode;
            Headers = headers;
            Content = content;
        }


        /// <summary>
        /// The int is the numeric status code. The two strings are a short message and a longer
        /// detail. The optional arguments only matter for BadRequest and unlisted statuses.
        /// </summary>
        public (int, string?, string) GetErrMessage(string? errMessage = null, string? errDeatil = null)
        {
            switch (StatusCode)
            {
                case HttpStatusCode.OK:
                    // For OK, both message and detail come back null; every other branch returns
                    // non-null text.
                    return ((int)StatusCode, null, null);
                case HttpStatusCode.InternalServerError:
                    return ((int)StatusCode, "系统内部错误", "服务器端内部逻辑错误，请稍后重试");
                case HttpStatusCode.MethodNotAllowed:
                    return ((int)StatusCode, "请求方法不合适", "该接口不支持该方法的请求");
                case HttpStatusCode.Unauthorized:
                    return ((int)StatusCode, "未验证", "没有验证信息或者验证失败");
                case HttpStatusCode.NotFound:
                    return ((int)StatusCode, "无法找到", "资源不存在，请求的用户的不存在，请求的格式不被支持");
                case HttpStatusCode.TooManyRequests:
                    return ((int)StatusCode, "API 调用频率超出该应用的限制", "注意 API 频率控制 ，可联系极光商务或技术支持开通更高的 API 调用频率");
                case HttpStatusCode.Forbidden:
                    return ((int)StatusCode, "被拒绝", "当前调用 API 的源 ip 地址不在该应用的 ip 白名单中；检测到目标用户累计发送消息量过大，超过合理的使用范围；非 VIP 用户；无权调用此接口；或者是其他原因");
                case HttpStatusCode.Gone:
                    return ((int)StatusCode, "已下线", "请求的资源已下线。请参考相关公告");
                case HttpStatusCode.BadGateway:
                    return ((int)StatusCode, "无效代理", "业务服务器下线了或者正在升级。请稍后重试");
                case HttpStatusCode.ServiceUnavailable:
                    return ((int)StatusCode, "服务暂时失效", "服务器无法响应请求。请稍后重试");
                case HttpStatusCode.GatewayTimeout:
                    return ((int)StatusCode, "代理超时", "服务器在运行，但是无法响应请求。请稍后重试");
                case HttpStatusCode.BadRequest:
                    // Example: a 400 response with body "bad" and no caller text yields (400,
                    // "bad", "bad"). The fixed fallback text appears only when both the argument
                    // and Content are null, so an empty body is returned as an empty string.
                    return ((int)StatusCode, errMessage ?? Content ?? "错误的请求", errDeatil ?? Content ?? "该请求是无效的。相应的描述信息会说明原因");
                default:
                    // Any status not listed above, such as 409, uses the same chain with a generic
                    // send-failed text.
                    return ((int)StatusCode, errMessage ?? Content ?? "发送失败", errDeatil ?? Content ?? "发送失败");
            }
        }
    }
}
