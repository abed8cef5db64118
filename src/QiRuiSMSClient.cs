/*
 * Sends an SMS through a configured HTTP endpoint with a GET request and records the JSON reply on
 * the caller's SMSSendParams. SendSMS calls SendMessage, which picks credentials for the request's
 * sign name, falling back to the default set, and builds the query string. doRequest performs the
 * GET and returns the body, even for HTTP error statuses. The reply's R code is read through
 * QiRuiReturnREnum to fill the request's result fields.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations;
using System.Web;
using ZenlaTia.Notification;
using Newtonsoft.Json;

namespace ZenlaTia.Notification
{
    /// <summary>
    /// 启瑞云短信
    /// </summary>
    public static class QiRuiSMSClient
    {
        /// <summary>
        /// Read on each access; the literal applies only when the "Endpoints:QiRui" key is missing
        /// or configuration is null.
        /// </summary>
        private static string BASEURL => Furion.App.Configuration?["Endpoints:QiRui"] ?? "http://api.qirui.com:7891/mt";

        public static SMSSendParams SendSMS(SMSSendParams request)
        {
            try
            {
                var json = SendMessage(request);

                var model = JsonConvert.DeserializeObject<QiRuiReturn>(json) ?? new QiRuiReturn();
                // SendCode holds the numeric R value as text, and SendMessage holds the enum
                // member name; a code with no member prints as its number.
                request.SendCode = ((int)model.R).ToString();
                request.Success = model.R == QiRuiReturnREnum.发送成功;
                request.SendBizId = model.Id;
                request.SendMessage = model.R.ToString();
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

        private static string SendMessage(SMSSendParams request)
        {
            var filter = SendService.启瑞云;
            // Credentials tied to the sign name are tried first, then the lookup is repeated
            // without a sign name.
            var options = MySMSSetting.GetSMSOption(filter, request.SignName, null);
            if (options == null)
                options = MySMSSetting.GetSMSOption(filter, null, null);

            // Only un, pw, da and sm vary; the message alone is URL-encoded as UTF-8, while the
            // credentials and phone numbers are inserted as they are.
            var paramStr = "?dc=15&un={0}&pw={1}&da={2}&sm={3}&tf=3&rf=2&rd=1";
            return doRequest(BASEURL + string.Format(paramStr, options.AppKey, options.AppSecret, request.PhoneNumbers, HttpUtility.UrlEncode(request.Message, Encoding.UTF8)));
        }

        private static string doRequest(string url)
        {

            string strRes;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            HttpWebResponse response;

            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e)
            {
                // An HTTP error status still carries a body, which is read below. When no response
                // exists at all, e.Response is null, and the read then throws, which SendSMS
                // records under its general catch.
                response = (HttpWebResponse)e.Response;
            }

            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                strRes = reader.ReadToEnd();
            }

            return strRes;
        }



        #region 短信回执
        /// <summary>
        /// 启瑞
        /// </summary>
        public class SMSReceiveReponse_QiRui
        {
            public string Op { get; set; }
            public int Dc { get; set; }
            public string Da { get; set; }
            public string Sa { get; set; }
            public string Sd { get; set; }
            public string Dd { get; set; }
            public string Sm { get; set; }
            public string Rp { get; set; }
            public string Id { get; set; }
            public string Su { get; set; }
            public string Di { get; set; }
        }
        #endregion
        public class QiRuiReturnBase
        {
            public bool Success { get; set; }
            public string Id { get; set; }
        }

        public class QiRuiReturn : QiRuiReturnBase
        {
            public QiRuiReturnREnum R { get; set; }
        }

        /// <summary>
        /// Member values equal the numeric R codes in the reply, so Newtonsoft can map a number
        /// straight onto a member, and the member name serves as the message text.
        /// </summary>
        public enum QiRuiReturnREnum
        {
            发送成功 = 0,
            发送失败 = 1,
            短信消息内容错误 = 9012,
            请检查手机号码格式是否正确 = 9013,
            短信内容过长 = 9014,
            定时时间错误 = 9017,
            有效时间错误 = 9018,
            请核对手机号码是否正确 = 9020,
            结构错误一般是指长短信 = 9024,
            短信编码错误 = 9025,
            内容不是长短信 = 9026,
            短信内容缺少签名 = 9027,
            目标网关不支持长短信 = 9028,
            目标地址手机号太多 = 9030,
            目标地址手机号太少 = 9031,
            发送速度太快 = 9032,
            pw验证失败 = 9101,
            un接口账号没有填写 = 9102,
            发送短信失败9103请联系客服 = 9103,
            发送短信失败9104请联系客服 = 9104,
            发送短信失败9105请联系客服 = 9105,
            帐号无效过期或被禁 = 9107,
            发送短信失败9401请联系客服 = 9401,
            短信内容含有非法关键词 = 9402,
            号码在黑名单 = 9403,
            帐号无效 = 9412,
            重发拦截 = 9413,
            人工审核失败 = 9415,
            可能是诈骗信息 = 9416,
            超过该手机号码的日发送次数限制 = 9419,
            短信签名错误 = 9426,
            超过每分钟最大下发条数 = 9432,
            一小时内您发送频率过于频繁 = 9433,
            今日您发送频率过于频繁 = 9434,
        }

    }
}
