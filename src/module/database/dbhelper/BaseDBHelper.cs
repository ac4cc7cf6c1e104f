/*
 * Base class for the SQLite DAOs. Each subclass names its table and creates it, and this class
 * supplies the shared connection cache, the common lock and generic count and delete statements.
 * Building any subclass creates the folder and then runs the subclass's CREATE TABLE under the
 * lock. Every statement gets its connection from GetConn, which works out the current shop's
 * database path on each call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using lorverel.util;

namespace lorverel.module.database.dbhelper
{
    /**
     * 基础数据库Dao
     */
    public abstract class BaseDBHelper<Tentity>
    {
        public static string DB_NAME = "lorsalia_lorverel_local.db";
        public static string DB_DIR = "database";
        /// <summary>
        /// With SHOP_ID set to "S1", DbPath joins these into "Data Source
        /// =|DataDirectory|/database/S1_lorsalia_lorverel_local.db".
        /// </summary>
        public static string DATA_SOURCE = "Data Source =|DataDirectory|/" + DB_DIR;

        /// <summary>
        /// Open connections are keyed by full connection string and shared by all DAO instances, so
        /// each shop database has one cached connection.
        /// </summary>
        private static Map<string, SQLiteConnection> Connections = new Map<string, SQLiteConnection>();
        /// <summary>
        /// One lock shared by every DAO. C# locks are reentrant, so a method that holds it can call
        /// other locking methods on the same thread, as Insert does.
        /// </summary>
        public static string locker = "db_locker";
        /// <summary>
        /// The virtual CreateTableIfNoExists runs before the subclass constructor body, so
        /// overrides must not rely on fields set there.
        /// </summary>
        public BaseDBHelper()
        {
            if (!Directory.Exists(DB_DIR))
            {
                Directory.CreateDirectory(DB_DIR);
            }
            lock (locker)
            {
                CreateTableIfNoExists();
            }
        }

        protected abstract string TableName();
        protected abstract void CreateTableIfNoExists();

        /// <summary>
        /// Reuses the cached connection for the current path while it is usable. A missing entry,
        /// or one that is Closed or Broken, is replaced by a newly opened connection stored under
        /// the same key.
        /// </summary>
        protected SQLiteConnection GetConn()
        {
            lock (locker)
            {
                string dbPath = DbPath();
                SQLiteConnection result = Connections.Get(dbPath);
                if (result == null)
                {
                    result = new SQLiteConnection(dbPath);
                    result.Open();
                    Connections.Put(dbPath, result, KeyAlreadyExistAction.REPLACE);
                }
                else
                {
                    if (result.State != ConnectionState.Closed && result.State != ConnectionState.Broken)
                        return result;

                    // Closing a dead connection may throw. The error is printed and a new
                    // connection is opened anyway.
                    try { result.Close(); }
                    catch (Exception ex) { Console.WriteLine(ex); }
                    result = new SQLiteConnection(dbPath);
                    result.Open();
                    Connections.Put(dbPath, result, KeyAlreadyExistAction.REPLACE);
                }
                return result;
            }
        }
        /// <summary>
        /// This is read again on every GetConn, so changing SHOP_ID moves later calls to another
        /// file. Tables exist there only for DAOs constructed after the change.
        /// </summary>
        protected virtual string DbPath()
        {
            return DATA_SOURCE + "/" + Config.Get("SHOP_ID", "", "lorsalia_lorverel") + "_" + DB_NAME;
        }
        public virtual void Insert(Tentity value)
        {
            lock (locker)
            {
                Insert(new List<Tentity>() { value });
            }
        }

        /// <summary>
        /// Does nothing here. Subclasses override it to write rows, and both public Insert
        /// overloads end up calling it.
        /// </summary>
        protected virtual void Insert(params Tentity[] content)
        {
        }

        public virtual void Insert(List<Tentity> list)
        {
            lock (locker)
            {
                Insert(list.ToArray());
            }
        }

        /// <summary>
        /// The where text and field are pasted into the SQL as given. COUNT returns one row, so the
        /// loop returns on its first read.
        /// </summary>
        public int Count(string where, string field = "*")
        {
            lock (locker)
            {
                SQLiteConnection conn = GetConn();
                string sql = "select COUNT(" + field + ")  from " + TableName() + " where " + where;
                SQLiteCommand command = new SQLiteCommand(sql, conn);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        return reader.GetInt32(0);
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// 根据条件删除
        /// </summary>
        /// <param name="where">例如  where 1=1 and a =10086 and b=10086 not in C</param>
        /// <returns></returns>
        public int Delete(string where)
        {
            lock (locker)
            {
                SQLiteConnection conn = GetConn();
                // Pass only the condition, because " where " is added here: "a = 1" becomes
                // "delete from <table> where a = 1". Returns the number of rows removed.
                string sql = "delete from " + TableName() + " where " + where;
                SQLiteCommand command = new SQLiteCommand(sql, conn);
                return command.ExecuteNonQuery();
            }
        }

        public void DeleteAll()
        {
            lock (locker)
            {
                SQLiteConnection conn = GetConn();
                string sql = "delete from " + TableName();
                SQLiteCommand command = new SQLiteCommand(sql, conn);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// True when sqlite_master in the current shop database lists a table with this DAO's name.
        /// </summary>
        protected bool Exists()
        {
            lock (locker)
            {
                SQLiteConnection conn = GetConn();
                String sql = "select * from sqlite_master WHERE type='table' AND name='" + this.TableName() + "';";
                SQLiteCommand command = new SQLiteCommand(sql, conn);
                using SQLiteDataReader rdr = command.ExecuteReader();
                bool has = rdr.HasRows;
                return has;
            }
        }
    }
}
