/*
 * Gives domain services their entity's repository, query, cache, ORM and current session. Each is
 * resolved from App.RootServices on every property read rather than injected once, so
 * App.Configure must run before any of them is read. CacheManager wraps IMemoryCache behind
 * methods that return Task but finish synchronously.
 */
using FreeSql;
using Furion;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;

namespace ZenlaTia.Domain
{
    public interface IDomainService<TEntity> where TEntity : class
    {
    }

    /// <summary>
    /// 领域服务：实体的仓储、查询、缓存与当前会话
    /// </summary>
    public abstract class DomainService<TEntity> : IDomainService<TEntity> where TEntity : class
    {
        public IocManager IocManager { get; } = new();

        public CacheManager CacheManager => IocManager.Resolve<CacheManager>();

        /// <summary>
        /// 由Web层提供，无会话时为null
        /// </summary>
        public ICurrentSession? CurrentSession => IocManager.Resolve<ICurrentSession>();

        public IFreeSql Orm => IocManager.Resolve<IFreeSql>();

        public IBaseRepository<TEntity, long> Repository => IocManager.Resolve<IBaseRepository<TEntity, long>>();

        /// <summary>
        /// Every read resolves the repository again, and the repository is registered as transient,
        /// so a table rule set with AsTable on an earlier Repository read does not apply to this
        /// query.
        /// </summary>
        public ISelect<TEntity> Select => Repository.Select;
    }

    public class IocManager
    {
        /// <summary>
        /// 未注册的服务返回null
        /// </summary>
        public T Resolve<T>() => App.RootServices.GetService<T>();
    }

    /// <summary>
    /// 内存缓存
    /// </summary>
    public class CacheManager(IMemoryCache cache)
    {
        /// <summary>
        /// This reports only whether the key is present. An entry stored with a null value still
        /// counts as present.
        /// </summary>
        public Task<bool> ExistsAsync(string key) => Task.FromResult(cache.TryGetValue(key, out _));

        public Task SetAsync<T>(string key, T value, TimeSpan expiration)
        {
            // The span is an absolute expiration measured from now: the entry is dropped once the
            // span has passed, however often it is read.
            cache.Set(key, value, expiration);
            return Task.CompletedTask;
        }

        public Task RemoveAsync(string key)
        {
            cache.Remove(key);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// 当前会话
    /// </summary>
    public interface ICurrentSession
    {
        long? TenantId { get; }
        long? Id { get; }
        string? Name { get; }
    }
}
