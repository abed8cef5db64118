/*
 * Static lookups against the database fetched from DbPool under the key "master". They cover
 * resolving a user's provider key for an app, reading a DingTalk provider key as a DTO, finding a
 * Wechat login by key, and finding a user by name within a tenant. Each method fetches the pool
 * entry itself, and none keeps state between calls.
 */
using AOPMethodsCommon;
using FreeSql;
using Furion.JsonSerialization;
using ZenlaTia.Data;
using ZenlaTia.Master.Identity;
using ZenlaTia.Notification.Dtos;
using ZenlaTia.Util;
using Newtonsoft.Json;
using Rougamo;

namespace ZenlaTia.Notification.Domain
{
    /// <summary>
    /// 用户相关助手
    /// </summary>
    public class UserHelper
    {
        /// <summary>
        /// 获取微信<see cref="UserLogin.ProviderKey"/>
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static async Task<string> GetOpenIdByUserId(string appName,long userId)
        {
            var masterDb = DbPool.GetByKey("master");

           // First attempt: the provider key of this user's own login row for appName.
           var openId=await masterDb.Select<UserLogin>().Where(o => o.UserId == userId && o.LoginProvider == appName).ToOneAsync(o => o.ProviderKey);

            if (!string.IsNullOrWhiteSpace(openId))
            {
                return openId;
            }

            // Fallback path: read the user's phone number with global filters disabled, so a user
            // row those filters would hide is still found.
            var phoneNumber = await masterDb.Select<User>().DisableGlobalFilter().Where(o => o.Id == userId).FirstAsync(o => o.PhoneNumber);

            if (string.IsNullOrWhiteSpace(phoneNumber))
            {
                // Reached only when the first lookup gave a null or whitespace key and there is no
                // phone, so that same empty value is returned.
                return openId;
            }

            // Returns the appName provider key of any active, non-deleted user with the same phone
            // number. This lets a second account sharing the phone supply the key.
            return await masterDb.Select<UserLogin>().Where(o => o.LoginProvider == appName && o.User.IsActive && !o.User.IsDeleted && o.User.PhoneNumber == phoneNumber).ToOneAsync(o => o.ProviderKey);
        }


        /// <summary>
        /// 获取钉钉webHook通知地址
        /// <para>现改为<see cref="DingTalkUserDto"/></para>
        /// </summary>
        /// <param name="appName"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public static async Task<DingTalkUserDto>  GetDingTalkWebhookByUserId(string appName, long userId)
        {
            var masterDb = DbPool.GetByKey("master");

            // The provider key is expected to hold JSON for a DingTalkUserDto rather than a plain
            // identifier.
            var providerKey = await masterDb.Select<UserLogin>().Where(o => o.UserId == userId && o.LoginProvider == appName).ToOneAsync(o => o.ProviderKey);
            try
            {
                return JsonConvert.DeserializeObject<DingTalkUserDto>(providerKey);
            }
            catch 
            {
                // A missing key makes JsonConvert throw on the null argument. That case, like
                // malformed JSON, ends here and returns null instead of propagating.
                return null;
            }
        }

        /// <summary>
        /// 通过OpenId获取用户登录信息
        /// </summary>
        /// <param name="openid"></param>
        /// <returns></returns>
        public static async Task<UserLogin> GetUserLoginByOpenId(string openid)
        {
            var masterDb = DbPool.GetByKey("master");

            // The provider name is fixed to "Wechat" here, unlike the other lookups, which take
            // appName from the caller.
            return await masterDb.Select<UserLogin>().Where(o => o.ProviderKey == openid && o.LoginProvider == "Wechat").FirstAsync();
        }

        /// <summary>
        /// 通过姓名获取用户信息
        /// </summary>
        /// <param name="name"></param>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public static async Task<User> GetUserByName(string name,long? tenantId)
        {
            var masterDb = DbPool.GetByKey("master");

            // The name must match exactly and the tenant must equal tenantId. If several users
            // share the name within a tenant, only the first row is returned.
            return await masterDb.Select<User>().Where(o => o.Name == name&& o.TenantId==tenantId ).FirstAsync();
        }
    }
}
