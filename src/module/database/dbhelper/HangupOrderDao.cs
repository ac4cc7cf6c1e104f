/*
 * Keeps each staff member's suspended orders in the hangup_order table as JSON text, keyed by
 * staff number. UpdateByStaffNo replaces a staff member's rows with one row holding the whole map
 * as JSON. QueryByStaffNo returns the raw rows for the caller to parse.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using lorverel.module.order.model.hanguporder;
using lorverel.util;

namespace lorverel.module.database.dbhelper
{
    public class HangupOrderDao : BaseDBHelper<HangupOrderTableModel>
    {

        protected override string TableName()
        {
            return "hangup_order";
        }

        protected override void CreateTableIfNoExists()
        {
            SQLiteConnection conn = GetConn();
            string sql = "CREATE TABLE IF NOT EXISTS " + TableName() + "(id integer  primary key autoincrement,staff_no text, content_json text);";
            SQLiteCommand command = new SQLiteCommand(sql, conn);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns null, not an empty list, for a null or empty staff number. Otherwise it returns
        /// a list, which is empty when there are no rows, with content_json left unparsed.
        /// </summary>
        public List<HangupOrderTableModel> QueryByStaffNo(string staffNo)
        {
            if (string.IsNullOrEmpty(staffNo)) return null;

            SQLiteConnection conn = GetConn();
            List<HangupOrderTableModel> outList = new List<HangupOrderTableModel>();
            string sql = "select * from " + TableName() + " where staff_no = @staff_no";
            SQLiteCommand command = new SQLiteCommand(sql, conn);
            command.Parameters.AddWithValue("@staff_no", staffNo);
            using SQLiteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                HangupOrderTableModel model = new HangupOrderTableModel();
                model.id = reader.GetInt32(0);
                model.staff_no = reader.GetString(1);
                model.content_json = reader.GetString(2);
                outList.Add(model);
            }
            return outList;
        }

        protected override void Insert(params HangupOrderTableModel[] content)
        {
            SQLiteConnection conn = GetConn();
            SQLiteCommand command = new SQLiteCommand(conn);
            foreach (HangupOrderTableModel data in content)
            {
                command.CommandText = "INSERT INTO  " + TableName() + " (staff_no,content_json)  VALUES(@staff_no,@content_json)";
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@staff_no", data.staff_no ?? "");
                command.Parameters.AddWithValue("@content_json", data.content_json ?? "");
                command.ExecuteNonQuery();
            }

        }

        public override void Insert(List<HangupOrderTableModel> list)
        {
            Insert(list.ToArray());
        }

        /// <summary>
        /// Each value runs its own DELETE, and a null value matches rows stored with "".
        /// </summary>
        public void DeleteByStaffNo(params string[] staffNo)
        {
            SQLiteConnection conn = GetConn();
            foreach (string id in staffNo)
            {
                SQLiteCommand command = new SQLiteCommand(conn)
                {
                    CommandText = "DELETE FROM  " + TableName() + " WHERE staff_no = @staff_no"
                };
                command.Parameters.AddWithValue("@staff_no", id ?? "");
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// A null map leaves the existing rows untouched. An empty map still deletes them and
        /// writes one row with the JSON of the empty map. The delete and the insert are separate
        /// statements, so a failed insert leaves no row for that staff number. The single-row
        /// Insert goes through the locking base overload, which reaches the list override here.
        /// </summary>
        public void UpdateByStaffNo(string staffNo, Map<string, HangupOrder> hangupOrders)
        {
            if (hangupOrders == null) return;
            DeleteByStaffNo(staffNo);
            string contentJson = JsonUtils.ToJson(hangupOrders);
            Insert(new HangupOrderTableModel(staffNo,contentJson));
        }

    }
}
