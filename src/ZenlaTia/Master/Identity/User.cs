/*
 * Maps identity users and their third-party logins. A UserLogin reaches its User through UserId,
 * which the Navigate attribute names as the key the navigation follows.
 */
using FreeSql.DataAnnotations;
using ZenlaTia.Domain;

namespace ZenlaTia.Master.Identity
{
    /// <summary>
    /// 用户
    /// </summary>
    public class User : Entity<long>, IMayTenant, IProperty
    {
        public long? TenantId { get; set; }

        public string? Name { get; set; }

        public string? PhoneNumber { get; set; }

        public bool IsActive { get; set; }

        public bool IsDeleted { get; set; }

        /// <summary>
        /// JSON text that PropertyExtensions.GetData and SetData read and write by key.
        /// </summary>
        public string? Property { get; set; }
    }

    /// <summary>
    /// 用户第三方登录
    /// </summary>
    public class UserLogin : Entity<long>
    {
        public long UserId { get; set; }

        public string? LoginProvider { get; set; }

        public string? ProviderKey { get; set; }

        [Navigate(nameof(UserId))]
        public User? User { get; set; }
    }
}
