/*
 * Holds promotion plan data in promotion_plan as Base64-encoded content rows under autoincrement
 * ids. Update replaces the stored rows with one model via the inherited DeleteAll and then Insert,
 * and Query decodes each row back into a model carrying its id and content.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using lorverel.module.database.tablemodel;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.module.database.dbhelper {
    public class PromotionPlanDao : BaseDBHelper<tablemodel.PromotionPlanTableModel> {
        protected override string TableName() {
            return "promotion_plan";
        }

        protected override void CreateTableIfNoExists() {
            var conn = this.GetConn();
            var sql = "CREATE TABLE IF NOT EXISTS " + this.TableName() + "(id integer  primary key autoincrement,content text);";
            var cmd = new SQLiteCommand(sql, conn);
            cmd.ExecuteNonQuery();
        }

        public void Update(tablemodel.PromotionPlanTableModel model) {
            // A null model leaves the stored rows untouched; otherwise the delete and insert are
            // separate statements, so a failed insert after DeleteAll leaves the table empty.
            if (model == null) return;
            DeleteAll();
            Insert(model);
        }

        protected override void Insert(params tablemodel.PromotionPlanTableModel[] content) {
            var conn = this.GetConn();
            var cmd = new SQLiteCommand(conn);
            foreach (var customer in content) {
                // Only content is stored; the model's own id is not written, and each row gets a
                // fresh autoincrement id.
                var json = Base64Utils.encode(customer.content);
                cmd.CommandText = "INSERT INTO  " + TableName() + " (content)  VALUES('" + json + "')";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Converts to an array so list callers reach the same params insert path.
        /// </summary>
        public override void Insert(List<tablemodel.PromotionPlanTableModel> list) {
            this.Insert(list.ToArray());
        }

        public List<tablemodel.PromotionPlanTableModel> Query() {
            var conn = this.GetConn();
            var list = new List<tablemodel.PromotionPlanTableModel>();
            var sql = "select * from " + this.TableName();
            var cmd = new SQLiteCommand(sql, conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) {
                var model = new tablemodel.PromotionPlanTableModel();
                // Columns follow the CREATE order: 0 id, 1 content; content is decoded from Base64
                // before the model is returned.
                model.id = reader.GetInt32(0);
                model.content = reader.GetString(1);
                model.content = Base64Utils.decode(model.content);
                list.Add(model);
            }
            return list;
        }
    }
}
