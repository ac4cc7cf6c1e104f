/*
 * Holds promotion activity data in promotion_activity as Base64-encoded content rows under
 * autoincrement ids. Update replaces the table's contents with one model by calling the inherited
 * DeleteAll and then Insert. Query reads the rows back as PromotionPlanTableModel objects,
 * decoding content.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using lorverel.module.database.tablemodel;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.module.database.dbhelper {
    public class PromotionActivityDao : BaseDBHelper<PromotionActivityTableModel> {
        protected override string TableName() {
            return "promotion_activity";
        }

        protected override void CreateTableIfNoExists() {
            var conn = this.GetConn();
            var sql = "CREATE TABLE IF NOT EXISTS " + this.TableName() + "(id integer  primary key autoincrement,content text);";
            var cmd = new SQLiteCommand(sql, conn);
            cmd.ExecuteNonQuery();
        }

        public void Update(PromotionActivityTableModel model) {
            // A null model leaves the stored rows untouched; otherwise delete and insert run as
            // separate statements, so a failed insert after DeleteAll leaves the table empty.
            if (model == null) return;
            DeleteAll();
            Insert(model);
        }

        protected override void Insert(params PromotionActivityTableModel[] content) {
            var conn = this.GetConn();
            var cmd = new SQLiteCommand(conn);
            foreach (var customer in content) {
                // Only the model's content is stored; any other fields it has are dropped and the
                // id comes from autoincrement.
                var json = Base64Utils.encode(customer.content);
                cmd.CommandText = "INSERT INTO  " + TableName() + " (content)  VALUES('" + json + "')";
                cmd.ExecuteNonQuery();
            }
        }

        public override void Insert(List<PromotionActivityTableModel> list) {
            this.Insert(list.ToArray());
        }
        /// <summary>
        /// Returns the plan table model type, filling only id and content from each row.
        /// </summary>
        public List<tablemodel.PromotionPlanTableModel> Query() {
            var conn = this.GetConn();
            var list = new List<tablemodel.PromotionPlanTableModel>();
            var sql = "select * from " + this.TableName();
            var cmd = new SQLiteCommand(sql, conn);
            using (var reader = cmd.ExecuteReader()) {
                while (reader.Read())
                {
                    // Columns follow the CREATE order: 0 id, 1 content.
                    var model = new tablemodel.PromotionPlanTableModel {
                        id = reader.GetInt32(0),
                        content = reader.GetString(1),
                    };
                    model.content = Base64Utils.decode(model.content);
                    list.Add(model);
                }

                return list;
            }
        }
    }
}
