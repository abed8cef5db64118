/*
 * Plain data holder for one DingTalk push: a key, a webhook, a title and content text.
 */
using Newtonsoft.Json;
using Rougamo;

namespace ZenlaTia.Notification.DingTalk.Push
{

    public class DingTalkMessage
    {
        public string Key { get; set; }

        public string Webhook { get; set; }

        public string Title { get; set; }

        public string Content { get; set; }
    }
}
