/*
 * Key-value store for shop settings in the SQLite table shop_config, with an optional expiry time
 * per key. SetValue writes through REPLACE INTO, so each key keeps one row. QueryValue reads one
 * value and falls back to a default. InitAndQueryData loads every unexpired entry into a Map and
 * deletes rows whose expiry has passed. The connection comes from GetConn in the base class;
 * ShopId is stored, but none of these queries read it.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using JsonUtils = lorverel.util.JsonUtils;
using System.Text;
using lorverel.util;

namespace lorverel.module.database.dbhelper 
{
    public class ShopConfigDao : BaseDBHelper<Pair<string,string>>
    { 
        public string ShopId { get; set; }

        public ShopConfigDao(string shopId)
        {
            ShopId = shopId;
        }

        protected override string TableName()
        {
            return "shop_config";
        }

        protected override void CreateTableIfNoExists()
        {
            SQLiteConnection connection = GetConn();
            // vkey is the primary key, so Insert fails on an existing key while SetValue
            // overwrites it. expire_time holds seconds compared with getTimeStampSeconds, and 0 or
            // NULL means no expiry.
            string sql = "CREATE TABLE IF NOT EXISTS "+ TableName() + "(vkey varchar  primary key ,value text ,expire_time long);";
            SQLiteCommand command = new SQLiteCommand(sql, connection);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Leaves expire_time NULL and stores null pair parts as "". One command is reused, with
        /// its parameters cleared for each row.
        /// </summary>
        protected override void Insert(params Pair<string, string>[] content)
        {
            SQLiteConnection connection = GetConn();
            SQLiteCommand sqLiteCommand = new System.Data.SQLite.SQLiteCommand(connection);
            foreach (Pair<string, string> strings in content)
            {
                sqLiteCommand.CommandText = "INSERT INTO  " + TableName() + " (vkey,value)  VALUES(@vkey,@value)";
                sqLiteCommand.Parameters.Clear();
                sqLiteCommand.Parameters.AddWithValue("@vkey", strings.First ?? "");
                sqLiteCommand.Parameters.AddWithValue("@value", strings.Second ?? "");
                sqLiteCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Does not look at expire_time, so an expired row is still returned until InitAndQueryData
        /// deletes it. A null or empty key, or no matching row, returns def.
        /// </summary>
        public string QueryValue(string key, string def = "")
        {
            if(string.IsNullOrEmpty(key))
            {
                return def;
            }
            SQLiteConnection connection = GetConn();
            string sql = "select value from " + TableName()+ " where vkey = @vkey  limit 1";
            using (SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(sql, connection))
            {
                command.Parameters.AddWithValue("@vkey", key);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        def = reader.GetString(0);
                        break;
                    }
                }
            }
            return def;
        }

        /// <summary>
        /// 查询出所有数据
        /// </summary>
        public Map<string,string> InitAndQueryData()
        {
            lock(GetType().FullName)
            {
                SQLiteConnection connection = GetConn();
                string sql = "select * from " + TableName();
                SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(sql, connection);
                Map<string,string> optionMap = new Map<string, string>();
                long curTimeSeconds = DateUtils.getTimeStampSeconds();
                List<string> deleteKeyList = new List<string>();
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // select * relies on the column order from CreateTableIfNoExists: vkey,
                        // value, expire_time.
                        string key = reader.GetString(0);
                        string value = reader.GetString(1);
                        // Reads column 2 as Int64; rows written by Insert hold NULL there, which
                        // is treated as no expiry.
                        long expireTime = reader.IsDBNull(2) ? 0 : reader.GetInt64(2);
                        // Example: expire_time 1000 with now at 1001 seconds marks the key
                        // expired, keeps it out of the map and queues it for deletion. expire_time
                        // 0 never expires.
                        if (expireTime > 0 && curTimeSeconds > expireTime)
                        {
                            //已过期
                            deleteKeyList.Add(key);
                            continue;
                        }

                        if (!optionMap.ContainsKey(key))
                        {
                            optionMap.Put(key, value);
                        }
                    }
                }

                try
                {
                    //删除过期数据
                    if (deleteKeyList.Count > 0)
                    {
                        var deleteKeys = string.Empty;
                        // Three expired keys give "@k0,@k1,@k2,". The trailing comma is cut, so
                        // the statement reads "in (@k0,@k1,@k2)", and the loop below binds each
                        // name.
                        deleteKeys = Enumerable.Range(0, deleteKeyList.Count).Aggregate("", (current, index) => current + ("@k" + index + ","));
                        if(deleteKeys.Length > 0)
                        {
                            deleteKeys = deleteKeys.Substring(0, deleteKeys.Length - 1);
                        }

                        var deleteSql = "delete  from " + TableName() + " where vkey in (" + deleteKeys + ")";
                        using (SQLiteCommand deleteCommand = new System.Data.SQLite.SQLiteCommand(deleteSql, connection))
                        {
                            for (int index = 0; index < deleteKeyList.Count; index++)
                            {
                                deleteCommand.Parameters.AddWithValue("@k" + index, deleteKeyList[index]);
                            }
                            deleteCommand.ExecuteNonQuery();
                        }
                    }
                }
                catch (System.Exception exception)
                {
                    // A failed delete is logged and swallowed unless Debug.debug is set, so the
                    // map is still returned. The expired rows stay and are filtered out again on
                    // the next load.
                    LogHelper.Warn("InitDataException", exception);
                    if (Debug.debug)
                    {
                        throw;
                    }
                }
                return optionMap;
            }
        }

        public bool SetValue(string key , string value, long expireTime = 0)
        {
            if(string.IsNullOrEmpty(key))
            {
                return false;
            }
            if (value == null)
                value = "";

            SQLiteConnection connection = GetConn();
            // REPLACE removes any row with the same vkey and inserts this one. expireTime 0 stores
            // no expiry, and the result is true when a row was written.
            string sql = string.Format("replace into {0} (vkey,value,expire_time) values(@vkey,@value,@expireTime)", TableName());
            SQLiteCommand command = new System.Data.SQLite.SQLiteCommand(sql, connection);
            command.Parameters.AddWithValue("@vkey", key);
            command.Parameters.AddWithValue("@value", value);
            command.Parameters.AddWithValue("@expireTime", expireTime);
            var row = command.ExecuteNonQuery();
            return row > 0;
       }

    }
}
