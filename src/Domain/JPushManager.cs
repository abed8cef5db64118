/*
 * Sends a push notification for a Message through the JPush client to the devices registered under
 * an alias made from the recipient's user id and tenant id. SendMessage first looks up the
 * registration ids for that alias with GetDeviceByAlias. If there is no recipient user id or no
 * device, it returns a BadRequest response and sends nothing. Otherwise it builds one payload
 * covering android, ios and HarmonyOS settings and sends it. Each read of the JPushClient property
 * builds a fresh client from the current JPushOptions, so one SendMessage call creates two
 * clients: one for the lookup and one for the send.
 */
using Furion;
using Furion.DependencyInjection;
using Jiguang.JPush;
using Jiguang.JPush.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ZenlaTia.Notification.Domain
{
    /// <summary>
    /// 极光推送
    /// </summary>
    public class JPushManager : ITransient, IPrivateDependency
    {
        /// <summary>
        /// A new client is built from AppKey and AppSecret on every read, so later option values
        /// are picked up, but no client instance is shared between calls.
        /// </summary>
        public JPushClient JPushClient
        {
            get
            {
                var options = App.GetOptions<JPushOptions>();
                return new JPushClient(options.AppKey, options.AppSecret);
            }
        }

        public virtual async Task<HttpResponse> SendMessage(Message message)
        {
            try
            {
                // The alias needs a user id. Without one, the method stops here with BadRequest
                // before any network call.
                if (!message.ToUserId.HasValue)
                {
                    return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null!, "未找到用户");
                }

                // The alias has the form "userId@tenantId", for example ToUserId 42 and ToTenantId
                // 7 give "42@7". A null tenant becomes an empty string in the interpolation,
                // giving "42@".
                var alias = $"{message.ToUserId}@{message.ToTenantId}";
                var deviceId = await GetDeviceByAlias(alias);
                // An empty registration id array means nothing is bound to the alias, so sending
                // is skipped.
                if (deviceId.Length == 0)
                {
                    return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null!, "未找到接收设备");
                }

                // The message's Type is used as the title and its Title as the alert body, in the
                // notification and in the custom message alike. A null Url becomes an empty "url"
                // extra, so the extra is always present.
                var payload = new PushPayload
                {
                    Platform = new List<string>
                    {
                        "android",
                        "ios"
                    },
                    Audience = new Audience
                    {
                        Alias = new List<string>(){ alias }
                    },
                    Notification = new Jiguang.JPush.Model.Notification
                    {
                        Alert = message.Type ?? string.Empty,
                        Android = new Android
                        {
                            Alert = message.Title ?? string.Empty,
                            Title = message.Type ?? string.Empty,
                            Indent = new Dictionary<string, object> { { "url", "intent:#Intent;action=android.intent.action.MAIN;end" } },
                            Extras = new Dictionary<string, object>
                            {
                                { "url", message.Url ?? string.Empty }
                            },
                        },
                        HmosApp = new HmosApp
                        {
                            Alert = message.Title ?? string.Empty,
                            Title = message.Type ?? string.Empty,
                            BadgeAddNum = 1,
                            Indent = new Dictionary<string, object> { { "url", "intent:#Intent;action=android.intent.action.MAIN;end" } },
                            Extras = new Dictionary<string, object>
                            {
                                { "url", message.Url ?? string.Empty }
                            },
                        },
                        IOS = new IOS
                        {
                            Alert = message.Title ?? string.Empty,
                            Badge = "+1",
                            Extras = new Dictionary<string, object>
                            {
                                { "url", message.Url ?? string.Empty }
                            },
                        }
                    },
                    Message = new Jiguang.JPush.Model.Message
                    {
                        Title = message.Type ?? string.Empty,
                        Content = message.Title ?? string.Empty
                    },
                    Options = new Options
                    {
                        Classification = 1,
                        IsApnsProduction = true,
                        ThirdPartyChannel = new Dictionary<string, object>
                        {
                            { "oppo", new { distribution_type="oppo_mlmw", distribute = "TODO", priority = 16, HCM = "secondary_push", HW = "secondary_fcm_push" } },
                            { "huawei", new {HCM = "secondary_push", HW = "secondary_fcm_push" } },
                            { "xiaomi", new {HCM = "secondary_push", HW = "secondary_fcm_push" } },
                            { "vivo", new {HCM = "secondary_push", HW = "secondary_fcm_push" } },
                            { "meizu", new {HCM = "secondary_push", HW = "secondary_fcm_push" } },
                            { "honor", new { HCM = "secondary_push", HW = "secondary_fcm_push" } },
                            { "asus", new { HCM = "secondary_push", HW = "secondary_fcm_push" } },
                            { "fcm", new { HCM = "secondary_push" } }
                        }
                    }
                };
                // A null result from SendPush is turned into a BadRequest response, so callers
                // always get a non-null HttpResponse.
                return JPushClient.SendPush(payload) ?? new HttpResponse(System.Net.HttpStatusCode.BadRequest, null!, "发送失败");
            }
            catch
            {
                // Any exception in the try block, including one from the alias lookup or from
                // parsing its response, ends up here as a BadRequest instead of propagating.
                return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null!, "发送时服务器错误");
            }
        }

        /// <summary>
        /// Removes the alias binding in JPush. There is no try/catch here, so errors reach the
        /// caller.
        /// </summary>
        public virtual async Task DeleteAlias(string alias)
        {
            await JPushClient.Device.DeleteAliasAsync(alias);
        }

        public virtual async Task<string[]> GetDeviceByAlias(string alias)
        {
            var response = await JPushClient.Device.GetDevicesByAliasAsync(alias);
            // The device lookup response body is parsed as a JSON object, and its
            // "registration_ids" array becomes the returned string array.
            var o = JsonConvert.DeserializeObject<JObject>(response.Content);
            return o["registration_ids"].ToObject<string[]>();
        }
    }
}
