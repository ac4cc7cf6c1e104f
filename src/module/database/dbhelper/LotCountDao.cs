/*
 * Stores Product records in the lot_count SQLite table, keyed by bar_code. Each product is
 * serialized to JSON and then Base64-encoded into the content column. Insert and UpData write that
 * encoded form, and Query reverses it by decoding Base64 and then parsing JSON, so the three must
 * keep the same encoding. Query and Delete hold the inherited locker while they run; Insert and
 * UpData do not take it here.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using lorverel.module.product.model;
using lorverel.util;

namespace lorverel.module.database.dbhelper {
    public class LotCountDao : BaseDBHelper<Product> {
        protected override string TableName() {
            return "lot_count";
        }

        protected override void CreateTableIfNoExists() {
            var conn = this.GetConn();
            // bar_code is the primary key, so inserting a second product with a bar_code already
            // stored fails with a constraint error; UpData is the way to change an existing row.
            var sql = "CREATE TABLE IF NOT EXISTS " + this.TableName() + "(bar_code varchar primary key, content varchar);";
            var cmd = new SQLiteCommand(sql, conn);
            cmd.ExecuteNonQuery();
        }

        protected override void Insert(params Product[] modelList) {
            var conn = this.GetConn();
            var cmd = new SQLiteCommand(conn);
            // One command object serves the whole loop; clearing its parameters each round stops
            // the previous product's values from piling up on it.
            foreach (var customer in modelList) {
                var json = Base64Utils.encode(JsonUtils.ToJson(customer));
                cmd.CommandText = "INSERT INTO  " + this.TableName() + " (bar_code,content)  VALUES(@bar_code,@content)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@bar_code", customer.bar_code);
                cmd.Parameters.AddWithValue("@content", json);
                cmd.ExecuteNonQuery();
            }
        }

        public void UpData(Product product) {
            var conn = this.GetConn();
            var json = Base64Utils.encode(JsonUtils.ToJson(product));
            // Only content is rewritten; when no row has this bar_code the statement changes
            // nothing and raises no error.
            var sql = "UPDATE " + this.TableName() + " SET content = @content WHERE bar_code = @bar_code";
            var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@content", json);
            cmd.Parameters.AddWithValue("@bar_code", product.bar_code);
            cmd.ExecuteNonQuery();
        }

        public List<Product> Query(string where = null) {
            lock (locker) {
                var list = new List<Product>();
                var sql = "select * from " + this.TableName();
                // A null where returns every row; any other text is appended verbatim as the
                // condition after "where".
                if (where != null) {
                    sql += " where " + where;
                }
                var cmd = new SQLiteCommand(sql, this.GetConn());
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) {
                    // Column 1 is content in the CREATE order (0 bar_code, 1 content); the key
                    // column is not read back, so each Product gets bar_code from its own decoded
                    // JSON.
                    var content = reader.GetString(1);
                    var model = JsonUtils.FromJson<Product>(Base64Utils.decode(content), false);
                    list.Add(model);
                }
                return list;
            }
        }

        public void Delete(string bar_code) {
            lock (locker) {
                var sql = "delete from " + this.TableName() + " where bar_code = (@bar_code)";
                var cmd = new SQLiteCommand(sql, this.GetConn());
                cmd.Parameters.AddWithValue("@bar_code", bar_code);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
