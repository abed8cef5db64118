/*
 * Defines the base shapes of stored entities: an Id, creation audit fields, optional tenant
 * ownership, and a JSON text column of extra values. PropertyExtensions reads and writes that
 * column one key at a time.
 */
using Newtonsoft.Json.Linq;

namespace ZenlaTia.Domain
{
    public abstract class Entity<TKey>
    {
        public TKey Id { get; set; }
    }

    public abstract class CreationAuditedEntity<TKey> : Entity<TKey>
    {
        /// <summary>
        /// The default is the local time when the object is constructed, not when it is saved.
        /// </summary>
        public DateTime CreationTime { get; set; } = DateTime.Now;

        public long? CreatorUserId { get; set; }

        public string? CreatorName { get; set; }
    }

    /// <summary>
    /// 可属于某租户
    /// </summary>
    public interface IMayTenant
    {
        long? TenantId { get; set; }
    }

    /// <summary>
    /// 扩展属性，JSON文本
    /// </summary>
    public interface IProperty
    {
        string? Property { get; set; }
    }

    public static class PropertyExtensions
    {
        public static T GetData<T>(this IProperty entity, string key)
        {
            if (string.IsNullOrWhiteSpace(entity.Property))
            {
                return default;
            }
            // The whole text is parsed on every call. A missing key gives default, for example
            // GetData<int>("x") on {"y":1} gives 0, and text that is not a JSON object makes
            // JObject.Parse throw.
            var token = JObject.Parse(entity.Property)[key];
            return token == null ? default : token.ToObject<T>();
        }

        public static void SetData<T>(this IProperty entity, string key, T value)
        {
            var data = string.IsNullOrWhiteSpace(entity.Property) ? new JObject() : JObject.Parse(entity.Property);
            // A null value is written as a JSON null, so the key stays present. For example,
            // SetData("a", 2) on {"b":1} leaves {"b":1,"a":2}.
            data[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            entity.Property = data.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
