// Stand-in for the SqlSugarCore package (not served here): only what DBContext, DBService and CodeFirstCommand call,
// over Microsoft.Data.Sqlite. Tables come from the [SugarTable]/[SugarColumn] attributes; filters run in memory.
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace SqlSugar
{
    /// <summary>
    /// Imitates SqlSugar over one shared SQLite connection. Tables and columns come from each
    /// class's attribute and its writable public properties. Every statement runs under one lock
    /// and joins the transaction opened by BeginTran. Insertable, Updateable and Deleteable build
    /// deferred commands that run only when ExecuteCommand is called.
    /// </summary>
    public enum DbType
    {
        Sqlite
    }

    public enum InitKeyType
    {
        Attribute
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SugarTable : Attribute
    {
        public SugarTable(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SugarColumn : Attribute
    {
        public bool IsPrimaryKey { get; set; }
        public bool IsNullable { get; set; }
        public int Length { get; set; }
        public string? ColumnDescription { get; set; }
    }

    public class ConnectionConfig
    {
        public string ConnectionString { get; set; } = "";
        public DbType DbType { get; set; }
        public InitKeyType InitKeyType { get; set; }
        public bool IsAutoCloseConnection { get; set; }
    }

    public class SqlSugarClient
    {
        private readonly object _lock = new object();
        private readonly SqliteConnection _connection;
        private SqliteTransaction? _transaction;

        public SqlSugarClient(ConnectionConfig config)
        {
            _connection = new SqliteConnection(config.ConnectionString);
            DbMaintenance = new DbMaintenanceProvider(this);
            CodeFirst = new CodeFirstProvider(this);
        }

        public DbMaintenanceProvider DbMaintenance { get; }
        public CodeFirstProvider CodeFirst { get; }

        public SugarQueryable<T> Queryable<T>() where T : new()
        {
            return new SugarQueryable<T>(this);
        }

        public SugarCommand Insertable<T>(List<T> rows)
        {
            var columns = Columns(typeof(T));
            var sql = $"INSERT INTO {Table(typeof(T))} ({string.Join(",", columns.Select(c => c.Name))}) VALUES ({string.Join(",", columns.Select(c => "@" + c.Name))})";
            return new SugarCommand(() => rows.Sum(row => Execute(sql, columns, row)));
        }

        public SugarCommand Updateable<T>(List<T> rows)
        {
            var columns = Columns(typeof(T));
            var key = columns.Single(c => c.GetCustomAttribute<SugarColumn>()?.IsPrimaryKey == true);
            var sql = $"UPDATE {Table(typeof(T))} SET {string.Join(",", columns.Where(c => c != key).Select(c => c.Name + "=@" + c.Name))} WHERE {key.Name}=@{key.Name}";
            return new SugarCommand(() => rows.Sum(row => Execute(sql, columns, row)));
        }

        public SugarCommand Deleteable<T>()
        {
            return new SugarCommand(() => Execute($"DELETE FROM {Table(typeof(T))}"));
        }

        public void BeginTran()
        {
            lock (_lock)
            {
                Open();
                _transaction = _connection.BeginTransaction();
            }
        }

        public void CommitTran()
        {
            lock (_lock)
            {
                _transaction?.Commit();
                _transaction = null;
            }
        }

        public void RollbackTran()
        {
            lock (_lock)
            {
                _transaction?.Rollback();
                _transaction = null;
            }
        }

        internal static string Table(Type type)
        {
            return type.GetCustomAttribute<SugarTable>()?.TableName ?? type.Name;
        }

        internal static PropertyInfo[] Columns(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite).ToArray();
        }

        internal int Execute(string sql, PropertyInfo[]? columns = null, object? row = null)
        {
            lock (_lock)
            {
                using var command = Command(sql);
                foreach (var column in columns ?? Array.Empty<PropertyInfo>())
                {
                    var value = column.GetValue(row);
                    command.Parameters.AddWithValue("@" + column.Name, value is Guid ? value.ToString() : value ?? DBNull.Value);
                }
                return command.ExecuteNonQuery();
            }
        }

        internal List<T> Read<T>() where T : new()
        {
            lock (_lock)
            {
                var rows = new List<T>();
                using var command = Command($"SELECT * FROM {Table(typeof(T))}");
                using var reader = command.ExecuteReader();
                while (reader.Read())
                {
                    var row = new T();
                    foreach (var column in Columns(typeof(T)))
                    {
                        var value = reader[column.Name];
                        if (value is DBNull)
                            continue;
                        var type = Nullable.GetUnderlyingType(column.PropertyType) ?? column.PropertyType;
                        column.SetValue(row, type == typeof(Guid) ? Guid.Parse((string)value) : Convert.ChangeType(value, type));
                    }
                    rows.Add(row);
                }
                return rows;
            }
        }

        private SqliteCommand Command(string sql)
        {
            Open();
            var command = _connection.CreateCommand();
            command.CommandText = sql;
            command.Transaction = _transaction;
            return command;
        }

        private void Open()
        {
            if (_connection.State != System.Data.ConnectionState.Open)
                _connection.Open();
        }
    }

    public class SqlSugarScope : SqlSugarClient
    {
        public SqlSugarScope(ConnectionConfig config) : base(config)
        {
        }

        public SqlSugarScope(ConnectionConfig config, Action<SqlSugarClient> configAction) : base(config)
        {
            configAction(this);
        }
    }

    public class DbMaintenanceProvider
    {
        private readonly SqlSugarClient _client;

        internal DbMaintenanceProvider(SqlSugarClient client)
        {
            _client = client;
        }

        public bool CreateDatabase()
        {
            _client.Execute("SELECT 1");
            return true;
        }
    }

    public class CodeFirstProvider
    {
        private readonly SqlSugarClient _client;

        internal CodeFirstProvider(SqlSugarClient client)
        {
            _client = client;
        }

        public void InitTables(params Type[] types)
        {
            foreach (var type in types)
            {
                var columns = SqlSugarClient.Columns(type).Select(c =>
                {
                    var attribute = c.GetCustomAttribute<SugarColumn>() ?? new SugarColumn();
                    var sqlType = c.PropertyType == typeof(int) || c.PropertyType == typeof(bool) ? "INTEGER" : "TEXT";
                    return $"{c.Name} {sqlType}{(attribute.IsPrimaryKey ? " PRIMARY KEY" : "")}{(attribute.IsNullable ? "" : " NOT NULL")}";
                });
                // An existing table is left as it is here, whereas SqlSugar's InitTables also adds
                // columns that the class has gained.
                _client.Execute($"CREATE TABLE IF NOT EXISTS {SqlSugarClient.Table(type)} ({string.Join(",", columns)})");
            }
        }
    }

    public class SugarQueryable<T> where T : new()
    {
        private readonly SqlSugarClient _client;
        private readonly List<Func<T, bool>> _filters = new List<Func<T, bool>>();

        internal SugarQueryable(SqlSugarClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Filters are kept as delegates and applied in memory by ToList after the whole table is
        /// read, unlike SqlSugar, which takes expressions and turns them into a SQL WHERE clause.
        /// </summary>
        public SugarQueryable<T> Where(Func<T, bool> filter)
        {
            _filters.Add(filter);
            return this;
        }

        public SugarQueryable<T> WhereIF(bool isWhere, Func<T, bool> filter)
        {
            return isWhere ? Where(filter) : this;
        }

        public List<T> ToList()
        {
            return _client.Read<T>().Where(row => _filters.All(filter => filter(row))).ToList();
        }
    }

    public class SugarCommand
    {
        private readonly Func<int> _execute;

        internal SugarCommand(Func<int> execute)
        {
            _execute = execute;
        }

        public int ExecuteCommand()
        {
            return _execute();
        }
    }
}
