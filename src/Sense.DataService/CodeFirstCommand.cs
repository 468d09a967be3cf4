/*
 * Creates the database and its tables from attribute-mapped classes through a private
 * SqlSugarClient, which is separate from the shared DBContext scope. The constructor sets
 * InitKeyType.Attribute, so keys and columns come from SugarColumn attributes. Init collects every
 * type carrying SugarTable in the assembly that holds this class and creates tables for all of
 * them in one call. InitTable does the same for a single given type.
 */
using SqlSugar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Sense.Socket.AOIClient.DataService
{
    public class CodeFirstCommand
    {
        private SqlSugarClient client;
        public CodeFirstCommand(DbType dbType, string connectionString)
        {
            var config = new ConnectionConfig()
            {
                ConnectionString = connectionString,
                DbType = dbType,
                InitKeyType = InitKeyType.Attribute
            };
            client = new SqlSugarClient(config);
        }

        public bool Init()
        {
            try
            {
                client.DbMaintenance.CreateDatabase();
                List<Type> types = new();
                foreach (var type in GetType().Assembly.GetTypes())
                {
                    var table = type.GetCustomAttribute<SugarTable>();
                    if (table != null)
                    {
                        types.Add(type);
                    }
                }
                client.CodeFirst.InitTables(types.ToArray());
                return true;
            }
            catch (Exception e)
            {
                // Any exception from database creation or table setup becomes false, so the caller
                // never sees its message.
                return false;
            }
        }

        public bool InitTable(Type tableType)
        {
            try
            {
                client.DbMaintenance.CreateDatabase();
                client.CodeFirst.InitTables(tableType);
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }
    }
}
