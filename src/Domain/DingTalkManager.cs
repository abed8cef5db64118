/*
 * Delivers reminder messages to DingTalk users through one of three channels: a signed
 * custom-robot webhook, a one-to-one send from an internal-app robot, or corporate
 * work-notification action cards. The overload taking a Message and a DingTalkUserDto checks the
 * recipient and the content first. A recipient flagged as a robot goes to the webhook path.
 * Otherwise it fetches an app access token, resolves the DingTalk user id from the stored id, the
 * phone number or the name, and tries action cards before falling back to the robot send. Failures
 * come back as HttpResponse values, mostly BadRequest with a message, and text carrying the "机联网"
 * marker is answered OK without sending. Endpoints come from configuration with built-in defaults,
 * and each call builds its own SDK or HTTP client.
 */
using AlibabaCloud.OpenApiClient.Models;
using AlibabaCloud.SDK.Dingtalkcontact_1_0;
using AlibabaCloud.SDK.Dingtalkcontact_1_0.Models;
using AlibabaCloud.SDK.Dingtalkoauth2_1_0;
using AlibabaCloud.SDK.Dingtalkoauth2_1_0.Models;
using AlibabaCloud.SDK.Dingtalkrobot_1_0;
using AlibabaCloud.TeaUtil.Models;
using DingTalk.Api;
using DingTalk.Api.Request;
using DingTalk.Api.Response;
using Furion;
using Furion.DependencyInjection;
using Furion.Logging;
using ZenlaTia.Data;
using ZenlaTia.Notification.DingTalk.Push;
using ZenlaTia.Notification.DingTalk.Push.Model;
using ZenlaTia.Notification.Dtos;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Security.Cryptography;
using System.Web;
using DingTalkRequest = DingTalk.Api.Request.OapiMessageCorpconversationAsyncsendV2Request;

namespace ZenlaTia.Notification.Domain
{
    public class DingTalkManager :  ITransient, IPrivateDependency
    {
        /// <summary>
        /// Includes the scheme because it is joined directly to oapi paths; it is read from
        /// configuration on every access, so a changed setting applies to the next call.
        /// </summary>
        private static string OapiUrl => App.Configuration?["Endpoints:DingTalkOapi"] ?? "https://oapi.dingtalk.com";
        /// <summary>
        /// Host only, with no scheme: the SDK Config objects that use it set Protocol to https
        /// separately.
        /// </summary>
        private static string ApiEndpoint => App.Configuration?["Endpoints:DingTalkApi"] ?? "api.dingtalk.com";

