// The caller's part: what the back end's app services and jobs do with the notification library.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZenlaTia.Data;
using ZenlaTia.Notification;
using ZenlaTia.Notification.DingTalk.Push;
using ZenlaTia.Notification.Domain;

// appsettings.json is read from the output folder. It must contain ConnectionStrings with a
// Default entry, plus the Mobile and Robot:Webhook/Key values used below.
var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
var services = NotificationModule.Build(configuration);
var messages = services.GetRequiredService<IMessageManager>();

// The timestamp, to the second, gives this run's title, so the lookup by title below picks out the
// row this run created.
var title = $"询价提醒 {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
await messages.HandleRawMessageAsync(new RawMessage { FromTenantId = 7, ToTenantId = 5, ToUserId = 3, Type = "询价提醒", Title = title, Content = "甲厂发出了询价，请及时报价" });
// The queued row is read straight from the Default database by its title, taking the first match,
// and its Id drives the calls that follow.
var queued = await DbPool.GetByKey("Default").Select<Message>().Where(o => o.Title == title).FirstAsync();
Console.WriteLine($"HandleRawMessageAsync: queued message {queued.Id} \"{queued.Title}\" for tenant {queued.ToTenantId}");

var stored = await messages.GetMessageAsync(queued.Id, 5);
Console.WriteLine($"GetMessageAsync: tenant {stored.TenantId} holds \"{stored.Title}\" ({stored.Content})");

// This records a fully successful send. The lines after it read the message back for tenant 5 and
// check whether a scheduled entry for it still exists.
await messages.SetSendResultAsync(queued, new MessageSendResult { Success = true, AppErrCode = 200, DingErrCode = 200 });
stored = await messages.GetMessageAsync(queued.Id, 5);
Console.WriteLine($"SetSendResultAsync: Success={stored.Success} APPSuccess={stored.APPSuccess} DingSuccess={stored.DingSuccess}, still queued: {await messages.GetScheduledMessageAsync(queued.Id) != null}");

// The phone number comes from the Mobile key in configuration.
var sms = await services.GetRequiredService<ISMSSendManager>().SendCode(configuration["Mobile"], SignNameEnum.模来模往, SendService.启瑞云);
Console.WriteLine($"SendCode: {sms.SendService} to {sms.PhoneNumbers}: Success={sms.Success} \"{sms.Message}\" ({sms.SendMessage})");

// The group robot is addressed by the configured webhook and key, and it is sent the content of
// the message read back above.
var ding = await services.GetRequiredService<DingTalkManager>().SendMessage(new DingTalkMessage { Webhook = configuration["Robot:Webhook"], Key = configuration["Robot:Key"], Title = title, Content = stored.Content });
Console.WriteLine($"DingTalk group robot: {(int)ding.StatusCode} {ding.Content}");
