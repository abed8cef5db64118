/*
 * Sends SMS and voice messages through a configured HTTP endpoint and turns the JSON reply into
 * fields on the caller's SMSSendParams. SendSMS picks the template or plain send method. Each send
 * method looks up credentials with MySMSSetting, builds a form-encoded string and hands it to
 * PushToWeb. PushToWeb posts it and returns the raw reply, or a serialized SendSmsResponse with
 * Code 1 if the request fails. The nested classes describe the send reply and delivery-report
 * data, and the Unix-stamp helpers convert send and report times.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Web;
using Newtonsoft.Json;

namespace ZenlaTia.Notification
{
    public static class FeiGeSMSClient
    {
        /// <summary>
        /// Read on every access, so a configuration change takes effect on the next send; the
        /// literal is used only when the "Endpoints:FeiGe" key is absent or configuration is null.
        /// </summary>
        private static string apiurl => Furion.App.Configuration?["Endpoints:FeiGe"] ?? "https://api.4321.sh";

        /// <summary>
        /// Fills in and returns the same request object rather than a new one; exceptions are
        /// recorded on it instead of being thrown.
        /// </summary>
        public static SMSSendParams SendSMS(SMSSendParams request)
        {
            try
            {
                string json;
                // A non-blank TemplateCode selects the template endpoint; null, empty or
                // whitespace falls through to the plain send.
                if (!string.IsNullOrWhiteSpace(request.TemplateCode))//短信模板方式
                {
                    json = SendTemplateSms(request);
                }
                else//短信变量方式
                {
                    json = SendSms(request);
                }


                // A JSON "null" body deserializes to null, so a default response is used to keep
                // the lines below from throwing.
                var model = JsonConvert.DeserializeObject<SendSmsResponse>(json) ?? new SendSmsResponse();

                // SendCode receives the text description of the code, not the number itself.
                request.SendCode = model.GetCodeStr();
                // Only code 0 counts as success, so the Code 1 reply that PushToWeb makes on a
                // network failure is recorded as a failure.
                request.Success = model.Code == 0;
                request.SendBizId = model.msg_no;
                request.FeeAllCount = model.Count;
                request.SendReturn = json;
            }
            catch (Tea.TeaException error)
            {
                request.SendCode = error?.Code;
                request.SendMessage = error.Message;
            }
            catch (Exception error)
            {
                request.SendCode = "Exception错误";
                request.SendMessage = error.Message;
            }
            return request;
        }

        public static string SendSms(SMSSendParams paramInfo)
        {
            // The credential set is chosen by category, marketing or notification, from
            // IsMarketing.
            SMSOption smsOption = MySMSSetting.GetSMSOption(SendService.飞鸽传书, null, paramInfo.IsMarketing ? "营销短信" : "通知短信");
            // The 【SignName】 prefix is removed from the message because the signature goes
            // separately as sign_id; only Content is URL-encoded, and the other values are
            // inserted as they are.
            string parameter = $"apikey={smsOption.AppKey}&secret={smsOption.AppSecret}&Content={HttpUtility.UrlEncode(paramInfo.Message.Replace($"【{paramInfo.SignName}】", ""))}&Mobile={paramInfo.PhoneNumbers}&sign_id={MySMSSetting.GetSignId_FeiGe(paramInfo.SignName)}";
            if (paramInfo.SendTime.HasValue)
            {
                // Scheduled sends add send_time as Unix seconds from ToUnixStamp.
                parameter = $"{parameter}&send_time={ToUnixStamp(paramInfo.SendTime.Value)}";
            }

            string url = apiurl + "/sms/send";

            try
            {
                // The secret is masked before logging; the empty check is needed because
                // string.Replace throws on an empty old value. Any logging failure is swallowed so
                // it cannot stop the send.
                Furion.Logging.Log.Error("短信发送(" + (paramInfo.IsMarketing ? "营销短信" : "通知短信") + ")：" + (string.IsNullOrEmpty(smsOption.AppSecret) ? parameter : parameter.Replace(smsOption.AppSecret, "******")));
            }
            catch
            {
            }

            return PushToWeb(url, parameter, Encoding.UTF8);
        }

        public static string SendTemplateSms(SMSSendParams paramInfo)
        {
            SMSOption smsOption = MySMSSetting.GetSMSOption(SendService.飞鸽传书, null, paramInfo.IsMarketing ? "营销短信" : "通知短信");
            // Same fields as SendSms plus template_id, sent to the template path.
            string parameter = $"apikey={smsOption.AppKey}&secret={smsOption.AppSecret}&Mobile={paramInfo.PhoneNumbers}&sign_id={MySMSSetting.GetSignId_FeiGe(paramInfo.SignName)}&template_id={paramInfo.TemplateCode}&Content={HttpUtility.UrlEncode(paramInfo.Message.Replace($"【{paramInfo.SignName}】", ""))}";
            if (paramInfo.SendTime.HasValue)
            {
                parameter = $"{parameter}&send_time={ToUnixStamp(paramInfo.SendTime.Value)}";
            }
            var url = apiurl + "/sms/template";
            return PushToWeb(url, parameter, Encoding.UTF8);
        }

        public static string SendGXSms(SMSSendParams paramInfo)
        {
            SMSOption smsOption = MySMSSetting.GetSMSOption(SendService.飞鸽传书, null, paramInfo.IsMarketing ? "营销短信" : "通知短信");
            string parameter = $"apikey={smsOption.AppKey}&secret={smsOption.AppSecret}&Content={HttpUtility.UrlEncode(paramInfo.Message.Replace($"【{paramInfo.SignName}】", ""))}&Mobile={paramInfo.PhoneNumbers}&sign_id={MySMSSetting.GetSignId_FeiGe(paramInfo.SignName)}";
            if (paramInfo.SendTime.HasValue)
            {
                parameter = $"{parameter}&send_time={ToUnixStamp(paramInfo.SendTime.Value)}";
            }
            string url = apiurl + "/sms/variable";

            return PushToWeb(url, parameter, Encoding.UTF8);
        }

        public static string SendInterSms(SMSSendParams paramInfo)
        {
            // International sends always use the "国际短信" credentials whatever IsMarketing is, and
            // take no send_time.
            SMSOption smsOption = MySMSSetting.GetSMSOption(SendService.飞鸽传书, null, "国际短信");

            string parameter = $"apikey={smsOption.AppKey}&secret={smsOption.AppSecret}&Content={HttpUtility.UrlEncode(paramInfo.Message.Replace($"【{paramInfo.SignName}】", ""))}&Mobile={paramInfo.PhoneNumbers}&sign_id={MySMSSetting.GetSignId_FeiGe(paramInfo.SignName)}&template_id={paramInfo.TemplateCode}";
            return PushToWeb(apiurl + "/SmsService/Inter", parameter, Encoding.UTF8);
        }

        public static string SendVoiceSms(SMSSendParams paramInfo)
        {
            SMSOption smsOption = MySMSSetting.GetSMSOption(SendService.飞鸽传书, null, "语音通知");
            string parameter = $"apikey={smsOption.AppKey}&secret={smsOption.AppSecret}&Content={HttpUtility.UrlEncode(paramInfo.Message.Replace($"【{paramInfo.SignName}】", ""))}&Mobile={paramInfo.PhoneNumbers}&sign_id={MySMSSetting.GetSignId_FeiGe(paramInfo.SignName)}";
            return PushToWeb(apiurl + "/SmsService/Voice", parameter, Encoding.UTF8);
        }

        public static string SendVoiceTpSms(SMSSendParams paramInfo)
        {
            SMSOption smsOption = MySMSSetting.GetSMSOption(SendService.飞鸽传书, null, "语音验证码");
            // The voice code request sends only the SMSCode and the numbers, with no content or
            // signature.
            string parameter = $"apikey={smsOption.AppKey}&secret={smsOption.AppSecret}&Code={paramInfo.SMSCode}&Mobile={paramInfo.PhoneNumbers}";
            return PushToWeb(apiurl + "/voiceotp/send", parameter, Encoding.UTF8);
        }

        /// <summary>
        /// Posts data as a form body and returns the reply read with the same encoding; any
        /// exception, including an HTTP error status, becomes a serialized SendSmsResponse with
        /// Code 1.
        /// </summary>
        public static string PushToWeb(string weburl, string data, Encoding encode)
        {
            try
            {
                byte[] byteArray = encode.GetBytes(data); //转化
                System.Net.HttpWebRequest webReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(new Uri(weburl));
                webReq.Method = "POST";
                webReq.ContentType = "application/x-www-form-urlencoded";
                // ContentLength is the byte count after encoding, not the character count, so it
                // matches what is written to the stream.
                webReq.ContentLength = byteArray.Length;
                //创建输入流
                System.IO.Stream newStream = webReq.GetRequestStream();
                newStream.Write(byteArray, 0, byteArray.Length);//写入参数
                newStream.Close();
                System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)webReq.GetResponse();
                System.IO.StreamReader sr = new System.IO.StreamReader(response.GetResponseStream(), encode);
                var result = sr.ReadToEnd();
                sr.Close();
                response.Close();
                return result;
            }
            catch (Exception)
            {
                return JsonConvert.SerializeObject(new SendSmsResponse() { Code = 1 });
            }
        }

        #region 状态报告,上行
        /// <summary>
        /// 时间戳
        /// </summary>
        /// <param name="serverTime"></param>
        /// <returns></returns>
        public static string ToUnixStamp(DateTime serverTime)
        {
            // Subtracts the epoch expressed in the machine's local time, and Convert.ToInt64
            // rounds the seconds, e.g. 90.6 seconds after it gives "91".
            return Convert.ToInt64((serverTime - TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1))).TotalSeconds).ToString();
        }

        public static DateTime? FromUnixStamp(long? unixStamp)
        {
            if (unixStamp == null) return null;
            // Appending seven zeros turns seconds into ticks (10,000,000 per second), e.g. 60
            // becomes 600000000 ticks, which is one minute after the local epoch.
            return TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1)).Add(new TimeSpan(long.Parse(unixStamp + "0000000")));
        }

        public class SendSmsResponse
        {
            public int Code { get; set; }
            public string Msg { get; set; }
            public string msg_no { get; set; }
            public int Count { get; set; }

            /// <summary>
            /// Maps the reply code to a description; an unlisted code such as 42 gives "未知错误42".
            /// </summary>
            public string GetCodeStr()
            {
                switch (Code)
                {
                    case 0:
                        return "短信请求发送成功";
                    case 1:
                        return "登录授权有误";
                    case 15:
                        return "余额不足，请及时充值";
                    case 100:
                        return "内部错误";
                    case 10001:
                        return "参数为空";
                    case 10002:
                        return "参数有误";
                    case 10003:
                        return "发送号码个数限制";
                    case 10004:
                        return "暂无状态报告ID";
                    case 10005:
                        return "暂无上行";
                    case 10006:
                        return "暂无配置通道";
                    case 10007:
                        return "发送频率限制";
                    case 10008:
                        return "超流速限制";
                    case 10009:
                        return "取号失败";
                    default:
                        break;
                }
                return "未知错误" + Code;
            }

        }

        public class SMSReceiveReponse_FeiGe
        {
            public int Count { get; set; }
            public List<SMSReceiveItem_FeiGe> Data { get; set; }
        }
        public class SMSReceiveItem_FeiGe
        {
            public long? Time { get; set; }
            public string msg_no { get; set; }
            public string Status { get; set; }
            public string Status_desc { get; set; }
            public string Mobile { get; set; }
        }

        public class SMSReceiveState
        {
            public string Code { get; set; }
            public string CodeType { get; set; }
            public string CodeStr { get; set; }
            public string CodeInfo { get; set; }

        }
        #endregion
    }
}
