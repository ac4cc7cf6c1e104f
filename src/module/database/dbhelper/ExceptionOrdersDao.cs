/*
 * Keeps order records in the exception_order table. Each row has an auto-increment id, an order
 * number, a payment number, a date and the order content stored as Base64 text. Rows are appended,
 * read back all at once with the content decoded, and deleted by order number or by id. Delete
 * errors are logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using lorverel.module.order.model;
using lorverel.util;

namespace lorverel.module.database.dbhelper
{
    /// <summary>
    /// 离线准备中的订单--以及出失败的订单
    /// </summary>
    public class ExceptionOrdersDao : BaseDBHelper<ExceptionOrder>
    {

        protected override string TableName()
        {
            return "exception_order";
        }

        protected override void CreateTableIfNoExists()
        {
            SQLiteConnection conn = GetConn();
            string sql = "CREATE TABLE IF NOT EXISTS " + TableName() + "(id integer  primary key autoincrement,no text, payNo text, content text,date text);";
            SQLiteCommand command = new SQLiteCommand(sql, conn);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Columns are read by position in CREATE order. Insert stores "" for null fields, so
        /// GetString gets text. An empty table gives an empty list.
        /// </summary>
        public List<ExceptionOrder> QueryAll()
        {
            lock (locker)
            {
                SQLiteConnection conn = GetConn();
                List<ExceptionOrder> outList = new List<ExceptionOrder>();
                string sql = "select * from " + TableName();
                SQLiteCommand command = new SQLiteCommand(sql, conn);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        ExceptionOrder eo = new ExceptionOrder()
                        {
                            id = reader.GetInt32(0),
                            no = reader.GetString(1),
                            payNo = reader.GetString(2),
                            content = reader.GetString(3),
                            date = reader.GetString(4)
                        };
                        // Turns content back into the text that was passed to Insert. The other
                        // fields are returned as stored.
                        eo.content = Base64Utils.decode(eo.content);
                        outList.Add(eo);
                    }
                    return outList;
                }
            }
        }

        /// <summary>
        /// Plain INSERT gives each row a new id, so the same order number can be stored more than
        /// once. Null fields become "", and content is Base64-encoded before it is written.
        /// </summary>
        protected override void Insert(params ExceptionOrder[] content)
        {
            SQLiteConnection conn = GetConn();
            SQLiteCommand command = new SQLiteCommand(conn);
            foreach (ExceptionOrder data in content)
            {
                string strContent = Base64Utils.encode(data.content);
                command.CommandText = "INSERT INTO  " + TableName() + " (no,payNo,content,date)  VALUES(@no,@payNo,@content,@date)";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@no", data.no ?? "");
                command.Parameters.AddWithValue("@payNo", data.payNo ?? "");
                command.Parameters.AddWithValue("@content", strContent ?? "");
                command.Parameters.AddWithValue("@date", data.date ?? "");
                command.ExecuteNonQuery();
            }

        }

        public override void Insert(List<ExceptionOrder> list)
        {
            Insert(list.ToArray());
        }

        /// <summary>
        /// Removes every row whose no matches each given value. A null value is matched as "",
        /// which is also how Insert stores a null no. Any exception is logged with the JSON of the
        /// inputs and swallowed, so rows deleted before the failure stay deleted.
        /// </summary>
        public void DeleteByNo(params string[] nos)
        {
            try
            {
                lock (locker)
                {
                    SQLiteConnection conn = GetConn();
                    foreach (string no in nos)
                    {
                        SQLiteCommand command = new SQLiteCommand(conn)
                        {
                            CommandText = "DELETE FROM  " + TableName() + " WHERE no = @no"
                        };
                        command.Parameters.AddWithValue("@no", no ?? "");
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "DeleteExceptionOrderByNo异常：" + JsonUtils.ToJson(nos));
            }
        }

        /// <summary>
        /// Works like DeleteByNo but matches the row id. Unknown ids delete nothing, and an empty
        /// argument list runs no statement.
        /// </summary>
        public void DeleteById(params int[] ids)
        {
            try
            {
                lock (locker)
                {
                    SQLiteConnection conn = GetConn();
                    foreach (int id in ids)
                    {
                        SQLiteCommand command = new SQLiteCommand(conn)
                        {
                            CommandText = "DELETE FROM  " + TableName() + " WHERE id = @id"
                        };
                        command.Parameters.AddWithValue("@id", id);
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "DeleteExceptionOrderById异常：" + JsonUtils.ToJson(ids));
            }
        }
    }
}
