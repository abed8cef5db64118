// Stand-in for DingTalk.Api, DingTalk's TopAPI SDK (not served by the NuGet reachable here): DefaultDingTalkClient.Execute
// posts the request's parameters to its address with the access token and reads errcode, errmsg and result from the answer.
using DingTalk.Api.Response;
using Newtonsoft.Json;

namespace DingTalk.Api
{
    public interface IDingTalkRequest<T> where T : DingTalkResponse
    {
        IDictionary<string, string> GetParameters();
    }

    public abstract class DingTalkResponse
    {
        [JsonProperty("errcode")]
        public long ErrCode { get; set; }

        [JsonProperty("errmsg")]
        public string ErrMsg { get; set; }
    }

    public class DefaultDingTalkClient(string serverUrl)
    {
        private static readonly HttpClient Http = new();

        public T Execute<T>(IDingTalkRequest<T> request, string session) where T : DingTalkResponse
        {
            var url = serverUrl + (serverUrl.Contains('?') ? "&" : "?") + "access_token=" + Uri.EscapeDataString(session ?? "");
            using var response = Http.PostAsync(url, new FormUrlEncodedContent(request.GetParameters())).GetAwaiter().GetResult();
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return JsonConvert.DeserializeObject<T>(body);
        }
    }
}

namespace DingTalk.Api.Request
{
    using DingTalk.Api;

    public class OapiV2UserGetbymobileRequest : IDingTalkRequest<OapiV2UserGetbymobileResponse>
    {
        public string Mobile { get; set; }

        public IDictionary<string, string> GetParameters() => new Dictionary<string, string> { ["mobile"] = Mobile ?? "" };
    }

    public class OapiMessageCorpconversationAsyncsendV2Request : IDingTalkRequest<OapiMessageCorpconversationAsyncsendV2Response>
    {
        public long? AgentId { get; set; }

        public string UseridList { get; set; }

        public MsgDomain Msg_ { get; set; }

        public IDictionary<string, string> GetParameters() => new Dictionary<string, string>
        {
            ["agent_id"] = AgentId?.ToString() ?? "",
            ["userid_list"] = UseridList ?? "",
            ["msg"] = JsonConvert.SerializeObject(Msg_, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })
        };

        public class MsgDomain
        {
            [JsonProperty("msgtype")]
            public string Msgtype { get; set; }

            [JsonProperty("action_card")]
            public ActionCardDomain ActionCard { get; set; }
        }

        public class ActionCardDomain
        {
            [JsonProperty("title")]
            public string Title { get; set; }

            [JsonProperty("markdown")]
            public string Markdown { get; set; }

            [JsonProperty("single_title")]
            public string SingleTitle { get; set; }

            [JsonProperty("single_url")]
            public string SingleUrl { get; set; }
        }
    }
}

namespace DingTalk.Api.Response
{
    using DingTalk.Api;

    public class OapiV2UserGetbymobileResponse : DingTalkResponse
    {
        [JsonProperty("result")]
        public UserGetByMobileResponseDomain Result { get; set; }

        public class UserGetByMobileResponseDomain
        {
            [JsonProperty("userid")]
            public string Userid { get; set; }
        }
    }

    public class OapiMessageCorpconversationAsyncsendV2Response : DingTalkResponse
    {
    }
}
