/*
 * Keeps one process-wide SqlSugarScope in static state. Either Init overload stores a config and
 * replaces DB. ConfigureClientAction stores a callback that is passed to every scope built
 * afterwards, and rebuilds DB at once if Init has already run, so the two may be called in either
 * order. DB stays null until an Init runs, so InitTable and the DBService queries depend on it.
 */
using SqlSugar;
using System;

namespace Sense.Socket.AOIClient.DataService
{
    public class DBContext
    {
        public static SqlSugarScope DB { get; private set; }
        private static ConnectionConfig _config;
        private static Action<SqlSugarClient> _configAction;
        /// <summary>
        /// True once either Init overload has stored a config.
        /// </summary>
        public static bool IsFinishInit => _config != null;

        public static void Init(DbType type, string connectionString)
        {
            _config = new ConnectionConfig()
            {
                DbType = type,
                ConnectionString = connectionString,
                IsAutoCloseConnection = true
            };
            DB = _configAction == null ? new SqlSugarScope(_config) : new SqlSugarScope(_config, _configAction);
        }

        public static bool InitTable(Type tableType)
        {
            try
            {
                DB.DbMaintenance.CreateDatabase();
                DB.CodeFirst.InitTables(tableType);
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public static void Init(ConnectionConfig config)
        {
            _config = config;
            DB = _configAction == null ? new SqlSugarScope(_config) : new SqlSugarScope(_config, _configAction);
        }

        public static void ConfigureClientAction(Action<SqlSugarClient> action)
        {
            _configAction = action;
            if (IsFinishInit)
                DB = new SqlSugarScope(_config, _configAction);
        }
    }
}
