// Stand-in for the outside servers that can't be had here: the FeiGe, QiRui and Aliyun SMS gateways, DingTalk (app token,
// directory, contact search, app robot, work notice, group robot webhook) and JPush (devices, aliases, push). It keeps what
// it accepts in an outbox (GET /outbox) and answers from its input, making the checks that the real services make.
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIn;

public record OutboxEntry(string Service, string Path, string To, string Text, string Extra = null);

public static class StandInServer
{
    public static ConcurrentQueue<OutboxEntry> Outbox { get; } = new();

    private static readonly JsonSerializerOptions Plain = new();
    private static readonly Regex Mobile = new(@"^1[3-9]\d{9}$");
    private static readonly ConcurrentDictionary<string, string> Tokens = new();
    private static readonly ConcurrentDictionary<string, (string Name, string Mobile)> Directory = new();
    private static readonly ConcurrentDictionary<string, string> DeviceAliases = new();

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var app = builder.Build();
        var settings = app.Configuration;

        app.MapGet("/outbox", () => Outbox.ToArray());

        // FeiGe SMS
        foreach (var path in new[] { "/sms/send", "/sms/template", "/sms/variable", "/SmsService/Inter", "/SmsService/Voice", "/voiceotp/send" })
        {
            app.MapPost(path, async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                string text = path == "/voiceotp/send" ? form["Code"] : form["Content"], mobile = form["Mobile"];
                if (string.IsNullOrEmpty(form["apikey"]) || string.IsNullOrEmpty(form["secret"]))
                    return Json(new { code = 1, msg = "登录授权有误" });
                if (string.IsNullOrEmpty(mobile) || string.IsNullOrEmpty(text))
                    return Json(new { code = 10001, msg = "参数为空" });
                var numbers = mobile.Split(',');
                if (numbers.Any(o => path == "/SmsService/Inter" ? !Regex.IsMatch(o, @"^\+?\d{6,15}$") : !Mobile.IsMatch(o)))
                    return Json(new { code = 10002, msg = "参数有误" });
                foreach (var number in numbers)
                    Outbox.Enqueue(new OutboxEntry("FeiGe", path, number, text, form["template_id"]));
                return Json(new { code = 0, msg = "短信请求发送成功", msg_no = Guid.NewGuid().ToString("N"), count = numbers.Length * Segments(text) });
            });
        }

        // QiRui SMS
        app.MapGet("/mt", (string un, string pw, string da, string sm) =>
        {
            int r = string.IsNullOrEmpty(un) || string.IsNullOrEmpty(pw) ? 9101
                : !Mobile.IsMatch(da ?? "") ? 9013
                : string.IsNullOrEmpty(sm) ? 9012
                : !Regex.IsMatch(sm, "【.+?】") ? 9027 : 0;
            if (r != 0)
                return Json(new { success = false, r });
            Outbox.Enqueue(new OutboxEntry("QiRui", "/mt", da, sm));
            return Json(new { success = true, id = Guid.NewGuid().ToString("N"), r });
        });

        // Aliyun SMS
        app.MapPost("/", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var requestId = Guid.NewGuid().ToString();
            // Only Action and AccessKeyId are checked here, unlike Aliyun, which also rejects an
            // unknown key and verifies the request's Signature.
            if (form["Action"] != "SendSms" || string.IsNullOrEmpty(form["AccessKeyId"]))
                return Json(new { Code = "InvalidAccessKeyId.NotFound", Message = "Specified access key is not found.", RequestId = requestId }, 404);
            var numbers = form["PhoneNumbers"].ToString().Split(',');
            if (numbers.Any(o => !Mobile.IsMatch(o)))
                return Json(new { Code = "isv.MOBILE_NUMBER_ILLEGAL", Message = "非法手机号", RequestId = requestId });
            if (string.IsNullOrEmpty(form["TemplateCode"]))
                return Json(new { Code = "isv.SMS_TEMPLATE_ILLEGAL", Message = "模板不合法", RequestId = requestId });
            foreach (var number in numbers)
                Outbox.Enqueue(new OutboxEntry("Aliyun", "SendSms", number, form["TemplateParam"], $"{form["SignName"]}|{form["TemplateCode"]}"));
            return Json(new { Code = "OK", Message = "OK", BizId = Guid.NewGuid().ToString("N"), RequestId = requestId });
        });

        // DingTalk
        app.MapPost("/v1.0/oauth2/accessToken", async (HttpRequest request) =>
        {
            var body = await Body(request);
            string appKey = (string)body["appKey"], appSecret = (string)body["appSecret"];
            if (string.IsNullOrEmpty(appKey) || string.IsNullOrEmpty(appSecret))
                return Json(new { code = "invalidClientIdOrSecret", message = "无效的clientId或者clientSecret" }, 400);
            // Any non-empty appKey and appSecret get a token here, and tokens never expire.
            // DingTalk differs: it checks the pair against a registered app and rejects a token
            // once expireIn seconds have passed.
            var token = Guid.NewGuid().ToString("N");
            Tokens[token] = appKey;
            return Json(new { accessToken = token, expireIn = 7200 });
        });
        app.MapPost("/topapi/v2/user/create", async (HttpRequest request, string access_token) =>
        {
            var form = await request.ReadFormAsync();
            if (!Tokens.ContainsKey(access_token ?? ""))
                return Json(new { errcode = 40014, errmsg = "不合法的access_token" });
            Directory[form["userid"]] = (form["name"], form["mobile"]);
            return Json(new { errcode = 0, errmsg = "ok", result = new { userid = form["userid"].ToString() } });
        });
        app.MapPost("/topapi/v2/user/getbymobile", async (HttpRequest request, string access_token) =>
        {
            var form = await request.ReadFormAsync();
            if (!Tokens.ContainsKey(access_token ?? ""))
                return Json(new { errcode = 40014, errmsg = "不合法的access_token" });
            var found = Directory.FirstOrDefault(o => o.Value.Mobile == form["mobile"]);
            return found.Key == null
                ? Json(new { errcode = 60121, errmsg = "找不到该用户" })
                : Json(new { errcode = 0, errmsg = "ok", result = new { userid = found.Key } });
        });
        app.MapPost("/v1.0/contact/users/search", async (HttpRequest request) =>
        {
            if (!Tokens.ContainsKey(request.Headers["x-acs-dingtalk-access-token"].ToString()))
                return Json(new { code = "InvalidAuthentication", message = "不合法的access_token" }, 401);
            var body = await Body(request);
            var list = Directory.Where(o => o.Value.Name == (string)body["queryWord"]).Select(o => o.Key).ToList();
            return Json(new { hasMore = false, totalCount = list.Count, list });
        });
        app.MapPost("/v1.0/robot/oToMessages/batchSend", async (HttpRequest request) =>
        {
            if (!Tokens.ContainsKey(request.Headers["x-acs-dingtalk-access-token"].ToString()))
                return Json(new { code = "InvalidAuthentication", message = "不合法的access_token" }, 401);
            var body = await Body(request);
            if (string.IsNullOrEmpty((string)body["robotCode"]))
                return Json(new { code = "invalidParameter.robotCode.empty", message = "robotCode不能为空" }, 400);
            var userIds = body["userIds"]?.AsArray().Select(o => (string)o).ToList() ?? new List<string>();
            foreach (var userId in userIds.Where(Directory.ContainsKey))
                Outbox.Enqueue(new OutboxEntry("DingTalk", "batchSend", userId, (string)body["msgParam"], (string)body["msgKey"]));
            return Json(new { processQueryKey = Guid.NewGuid().ToString("N"), invalidStaffIdList = userIds.Where(o => !Directory.ContainsKey(o)).ToList() });
        });
        app.MapPost("/topapi/message/corpconversation/asyncsend_v2", async (HttpRequest request, string access_token) =>
        {
            var form = await request.ReadFormAsync();
            if (!Tokens.ContainsKey(access_token ?? ""))
                return Json(new { errcode = 40014, errmsg = "不合法的access_token" });
            if (!long.TryParse(form["agent_id"], out _))
                return Json(new { errcode = 40056, errmsg = "不合法的agentid" });
            var card = JsonNode.Parse(string.IsNullOrEmpty(form["msg"]) ? "{}" : form["msg"].ToString())?["action_card"];
            // Only an action_card message is taken, and any other is rejected with 40035. DingTalk
            // work notices also send text, markdown, link and other message types.
            if (string.IsNullOrEmpty((string)card?["title"]) || string.IsNullOrEmpty((string)card?["markdown"]))
                return Json(new { errcode = 40035, errmsg = "缺少参数 action_card" });
            foreach (var userId in form["userid_list"].ToString().Split(','))
                Outbox.Enqueue(new OutboxEntry("DingTalk", "asyncsend_v2", userId, (string)card["markdown"], (string)card["title"]));
            return Json(new { errcode = 0, errmsg = "ok", task_id = Random.Shared.NextInt64(1, long.MaxValue) });
        });
        app.MapPost("/robot/send", async (HttpRequest request, string access_token, long? timestamp, string sign) =>
        {
            var secret = settings[$"DingTalk:Robots:{access_token}"];
            if (secret == null)
                return Json(new { errcode = 300001, errmsg = "token is not exist" }, 400);
            var expected = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes($"{timestamp}\n{secret}")));
            if (timestamp == null || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - timestamp.Value) > 3_600_000 || sign != expected)
                return Json(new { errcode = 310000, errmsg = "sign not match" }, 400);
            // Only a text message is taken, unlike a DingTalk group robot, which also sends
            // markdown, link, actionCard and feedCard messages.
            var text = (string)(await Body(request))["text"]?["content"];
            if (string.IsNullOrWhiteSpace(text))
                return Json(new { errcode = 40035, errmsg = "缺少参数 text" }, 400);
            Outbox.Enqueue(new OutboxEntry("DingTalk", "robot", access_token, text));
            return Json(new { errcode = 0, errmsg = "ok" });
        });

        // JPush
        app.MapPost("/v3/devices/{registrationId}", async (HttpRequest request, string registrationId) =>
        {
            // The device and alias routes here ask for no Authorization header, unlike JPush,
            // whose device API needs the same Basic credentials as push.
            DeviceAliases[registrationId] = (string)(await Body(request))["alias"];
            return Results.Ok();
        });
        app.MapGet("/v3/aliases/{alias}", (string alias) =>
            Json(new { registration_ids = DeviceAliases.Where(o => o.Value == alias).Select(o => o.Key).ToArray() }));
        app.MapDelete("/v3/aliases/{alias}", (string alias) =>
        {
            foreach (var device in DeviceAliases.Where(o => o.Value == alias).ToList())
                DeviceAliases.TryRemove(device.Key, out _);
            return Results.Ok();
        });
        app.MapPost("/v3/push", async (HttpRequest request) =>
        {
            var app64 = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{settings["JPush:AppKey"]}:{settings["JPush:MasterSecret"]}"));
            if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var auth) || auth.Scheme != "Basic" || auth.Parameter != app64)
                return Json(new { error = new { code = 1004, message = "Authen failed" } }, 401);
            var payload = await Body(request);
            // Only an alias audience is resolved to devices. JPush also targets all devices, tags
            // and registration ids, which this stub doesn't resolve.
            var aliases = payload["audience"]?["alias"]?.AsArray().Select(o => (string)o).ToList() ?? new List<string>();
            var devices = DeviceAliases.Where(o => aliases.Contains(o.Value)).Select(o => o.Key).ToList();
            if (devices.Count == 0)
                return Json(new { error = new { code = 1011, message = "cannot find user by this audience" } }, 400);
            var android = payload["notification"]?["android"];
            foreach (var device in devices)
                Outbox.Enqueue(new OutboxEntry("JPush", "push", device, (string)android?["alert"], (string)android?["extras"]?["url"]));
            return Json(new { sendno = "0", msg_id = Random.Shared.NextInt64(1, long.MaxValue).ToString() });
        });
        return app;
    }

    private static IResult Json(object value, int statusCode = 200) => Results.Json(value, Plain, statusCode: statusCode);

    private static async Task<JsonNode> Body(HttpRequest request) => await JsonNode.ParseAsync(request.Body) ?? new JsonObject();

    private static int Segments(string text) => text.Length <= 70 ? 1 : (int)Math.Ceiling(text.Length / 67.0);
}
