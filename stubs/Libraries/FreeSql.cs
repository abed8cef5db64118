// Stand-in for FreeSql (not served by the NuGet reachable here): the members that the notification code calls,
// handing the work on to linq2db with MySqlConnector. As FreeSql's auto-sync does, a table is made on first use:
// named by the class in lower case, or by the AsTable rule; [JsonMap] members are JSON text columns.
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using FreeSql;
using FreeSql.DataAnnotations;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.MySql;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Newtonsoft.Json;
using Column = LinqToDB.Mapping.ColumnAttribute;

public interface IFreeSql
{
    ISelect<T> Select<T>() where T : class;

    IInsert<T> Insert<T>(T source) where T : class;

    IAdo Ado { get; }
}

namespace FreeSql.DataAnnotations
{
    /// <summary>Names an index of the table; the stand-in's tables are made without indexes.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IndexAttribute : Attribute
    {
        public IndexAttribute(string name, string fields, bool isUnique = false)
        {
            Name = name;
            Fields = fields;
            IsUnique = isUnique;
        }

        public string Name { get; }
        public string Fields { get; }
        public bool IsUnique { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public bool IsIgnore { get; set; }
        public string DbType { get; set; }
        public Type MapType { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class JsonMapAttribute : Attribute { }

    /// <summary>A navigation to the entity whose Id is held by the member named in <paramref name="bind"/>.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NavigateAttribute : Attribute
    {
        public NavigateAttribute(string bind) => Bind = bind;

        public string Bind { get; }
    }
}

namespace FreeSql
{
    public enum DataType { MySql }

    public class FreeSqlBuilder
    {
        private string _connectionString;

        public FreeSqlBuilder UseConnectionString(DataType dataType, string connectionString)
        {
            _connectionString = connectionString;
            return this;
        }

        /// <summary>
        /// Build takes no sync setting: this stub makes missing tables on first use, while FreeSql
        /// does so only when UseAutoSyncStructure(true) is set.
        /// </summary>
        public IFreeSql Build() => new MySqlFreeSql(_connectionString);
    }

    public interface ISelect<T> where T : class
    {
        ISelect<T> Where(Expression<Func<T, bool>> exp);
        ISelect<T> DisableGlobalFilter(params string[] name);
        Task<T> FirstAsync();
        Task<TReturn> FirstAsync<TReturn>(Expression<Func<T, TReturn>> select);
        Task<TReturn> ToOneAsync<TReturn>(Expression<Func<T, TReturn>> select);
    }

    public interface IInsert<T> where T : class
    {
        Task<int> ExecuteAffrowsAsync();
    }

    public interface IAdo
    {
        Task<int> ExecuteNonQueryAsync(string cmdText, object parms = null);
    }

    public interface IBaseRepository<TEntity, TKey> where TEntity : class
    {
        ISelect<TEntity> Select { get; }
        void AsTable(Func<string, string> rule);
        Task<TEntity> InsertAsync(TEntity entity);
        Task<int> UpdateAsync(TEntity entity);
        Task<TEntity> InsertOrUpdateAsync(TEntity entity);
        Task<int> DeleteAsync(TEntity entity);
    }

    public class DefaultRepository<TEntity, TKey> : IBaseRepository<TEntity, TKey> where TEntity : class
    {
        private static readonly PropertyInfo KeyProperty = typeof(TEntity).GetProperty("Id");
        private readonly MySqlFreeSql _orm;
        private string _table = MySqlFreeSql.TableOf(typeof(TEntity));

        public DefaultRepository(IFreeSql fsql) => _orm = (MySqlFreeSql)fsql;

        public ISelect<TEntity> Select => new Select<TEntity>(_orm, _table);

        public void AsTable(Func<string, string> rule) => _table = rule(MySqlFreeSql.TableOf(typeof(TEntity)));

        public async Task<TEntity> InsertAsync(TEntity entity)
        {
            using var db = await _orm.OpenAsync<TEntity>(_table);
            await db.InsertAsync(entity, tableName: _table);
            if (Equals(KeyProperty.GetValue(entity), default(TKey)))
            {
                var id = await db.ExecuteAsync<long>("SELECT LAST_INSERT_ID()");
                KeyProperty.SetValue(entity, Convert.ChangeType(id, typeof(TKey)));
            }
            return entity;
        }

        public async Task<int> UpdateAsync(TEntity entity)
        {
            using var db = await _orm.OpenAsync<TEntity>(_table);
            return await db.UpdateAsync(entity, tableName: _table);
        }

        public async Task<TEntity> InsertOrUpdateAsync(TEntity entity)
        {
            if (Equals(KeyProperty.GetValue(entity), default(TKey)))
                return await InsertAsync(entity);
            using var db = await _orm.OpenAsync<TEntity>(_table);
            await db.InsertOrReplaceAsync(entity, tableName: _table);
            return entity;
        }

        public async Task<int> DeleteAsync(TEntity entity)
        {
            using var db = await _orm.OpenAsync<TEntity>(_table);
            return await db.DeleteAsync(entity, tableName: _table);
        }
    }

    internal sealed class Select<T> : ISelect<T> where T : class
    {
        private readonly MySqlFreeSql _orm;
        private readonly string _table;
        private readonly List<Expression<Func<T, bool>>> _where = new();

        public Select(MySqlFreeSql orm, string table)
        {
            _orm = orm;
            _table = table;
        }

        public ISelect<T> Where(Expression<Func<T, bool>> exp)
        {
            _where.Add(exp);
            return this;
        }

        /// <summary>No global filter is ever set here, so there is nothing to disable.</summary>
        public ISelect<T> DisableGlobalFilter(params string[] name) => this;

        public Task<T> FirstAsync() => Run(q => LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(q));

        public Task<TReturn> FirstAsync<TReturn>(Expression<Func<T, TReturn>> select) => Run(q => LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(q.Select(select)));

        public Task<TReturn> ToOneAsync<TReturn>(Expression<Func<T, TReturn>> select) => FirstAsync(select);

        private async Task<TResult> Run<TResult>(Func<IQueryable<T>, Task<TResult>> run)
        {
            using var db = await _orm.OpenAsync<T>(_table);
            IQueryable<T> query = db.GetTable<T>().TableName(_table);
            foreach (var where in _where)
                query = query.Where(where);
            return await run(query);
        }
    }

    internal sealed class Insert<T> : IInsert<T> where T : class
    {
        private readonly MySqlFreeSql _orm;
        private readonly T _source;

        public Insert(MySqlFreeSql orm, T source)
        {
            _orm = orm;
            _source = source;
        }

        public async Task<int> ExecuteAffrowsAsync()
        {
            var table = MySqlFreeSql.TableOf(typeof(T));
            using var db = await _orm.OpenAsync<T>(table);
            return await db.InsertAsync(_source, tableName: table);
        }
    }

    internal sealed class MySqlFreeSql : IFreeSql, IAdo
    {
        private static readonly MappingSchema Schema = NewSchema();
        private static readonly ConcurrentDictionary<string, bool> Synced = new();
        private readonly DataOptions _options;
        private readonly string _connectionString;

        public MySqlFreeSql(string connectionString)
        {
            _connectionString = connectionString;
            _options = new DataOptions().UseMySql(connectionString, MySqlVersion.AutoDetect, MySqlProvider.MySqlConnector).UseMappingSchema(Schema);
        }

        public IAdo Ado => this;

        public ISelect<T> Select<T>() where T : class => new Select<T>(this, TableOf(typeof(T)));

        public IInsert<T> Insert<T>(T source) where T : class => new Insert<T>(this, source);

        public async Task<int> ExecuteNonQueryAsync(string cmdText, object parms = null)
        {
            using var db = new DataConnection(_options);
            return await db.ExecuteAsync(cmdText, parms);
        }

        private static MappingSchema NewSchema()
        {
            var schema = new MappingSchema();
            schema.AddMetadataReader(new FreeSqlMetadataReader());
            return schema;
        }

        internal static string TableOf(Type type) => type.Name.ToLowerInvariant();

        /// <summary>Opens a connection, making the table on its first use, with an auto-increment Id.</summary>
        internal async Task<DataConnection> OpenAsync<T>(string table) where T : class
        {
            var db = new DataConnection(_options);
            if (!Synced.ContainsKey(_connectionString + "|" + table))
            {
                // This stub only creates a table that is absent. An existing table keeps its
                // columns, while FreeSql's structure sync also adds columns for new properties.
                await db.CreateTableAsync<T>(tableName: table, tableOptions: TableOptions.CreateIfNotExists);
                if (typeof(T).GetProperty("Id")?.PropertyType == typeof(long))
                    await db.ExecuteAsync($"ALTER TABLE `{table}` MODIFY `Id` BIGINT NOT NULL AUTO_INCREMENT");
                Synced[_connectionString + "|" + table] = true;
            }
            return db;
        }
    }

    /// <summary>Reads FreeSql's conventions and attributes as linq2db mapping.</summary>
    internal sealed class FreeSqlMetadataReader : IMetadataReader
    {
        private static readonly MethodInfo JsonConverterMethod = typeof(FreeSqlMetadataReader).GetMethod(nameof(JsonConverter), BindingFlags.NonPublic | BindingFlags.Static);

        public MappingAttribute[] GetAttributes(Type type) => [new TableAttribute(MySqlFreeSql.TableOf(type))];

        public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
        {
            if (memberInfo is not PropertyInfo property)
                return [];
            // Of FreeSql's ColumnAttribute, this stub reads only IsIgnore. DbType and MapType,
            // which FreeSql uses for the column's type and stored type, have no effect here.
            if (property.GetCustomAttribute<FreeSql.DataAnnotations.ColumnAttribute>()?.IsIgnore == true)
                return [new NotColumnAttribute()];
            if (property.GetCustomAttribute<NavigateAttribute>() is { } navigate)
                return [new AssociationAttribute { ThisKey = navigate.Bind, OtherKey = "Id", CanBeNull = true }];
            if (property.GetCustomAttribute<JsonMapAttribute>() != null)
                return
                [
                    new Column(property.Name) { DataType = LinqToDB.DataType.Text, CanBeNull = true },
                    new ValueConverterAttribute { ValueConverter = (IValueConverter)JsonConverterMethod.MakeGenericMethod(property.PropertyType).Invoke(null, null) }
                ];
            var valueType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            // This stub leaves types outside this list, such as byte[] or TimeSpan, unmapped,
            // whereas FreeSql stores them as columns.
            if (!(valueType.IsPrimitive || valueType.IsEnum || valueType == typeof(string) || valueType == typeof(decimal) || valueType == typeof(DateTime) || valueType == typeof(Guid)))
                return [new NotColumnAttribute()];
            var column = new Column(property.Name) { IsPrimaryKey = property.Name == "Id" };
            if (valueType == typeof(string))
            {
                var length = property.GetCustomAttribute<System.ComponentModel.DataAnnotations.StringLengthAttribute>()?.MaximumLength ?? -1;
                column.DataType = length > 0 ? LinqToDB.DataType.NVarChar : LinqToDB.DataType.Text;
                if (length > 0) column.Length = length;
            }
            return [column];
        }

        public MemberInfo[] GetDynamicColumns(Type type) => [];

        public string GetObjectID() => nameof(FreeSqlMetadataReader);

        private static IValueConverter JsonConverter<T>() =>
            new ValueConverter<T, string>(v => JsonConvert.SerializeObject(v), s => JsonConvert.DeserializeObject<T>(s), false);
    }
}
