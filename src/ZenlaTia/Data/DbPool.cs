/*
 * Holds a process-wide registry of named ORM instances, matching names without regard to case.
 * Adding a name that already exists replaces its instance, and asking for an unknown name throws
 * KeyNotFoundException.
 */
using System.Collections.Concurrent;

namespace ZenlaTia.Data
{
    /// <summary>
    /// 按名称取数据库，master 为身份库
    /// </summary>
    public static class DbPool
    {
        private static readonly ConcurrentDictionary<string, IFreeSql> Pool = new(StringComparer.OrdinalIgnoreCase);

        public static void Add(string key, IFreeSql freeSql) => Pool[key] = freeSql;

        public static IFreeSql GetByKey(string key) =>
            Pool.TryGetValue(key, out var freeSql) ? freeSql : throw new KeyNotFoundException($"未配置数据库：{key}");
    }
}
