/*
 * Stores Product snapshots for inventory adjustment in the invwetory_adjust table, keyed by bar
 * code, with each product held as Base64 of its JSON. Products are added with Insert, have their
 * content rewritten with UpData, are listed through Query and are removed by bar code.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using lorverel.module.product.model;
using lorverel.util;
   
namespace lorverel.module.database.dbhelper
{
    public class InventoryAdjustDao : BaseDBHelper<Product>
    {

        protected override string TableName()
        {
            return "invwetory_adjust";
        }

        protected override void CreateTableIfNoExists()
        {
            SQLiteConnection conn = GetConn();
            string sql = "CREATE TABLE IF NOT EXISTS " + TableName() + "(bar_code varchar primary key, content varchar);";
            SQLiteCommand command = new SQLiteCommand(sql, conn);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Plain INSERT is used, so a bar_code already in the table throws a primary key error. A
        /// second null bar_code, stored as "", throws the same way. Products written earlier in the
        /// same call remain.
        /// </summary>
        protected override void Insert(params Product[] modelList)
        {
            SQLiteConnection conn = GetConn();
            SQLiteCommand command = new SQLiteCommand(conn);
            foreach (Product innerModel in modelList)
            {
                string modelData = Base64Utils.encode(JsonUtils.ToJson(innerModel));
                command.CommandText = "INSERT INTO  " + TableName() + " (bar_code,content)  VALUES(@bar_code,@content)";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@bar_code", innerModel.bar_code ?? "");
                command.Parameters.AddWithValue("@content", modelData ?? "");
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Rewrites content only for a bar_code that already has a row. A product that was never
        /// inserted is not added.
        /// </summary>
        public void UpData(Product product)
        {
            SQLiteConnection conn = GetConn();
            string modelData = Base64Utils.encode(JsonUtils.ToJson(product));
            string sql = "UPDATE " + TableName() + " SET content = @content WHERE bar_code = @bar_code";
            SQLiteCommand command = new SQLiteCommand(sql, conn);
            command.Parameters.AddWithValue("@content", modelData ?? "");
            command.Parameters.AddWithValue("@bar_code", product.bar_code ?? "");
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// where is raw SQL added after " where ". Column 1 is content, which is Base64-decoded and
        /// parsed back into a Product.
        /// </summary>
        public List<Product> Query(string where = null)
        {
            lock (locker)
            {
                List<Product> outList = new List<Product>();
                string sql = "select * from " + TableName();
                if (where != null)
                {
                    sql += " where " + where;
                }
                SQLiteCommand command = new SQLiteCommand(sql, GetConn());
                using SQLiteDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    string json = reader.GetString(1);
                    Product model = JsonUtils.FromJson<Product>(Base64Utils.decode(json), false);
                    outList.Add(model);
                }
                return outList;
            }
        }

        /// <summary>
        /// A null bar_code is matched as "", which is the value Insert stores for a null bar_code.
        /// </summary>
        public void Delete(string bar_code)
        {
            lock (locker)
            {
                string sql = "delete from " + TableName() + " where bar_code = @bar_code";
                SQLiteCommand command = new SQLiteCommand(sql, GetConn());
                command.Parameters.AddWithValue("@bar_code", bar_code ?? "");
                command.ExecuteNonQuery();
            }
        }
    }
}
