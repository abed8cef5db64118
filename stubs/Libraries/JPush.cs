// Stand-in for Jiguang.JPush, JPush's SDK (not served by the NuGet reachable here): JPushClient sends a push payload as
// JPush's JSON with Basic auth, and its Device client gets and deletes aliases; each answer comes back as an HttpResponse.
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Jiguang.JPush.Model;
using Newtonsoft.Json;

namespace Jiguang.JPush
{
    public class JPushClient
    {
        /// <summary>Push API address; the host may point it elsewhere.</summary>
        public static string PushUrl { get; set; } = "https://api.jpush.cn/v3/push";

        /// <summary>Device API base address; the host may point it elsewhere.</summary>
        public static string DeviceUrl { get; set; } = "https://device.jpush.cn";

        internal static readonly HttpClient Http = new();
        private readonly AuthenticationHeaderValue _auth;

        public JPushClient(string appKey, string masterSecret)
        {
            _auth = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{appKey}:{masterSecret}")));
            Device = new DeviceClient(this);
        }

        /// <summary>
        /// This stub gives only the Device client. The SDK's JPushClient also offers other clients,
        /// such as Report and Schedule.
        /// </summary>
        public DeviceClient Device { get; }

        public HttpResponse SendPush(PushPayload payload)
        {
            var json = JsonConvert.SerializeObject(payload, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            return SendAsync(HttpMethod.Post, PushUrl, new StringContent(json, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
        }

        internal async Task<HttpResponse> SendAsync(HttpMethod method, string url, HttpContent content = null)
        {
            using var request = new HttpRequestMessage(method, url) { Content = content };
            request.Headers.Authorization = _auth;
            using var response = await Http.SendAsync(request);
            return new HttpResponse(response.StatusCode, response.Headers, await response.Content.ReadAsStringAsync());
        }
    }

    public class DeviceClient
    {
        private readonly JPushClient _client;

        internal DeviceClient(JPushClient client) => _client = client;

        public Task<HttpResponse> GetDevicesByAliasAsync(string alias, string platform = null) =>
            _client.SendAsync(HttpMethod.Get, AliasUrl(alias, platform));

        public Task<HttpResponse> DeleteAliasAsync(string alias, string platform = null) =>
            _client.SendAsync(HttpMethod.Delete, AliasUrl(alias, platform));

        private static string AliasUrl(string alias, string platform) =>
            $"{JPushClient.DeviceUrl.TrimEnd('/')}/v3/aliases/{Uri.EscapeDataString(alias)}{(platform == null ? "" : "?platform=" + platform)}";
    }
}

namespace Jiguang.JPush.Model
{
    public class HttpResponse
    {
        public HttpResponse(HttpStatusCode statusCode, HttpResponseHeaders headers, string content)
        {
            StatusCode = statusCode;
            Headers = headers;
            Content = content;
        }

        public HttpStatusCode StatusCode { get; set; }
        public HttpResponseHeaders Headers { get; set; }
        public string Content { get; set; }
    }

    public class PushPayload
    {
        [JsonProperty("platform")] public object Platform { get; set; }
        [JsonProperty("audience")] public Audience Audience { get; set; }
        [JsonProperty("notification")] public Notification Notification { get; set; }
        [JsonProperty("message")] public Message Message { get; set; }
        [JsonProperty("options")] public Options Options { get; set; }
    }

    /// <summary>
    /// This stub can target only by alias. The SDK's Audience also has targets such as Tag and
    /// RegistrationId.
    /// </summary>
    public class Audience
    {
        [JsonProperty("alias")] public List<string> Alias { get; set; }
    }

    public class Notification
    {
        [JsonProperty("alert")] public string Alert { get; set; }
        [JsonProperty("android")] public Android Android { get; set; }
        [JsonProperty("hmos")] public HmosApp HmosApp { get; set; }
        [JsonProperty("ios")] public IOS IOS { get; set; }
    }

    public class Android
    {
        [JsonProperty("alert")] public string Alert { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("intent")] public Dictionary<string, object> Indent { get; set; }
        [JsonProperty("extras")] public Dictionary<string, object> Extras { get; set; }
    }

    public class HmosApp
    {
        [JsonProperty("alert")] public string Alert { get; set; }
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("badge_add_num")] public int? BadgeAddNum { get; set; }
        [JsonProperty("intent")] public Dictionary<string, object> Indent { get; set; }
        [JsonProperty("extras")] public Dictionary<string, object> Extras { get; set; }
    }

    public class IOS
    {
        [JsonProperty("alert")] public object Alert { get; set; }
        [JsonProperty("badge")] public string Badge { get; set; }
        [JsonProperty("extras")] public Dictionary<string, object> Extras { get; set; }
    }

    public class Message
    {
        [JsonProperty("title")] public string Title { get; set; }
        [JsonProperty("msg_content")] public string Content { get; set; }
    }

    public class Options
    {
        [JsonProperty("classification")] public int? Classification { get; set; }
        [JsonProperty("apns_production")] public bool? IsApnsProduction { get; set; }
        [JsonProperty("third_party_channel")] public Dictionary<string, object> ThirdPartyChannel { get; set; }
    }
}
