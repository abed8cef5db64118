/*
 * Carries one user's identity and contact fields; TenantId and UnitId are nullable, so either may
 * be absent.
 */
namespace ZenlaTia.Notification.Dtos
{
    public class RemindUserDto
    {
        public long Id { get; set; }
        public long? TenantId { get; set; }
        public long? UnitId { get; set; }
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
        public string OpenId { get; set; }
        public string AvatarUrl { get; set; }
    }
}
