/*
 * Extends the op_log storage with a sync flag and a date: op_detail_log rows hold flag_id as key,
 * sync_flag, date and the Base64 JSON content. The inherited OpLogDao.Query calls the ReadRecord
 * override here, so each record also gets flag_id, date and sync_flag from their own columns.
 * Insert stores sync_flag 0, and SetUploadFlag and SetSyncFlag set it to 1 for the given ids.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.module.database.dbhelper {
    public class OpDetailLogDao : OpLogDao {
        // 加速查询
        protected override void CreateTableIfNoExists() {
            var conn = this.GetConn();
            var sql = "CREATE TABLE IF NOT EXISTS " + this.TableName() + "(flag_id varchar  primary key ,sync_flag int, date date ,content varchar);";
            var cmd = new SQLiteCommand(sql, conn);
            cmd.ExecuteNonQuery();

            // Because date leads the index, a condition on date alone or on date and sync_flag
            // together can use it; one on sync_flag alone cannot.
            string sql1 = $@" create index IF NOT EXISTS  idx_date  on {TableName()} (date,sync_flag);";
            cmd = new SQLiteCommand(sql1, conn);
            cmd.ExecuteNonQuery();
        }

        protected override OpLogModel ReadRecord(SQLiteDataReader reader) {
            var flagId = reader.GetString(0);
            var synFlag = reader.GetInt32(1);
            var date = reader.GetString(2);
            // Columns follow the CREATE order: 0 flag_id, 1 sync_flag, 2 date, 3 content. The
            // column values overwrite those in the JSON, which keeps whatever sync_flag the model
            // had when inserted, while the column is later set to 1.
            var content = reader.GetString(3);
            var model = JsonUtils.FromJson<OpLogModel>(Base64Utils.decode(content), false);
            model.flag_id = flagId;
            model.date = date;
            model.sync_flag = synFlag;
            return model;
        }


        protected override void Insert(params OpLogModel[] modelList) {
            var conn = this.GetConn();
            var cmd = new SQLiteCommand(conn);
            foreach (var customer in modelList) {
                var json = Base64Utils.encode(JsonUtils.ToJson(customer));
                // sync_flag is written as the literal 0 whatever the model holds.
                cmd.CommandText = "INSERT INTO  " + TableName() + " (flag_id,sync_flag,date,content)  VALUES(@flag_id,0,@date,@content)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@flag_id", customer.flag_id);
                cmd.Parameters.AddWithValue("@date", customer.date);
                cmd.Parameters.AddWithValue("@content", json);
                cmd.ExecuteNonQuery();
            }
        }

        public void SetUploadFlag(List<OpLogModel> list) {
            // Builds a quoted, comma-separated list with single quotes doubled: flag_ids a and b'c
            // give 'a','b''c',. A null flag_id yields ''.
            var ids = list.Aggregate("", (current, m) => current + ("'" + m.flag_id?.Replace("'", "''") + "'" + ","));
            ids = ids.Trim(',');
            SetSyncFlag(ids);
        }

        /// <summary>
        /// ids must already be a list of quoted SQL literals like the one SetUploadFlag builds; it
        /// goes into IN (...) unchanged, minus outer commas.
        /// </summary>
        public void SetSyncFlag(string ids) {
            ids = ids.Trim(',');
            var conn = this.GetConn();
            var cmd = new SQLiteCommand(conn);
            cmd.CommandText = "update " + TableName() + " set 'sync_flag' = 1 where flag_id in (" + ids + ")";
            cmd.ExecuteNonQuery();
        }

        protected override string TableName() {
            return "op_detail_log";
        }
    }
}
