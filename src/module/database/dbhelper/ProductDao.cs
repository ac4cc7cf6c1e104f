/*
 * Stores raw product strings in product_json as Base64 text under an autoincrement id. QueryAll
 * selects only the content column and decodes every row back to the string that was given to
 * Insert.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using lorverel.module.product.model;
using lorverel.util;

namespace lorverel.module.database.dbhelper {
    public class ProductDao : BaseDBHelper<string> {

        protected override string TableName() {
            return "product_json";
        }

        protected override void CreateTableIfNoExists() {
            var conn = this.GetConn();
            var sql = "CREATE TABLE IF NOT EXISTS " + this.TableName() + "(id integer  primary key autoincrement, content text);";
            var cmd = new SQLiteCommand(sql, conn);
            cmd.ExecuteNonQuery();
        }

        public List<string> QueryAll() {
            var conn = this.GetConn();
            var list = new List<string>();
            var sql = "select content from " + this.TableName();
            var cmd = new SQLiteCommand(sql, conn);
            using (var reader = cmd.ExecuteReader()) {
                while (reader.Read()) {
                    // Only content is selected, so column 0 here is content, not id.
                    var content = reader.GetString(0);
                    var model = Base64Utils.decode(content);
                    list.Add(model);
                }
                return list;
            }
        }

        protected override void Insert(params string[] content) {
            var conn = this.GetConn();
            var cmd = new SQLiteCommand(conn);
            // Each string adds a new row; with an autoincrement key nothing is deduplicated, so
            // inserting the same string twice stores it twice.
            foreach (var customer in content) {
                var json = Base64Utils.encode(customer);
                cmd.CommandText = "INSERT INTO  " + TableName() + " (content)  VALUES('" + json + "')";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Converts to an array so list callers and params callers share one insert path.
        /// </summary>
        public override void Insert(List<string> list) {
            this.Insert(list.ToArray());
        }
    }
}