        /// <summary>
        /// Checks run in a fixed order and return at the first failure: recipient present, DingTalk
        /// enabled, non-blank content, the marker filter, then the channel's own settings. Any
        /// exception inside is logged and turned into a BadRequest response.
        /// </summary>
        public virtual async Task<HttpResponse> SendMessage(Message message, DingTalkUserDto? dingTalkUserDto, List<DingTalkRequest.ActionCardDomain>? actionCards)
        {
            try
            {
                if (dingTalkUserDto == null)
                {
                    return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, "未找到消息接受者");
                }
                if (!dingTalkUserDto.EnableDingTalk)
                {
                    return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, "公司未启用钉钉提醒，请联系企业管理员");
                }
                // Type is part of the text, so a message with a blank title and content but a set
                // type still counts as having content; the marker is searched in this same
                // combined text.
                var contentData = message.Title + message.Content + message.Type;
                if (string.IsNullOrWhiteSpace(contentData))
                {
                    return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, "无提醒内容");
                }
                if (contentData.Contains("机联网"))
                {
                    return new HttpResponse(System.Net.HttpStatusCode.OK, null, "机联网不提醒");
                }
                // Robot recipients use the signed webhook overload and need no app key, secret,
                // robot code or user id.
                if (dingTalkUserDto.IsRobot)
                {
                    DingTalkMessage dingTalkMessage = new()
                    {
                        Key = dingTalkUserDto.Key,
                        Webhook = dingTalkUserDto.Webhook,
                        Title = message.Title,
                        Content = message.Content,
                    };
                    return await SendMessage(dingTalkMessage);
                }
                else
                {
                    if (string.IsNullOrWhiteSpace(dingTalkUserDto.AppKey) || string.IsNullOrWhiteSpace(dingTalkUserDto.AppSecret))
                    {
                        return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, "未完善钉钉配置信息");
                    }
                    if (string.IsNullOrWhiteSpace(dingTalkUserDto.RobotCode))
                    {
                        return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, "未完善应用机器人信息");
                    }
                    // GetApplicationAccessToken returns an empty string instead of throwing, which
                    // is why a blank token means failure here.
                    string accessToken = GetApplicationAccessToken(dingTalkUserDto.AppKey, dingTalkUserDto.AppSecret);
                    if (string.IsNullOrWhiteSpace(accessToken))
                    {
                        return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, "获取钉钉accessToken失败");
                    }
                    // A stored DingUserId skips the remote lookup; otherwise a phone number is
                    // required, and the recipient name is passed on for the name-search fallback.
                    var userid = dingTalkUserDto.DingUserId;
                    if (string.IsNullOrWhiteSpace(userid))
                    {
                        if (string.IsNullOrWhiteSpace(dingTalkUserDto.PhoneNumber))
                        {
                            return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, "员工手机号未录入，无法找到钉钉id");
                        }
                        userid = GetDingTalkUserId(dingTalkUserDto.PhoneNumber, accessToken, message?.ToName);
                        if (!string.IsNullOrWhiteSpace(userid))//更新储存钉钉ID
                        {
                            // Writes the resolved id into the Property JSON of the user row
                            // through the "master" connection so that later sends take the
                            // stored-id path; this only runs when the lookup found an id.
                            await DbPool.GetByKey("master").Ado.ExecuteNonQueryAsync("UPDATE `user` SET Property=JSON_SET(Property, '$.DingUserId', @dingUserId)  WHERE id=@id", new { dingUserId = userid, id = dingTalkUserDto.UserId });
                        }
                    }
                    if (string.IsNullOrWhiteSpace(userid))
                    {
                        return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, dingTalkUserDto.PhoneNumber + "未找到钉钉id");
                    }
                    // The work-notification path needs a positive agent id and at least one card
                    // with a non-blank title; for example, agent id 0, or cards whose titles are
                    // all blank, go straight to the robot send below.
                    if (dingTalkUserDto.DingAgentId > 0 
                        && 
                        actionCards?.Count(o => !string.IsNullOrWhiteSpace(o.Title)) > 0)
                    {
                        var send = SendMessage_new(userid, accessToken, dingTalkUserDto, actionCards);
                        if (send.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            return send;
                        }
                        else
                        {
                            // The robot one-to-one send is then tried with the same user id and
                            // token, so the recipient still gets a message when the card path
                            // fails.
                            Log.Error($"钉钉提醒发送SendMessage_new失败:{send.GetErrMessage().Item2}  {send.GetErrMessage().Item1}   {send.GetErrMessage().Item3}");
                            return await SendMessage(message, userid, accessToken, dingTalkUserDto.RobotCode);
                        }

                    }
                    // Records the agent id, the count of titled cards and their distinct titles
                    // joined by 、, showing why the action-card path was not taken.
                    Log.Error($"钉钉提醒使用旧方法发送:DingAgentId:{dingTalkUserDto.DingAgentId}；" +
                        $"actionCards:{actionCards?.Count(o => !string.IsNullOrWhiteSpace(o.Title))}；" +
                        $"内容:{string.Join("、", actionCards?.Select(o => o.Title).Where(o => !string.IsNullOrWhiteSpace(o)).Distinct().ToArray() ?? new string[0])}");

                    return await SendMessage(message, userid, accessToken, dingTalkUserDto.RobotCode);
                }
            }
            catch (Exception ex)
            {
                Log.Error("钉钉发送失败:" + ex.Message, ex);
                return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, "钉钉发送失败");
            }
        }
        /// <summary>
        /// Webhook overload: sends a text message that @-mentions everyone, and uses the robot's
        /// keyword both in the body and as the signing secret. Nothing is sent for blank text, text
        /// with the marker, or a missing webhook or key.
        /// </summary>
        public virtual async Task<HttpResponse> SendMessage(DingTalkMessage dingTalkMessage)
        {
            try
            {
                var contentData = dingTalkMessage.Title + dingTalkMessage.Content;
                if (string.IsNullOrWhiteSpace(contentData))
                {
                    return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, "无提醒内容");
                }
                if (contentData.Contains("机联网"))
                {
                    return new HttpResponse(System.Net.HttpStatusCode.OK, null, "机联网不提醒");
                }
                if (dingTalkMessage.Webhook.IsNullOrEmpty())
                {
                    return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, "未找到机器人Webhook");
                }
                if (dingTalkMessage.Key.IsNullOrEmpty())
                {
                    return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, "未找到自定义关键词");
                }
                // Subtracts the Unix epoch, converted to local time, from the local current time
                // and divides by ticks per millisecond; for example, 1.5 seconds after the epoch
                // gives "1500".
                var timestamp = ((DateTime.Now.Ticks - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1)).Ticks) / TimeSpan.TicksPerMillisecond).ToString();
                // The string to sign is the timestamp, a newline and the key, and the key is also
                // the HMAC secret.
                string sign = EncryptWithSHA256(timestamp + '\n' + dingTalkMessage.Key, dingTalkMessage.Key);
                // The parameters are appended with &, so the stored webhook must already contain a
                // query string.
                Uri uri = new Uri($"{dingTalkMessage.Webhook}&timestamp={timestamp}&sign={sign}");
                // The title and the content are joined by CRLF, and the text "，点击查看详情" is removed
                // from the content.
                string body = JsonConvert.SerializeObject(new
                {
                    msgtype = "text",
                    keyword = dingTalkMessage.Key,
                    text = new
                    {
                        content = $"{dingTalkMessage.Title}" + "\r\n" + $"{dingTalkMessage.Content?.Replace("，点击查看详情", "")}" + "\r\n"
                    },
                    at = new
                    {
                        atMobiles = new string[] { },
                        isAtAll = true
                    }
                });
                // A new HttpClient is created and disposed for each send.
                using (HttpClient client = new HttpClient())
                {
                    StringContent content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
                    HttpResponseMessage response = await client.PostAsync(uri, content);
                    // Only the HTTP status is checked and the response body is not read; a
                    // non-success status is passed back as the response status.
                    if (!response.IsSuccessStatusCode)
                    {
                        return new HttpResponse(response.StatusCode, null, $" {response.StatusCode}");
                    }
                    return new HttpResponse(System.Net.HttpStatusCode.OK, null, "success");
                }

            }
            catch (Exception ex)
            {
                Log.Error("钉钉发送失败：" + ex.Message, ex);
                return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, "发送时服务器错误");
            }
        }
        /// <summary>
        /// Robot one-to-one overload: sends to a single user id through the app robot named by
        /// robotCode, with the app access token carried in the request header.
        /// </summary>
        public virtual async Task<HttpResponse> SendMessage(Message message, string userId, string accessToken, string? robotCode)
        {
            var client = CreateRobotClient();
            var batchSendOTOHeaders = new AlibabaCloud.SDK.Dingtalkrobot_1_0.Models.BatchSendOTOHeaders
            {
                XAcsDingtalkAccessToken = accessToken
            };
            // The title is preferred and a blank title falls back to the type; later, a blank
            // content falls back to this same value.
            var contentData = !string.IsNullOrWhiteSpace(message.Title) ? message.Title : message.Type;
            if (string.IsNullOrWhiteSpace(contentData))
            {
                return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, "无提醒内容");
            }
            // Here the marker filter applies only to tenant 1 and only to the type, unlike the
            // combined-text check in the other overloads.
            if (message.TenantId == 1)
            {
                if (message.Type?.Contains("机联网") == true)
                {
                    return new HttpResponse(System.Net.HttpStatusCode.OK, null, "机联网不提醒");
                }
            }
            // An exact match on this type returns OK without sending.
            if (message.Type == "每日事务提醒(其他人员)")
            {
                return new HttpResponse(System.Net.HttpStatusCode.OK, null, "每日事务提醒他人任务不提醒");
            }
            var remind = !string.IsNullOrWhiteSpace(message.Content) ? message.Content : contentData;
            // The base URL comes from BaseOptions, with a fixed fallback when it is not set.
            var url = Furion.App.GetOptions<BaseOptions>()?.Url;
            if (string.IsNullOrWhiteSpace(url))
            {
                url = "https://www.portal.example";
            }
            // Tenant id precedence is FromTenantId, then ToTenantId, then TenantId; message.Id
            // goes in the data parameter.
            var openUrl = $"{url}/dist/index.html#/remindMessage?ddTenantId={(message.FromTenantId ?? message.ToTenantId ?? message.TenantId)}&data={message.Id}";
            // Starts as a plain sampleText message whose content is the heading followed by the
            // reminder text.
            var batchSendOTORequest = new AlibabaCloud.SDK.Dingtalkrobot_1_0.Models.BatchSendOTORequest
            {
                MsgParam = JsonConvert.SerializeObject(new { content = $"{contentData} \r\n " + $"{remind}" }),
                MsgKey = "sampleText",
                RobotCode = robotCode,
                UserIds = new List<string>() { userId }
            };
            // openUrl comes from a non-empty interpolated string, so this branch always runs, and
            // the message goes out as a sampleActionCard with one button that opens openUrl.
            if (!string.IsNullOrWhiteSpace(openUrl))
            {
                batchSendOTORequest.MsgKey = "sampleActionCard";
                // Blank and repeated parts are dropped; for example, type "T", a blank title and
                // content "X" give contentData "T", parts [T, T, X] reduced to [T, X], and text "T
                // \n  X".
                var listContent = new List<string>() { message.Type, contentData, remind }.Where(o => !string.IsNullOrWhiteSpace(o)).Distinct().ToArray();
                batchSendOTORequest.MsgParam = JsonConvert.SerializeObject(new { title = contentData, text = string.Join("  \n  ", listContent).Replace("，点击查看详情", ""), btnTxt = "查看详情", btnJsonList = openUrl });
            }
            try
            {
                // Only an exception counts as failure; the SDK response is not inspected.
                await client.BatchSendOTOWithOptionsAsync(batchSendOTORequest, batchSendOTOHeaders, new RuntimeOptions());
                return new HttpResponse(System.Net.HttpStatusCode.OK, null, "Message send successfully");
            }
            catch (Exception ex)
            {
                Log.Error("钉钉发送失败：" + ex.Message, ex);
                return new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, "钉钉信息发送失败");
            }
        }
        /// <summary>
        /// Sends each action card as its own corporate work notification to the one user, under the
        /// recipient's agent id, using the synchronous oapi client.
        /// </summary>
        public virtual HttpResponse SendMessage_new(string userId, string accessToken, DingTalkUserDto dingTalkUserDto, List<DingTalkRequest.ActionCardDomain>? actionCards)
        {
            // Starts as a failure, so a null or empty card list returns BadRequest.
            var res = new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, "钉钉信息发送失败:");
            try
            {
                if (actionCards != null)
                {
                    foreach (var actionCard in actionCards)
                    {
                        DefaultDingTalkClient client = new DefaultDingTalkClient(OapiUrl + "/topapi/message/corpconversation/asyncsend_v2");
                        DingTalkRequest.MsgDomain msg = new DingTalkRequest.MsgDomain();
                        msg.Msgtype = "action_card";
                        msg.ActionCard = actionCard;
                        OapiMessageCorpconversationAsyncsendV2Request req = new OapiMessageCorpconversationAsyncsendV2Request();
                        req.AgentId = dingTalkUserDto.DingAgentId;
                        req.UseridList = userId;
                        req.Msg_ = msg;
                        var rsp = client.Execute(req, accessToken);
                        // Once any card returns "ok", the result becomes OK and stays OK for the
                        // remaining cards; before that, each failure replaces the message with
                        // that card's error code and text.
                        if (rsp.ErrMsg != "ok" && res.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            res = new HttpResponse(System.Net.HttpStatusCode.BadRequest, null, "钉钉信息发送失败:" + rsp.ErrCode + rsp.ErrMsg);
                        }
                        else
                        {
                            res = new HttpResponse(System.Net.HttpStatusCode.OK, null, "Message send successfully");
                        }
                    }
                }
            }
            catch
            {

            }
            return res;
        }
        /// <summary>
        /// Returns the Base64 HMAC-SHA256 of data keyed by secret, URL-encoded so it can be
        /// appended as the sign query parameter; a null secret is treated as empty.
        /// </summary>
        private static string EncryptWithSHA256(string data, string secret)
        {
            secret = secret ?? "";
            System.Text.Encoding encoding = System.Text.Encoding.UTF8;
            byte[] keyBytes = encoding.GetBytes(secret);
            byte[] textBytes = encoding.GetBytes(data);
            using (HMACSHA256 hmacsha = new HMACSHA256(keyBytes))
            {
                return HttpUtility.UrlEncode(System.Convert.ToBase64String(hmacsha.ComputeHash(textBytes)), System.Text.Encoding.UTF8);
            }

        }
        /// <summary>
        /// 获取应用token
        /// </summary>
        /// <param name="appKey"></param>
        /// <param name="appSecret"></param>
        /// <returns></returns>
        public string GetApplicationAccessToken(string appKey, string appSecret)
        {
            // Exchanges the app key and secret for an application access token through the OAuth2
            // SDK client.
            var client = CreateClient();
            var accessTokenRequest = new GetAccessTokenRequest
            {
                AppKey = appKey,
                AppSecret = appSecret
            };
            try
            {
                var response = client.GetAccessToken(accessTokenRequest);
                return response.Body.AccessToken;
            }
            catch (Exception)
            {
                // Any failure, including a response without a body, gives an empty string, which
                // callers check for as blank.
                return "";
            }
        }
        /// <summary>
        /// 通过手机号获取钉钉id
        /// </summary>
        /// <param name="phoneNumber">手机号</param>
        /// <param name="accessToken">token</param>
        /// <returns></returns>
        public string GetDingTalkUserId(string phoneNumber, string accessToken, string? name = null)
        {
            // First tries the exact phone-number lookup on the oapi endpoint.
            try
            {
                DefaultDingTalkClient client = new DefaultDingTalkClient(OapiUrl + "/topapi/v2/user/getbymobile");
                OapiV2UserGetbymobileRequest req = new OapiV2UserGetbymobileRequest();
                req.Mobile = phoneNumber;
                OapiV2UserGetbymobileResponse rsp = client.Execute(req, accessToken);
                // A found id is returned directly; when no name is given there is nothing to
                // search by, so the blank result is returned as is.
                if (!string.IsNullOrWhiteSpace(rsp.Result?.Userid))
                {
                    return rsp.Result?.Userid;
                }
                if (string.IsNullOrWhiteSpace(name))
                {
                    return rsp.Result?.Userid;
                }
                // This point is reached only when the phone lookup found no id and a name is
                // available for the search below.
                if (!string.IsNullOrWhiteSpace(phoneNumber))
                {
                    Log.Error($"姓名：{name}；手机号：{phoneNumber}获取钉钉ID失败：{rsp.Result?.Userid}");
                }
            }
            catch (Exception ex)
            {
                // An exception in the phone lookup also falls through to the name search.
                Log.Error("钉钉getbymobile失败" + ex.Message, ex);
            }
            try
            {
                var config = new Config
                {
                    Protocol = "https",
                    RegionId = "central",
                    Endpoint = ApiEndpoint
                };
                var client = new AlibabaCloud.SDK.Dingtalkcontact_1_0.Client(config);
                var searchUserHeaders = new SearchUserHeaders()
                {
                    XAcsDingtalkAccessToken = accessToken
                };
                // Exact-match search on the name, taking the first page of up to 10 results.
                var searchUserRequest = new SearchUserRequest
                {
                    QueryWord = name,
                    Offset = 0,
                    Size = 10,
                    FullMatchField = 1
                };
                // Returns an id only when exactly one non-blank id comes back; zero matches, or
                // several such as two staff with the same name, give null.
                return
                    client.SearchUserWithOptions(searchUserRequest, searchUserHeaders, new RuntimeOptions())
                    ?.Body?.List?.Where(o => !string.IsNullOrWhiteSpace(o)).ToList() is { Count: 1 } userIds ? userIds[0] : null;//同名多人时无法确定是谁
            }
            catch (Exception ex)
            {
                Log.Error("钉钉get失败" + ex.Message, ex);
            }
            return null;
        }

        /// <summary>
        /// Builds a new OAuth2 client for the configured API host over HTTPS on every call.
        /// </summary>
        public static AlibabaCloud.SDK.Dingtalkoauth2_1_0.Client CreateClient()
        {
            Config config = new Config();
            config.Protocol = "https";
            config.RegionId = "central";
            config.Endpoint = ApiEndpoint;
            return new AlibabaCloud.SDK.Dingtalkoauth2_1_0.Client(config);
        }

        /// <summary>
        /// Same settings as CreateClient, but for the robot SDK used by the one-to-one send.
        /// </summary>
        public static AlibabaCloud.SDK.Dingtalkrobot_1_0.Client CreateRobotClient()
        {
            AlibabaCloud.OpenApiClient.Models.Config config = new AlibabaCloud.OpenApiClient.Models.Config();
            config.Protocol = "https";
            config.RegionId = "central";
            config.Endpoint = ApiEndpoint;
            return new AlibabaCloud.SDK.Dingtalkrobot_1_0.Client(config);
        }




    }
}
