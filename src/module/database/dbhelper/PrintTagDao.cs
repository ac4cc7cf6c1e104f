/*
 * Caches PrintTagList objects in printer_tag under their id, storing plain JSON without Base64.
 * QueryPrintTagById parses the first matching row back into an object or returns null. The list
 * Insert forwards to the params overload.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using lorverel.util;
using lorverel.net.result;

namespace lorverel.module.database.dbhelper {
    public class PrintTagDao : BaseDBHelper<net.result.PrintTagList> {
        protected override string TableName() {
            return "printer_tag";
        }

        protected override void CreateTableIfNoExists() {
            var conn = GetConn();
            var sql = $"CREATE TABLE IF NOT EXISTS {TableName()}(id integer primary key,content text);";
            var cmd = new SQLiteCommand(sql, conn);
            cmd.ExecuteNonQuery();
        }


        public net.result.PrintTagList QueryPrintTagById(string id) {
            var conn = GetConn();
            // With LIMIT 1 and the return inside the loop, only the first row is parsed; no row
            // gives null.
            var sql = $"SELECT * FROM {TableName()} WHERE id = @id" + "  LIMIT 1";
            var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@id", id);
            using (var reader = cmd.ExecuteReader()) {
                while (reader.Read()) {
                    var content = reader.GetString(1);
                    return JsonUtils.FromJson<net.result.PrintTagList>(content, false);
                }

                return null;
            }
        }

        protected override void Insert(params net.result.PrintTagList[] content) {
            var conn = GetConn();
            var cmd = new SQLiteCommand(conn);
            foreach (var customer in content) {
                // id is the primary key, so inserting a tag whose id is already stored fails.
                cmd.CommandText = $"INSERT INTO  {TableName()} (id,content)  VALUES (@id,@content)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@id", customer.id);
                cmd.Parameters.AddWithValue("@content", JsonUtils.ToJson(customer));
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Declared without override, so a call made through a BaseDBHelper reference reaches the
        /// base method instead of this one.
        /// </summary>
        public void Insert(List<net.result.PrintTagList> list) {
            this.Insert(list.ToArray());
        }
    }
}
