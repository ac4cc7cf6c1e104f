/*
 * Stores cart contents per staff number in the SQLite table shopping_cart_pro. UpdateByStaffNo
 * serializes a product list to JSON, deletes that staff member's rows and inserts one
 * Base64-encoded row. QueryByStaffNo decodes those rows back to JSON strings. QueryAll returns
 * content_json for all staff as stored, still Base64-encoded.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using lorverel.util;
using JsonUtils = lorverel.util.JsonUtils;
using lorverel.module.order.model;

namespace lorverel.module.database.dbhelper 
{
    public class ShoppingCartProDao : BaseDBHelper<string>
    {

        protected override string TableName()
        {
            return "shopping_cart_pro";
        }

        protected override void CreateTableIfNoExists()
        {
            SQLiteConnection connection = GetConn();
            // Column order is id, staff_no, content_json; QueryByStaffNo reads content by position
            // 2.
            string sql = "CREATE TABLE IF NOT EXISTS "+ TableName() + "(id integer  primary key autoincrement,staff_no text, content_json text);";
            SQLiteCommand command = new SQLiteCommand(sql, connection);
            command.ExecuteNonQuery();  
        }

        #region 查询操作
        /// <summary>
        /// 直接查询表的所有数据
        /// </summary>
        /// <returns></returns>
        public List<string> QueryAll()
        {
            SQLiteConnection connection = GetConn();
            List<string> list = new List<string>();

            string sql = "select content_json from " + TableName();
            SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(sql, connection);
            using (SQLiteDataReader reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    string content = reader.GetString(0);
                    list.Add(content);
                }
            }
            return list;
        }
        #endregion

        /// <summary>
        /// 根据 staff_no 进行查询所有的状态商品
        /// </summary>
        /// <param name="staffNo">员工编号</param>
        /// <returns></returns>
        public List<string> QueryByStaffNo(string staffNo)
        {
            // A null or empty staffNo returns null, not an empty list, so callers must check for
            // null.
            if(string.IsNullOrEmpty(staffNo)) return null;
            SQLiteConnection connection = GetConn();
            List<string> list = new List<string>();

            string sql = "select * from " + TableName() +" where staff_no = @staffNo";
            SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(sql, connection);
            cmd.Parameters.AddWithValue("@staffNo", staffNo);
            using SQLiteDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // With this three-column table FieldCount is 3, so every row's content is read and
                // decoded.
                if(reader.FieldCount > 2)
                {
                    string content = reader.GetString(2);
                    list.Add(Base64Utils.decode(content));
                }
            }
            return list;
        }




        /// <summary>
        /// 根据 staff_no 创建数据
        /// </summary>
        /// <param name="staffNo">员工编号</param>
        /// <param name="content">内容</param>

        /// <returns></returns>
        public void InsertByStaffNo(string staffNo, params string[] content)
        {
            SQLiteConnection connection = GetConn();
            SQLiteCommand sqLiteCommand = new SQLiteCommand(connection);
            foreach (var c in content)
            {
                // Each content string becomes its own encoded row, so several strings give several
                // rows for one staff number.
                var encodeContent = Base64Utils.encode(c);
                sqLiteCommand.CommandText = "INSERT INTO  " + TableName() + " (staff_no,content_json)  VALUES(@staffNo,@content)";
                sqLiteCommand.Parameters.Clear();
                sqLiteCommand.Parameters.AddWithValue("@staffNo", staffNo ?? "");
                sqLiteCommand.Parameters.AddWithValue("@content", encodeContent ?? "");
                sqLiteCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 根据 staff_no 删除数据
        /// </summary>
        /// <param name="staffNo">员工编号</param>

        /// <returns></returns>
        public void DeleteByStaffNo(params string[] staffNo)
        {
            SQLiteConnection connection = GetConn();
            // Runs one DELETE per staff number. A null entry deletes rows with an empty staff_no,
            // which is how InsertByStaffNo stores a null staff number.
            foreach (string one in staffNo)
            {
                SQLiteCommand command = new SQLiteCommand(connection)
                {
                    CommandText = "DELETE FROM  " + TableName() + " WHERE staff_no = @staffNo"
                };
                command.Parameters.AddWithValue("@staffNo", one ?? "");
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 根据 staff_no 修改数据
        /// </summary>
        /// <param name="staffNo">员工编号</param>
        /// <param name="pros">商品列表</param>

        /// <returns></returns>
        public void UpdateByStaffNo(string staffNo, List<OrderPro> pros)
        {
            // A null list leaves the stored rows untouched.
            if(pros == null) return;
            // Replaces rather than merges: earlier rows are removed, so QueryByStaffNo then
            // returns one JSON string with the whole list.
            this.DeleteByStaffNo(staffNo);
            var data = JsonUtils.ToJson(pros);
            this.InsertByStaffNo(staffNo, data);

        }
    }
}
