/*
 * Keeps offline orders in the offline_order table: each row holds an order number, its content
 * Base64-encoded, an order_type status and a manual-affirm flag. Insert writes order_type 0,
 * UpdataByNo sets another status for given numbers, QueryTypeByNo reads that status back and
 * DeleteByNo removes rows. QueryAll decodes content back to plain text and fills id, no and the
 * flag, but not order_type. The constructor adds the isManuallyAffirm column to a table that lacks
 * it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using lorverel.module.order.model;
using lorverel.util;

namespace lorverel.module.database.dbhelper {
    public class OfflineOrderDao : BaseDBHelper<OffLineOrder> {
        public OfflineOrderDao() {
            // Runs on every construction; where the column already exists SQLite rejects the
            // duplicate ADD COLUMN and the empty catch swallows that, so only a table without the
            // column is changed.
            try {
                var conn = this.GetConn();
                var add_sql = "ALTER TABLE " + this.TableName() + " ADD COLUMN isManuallyAffirm INTEGER";
                var cmdadd = new SQLiteCommand(add_sql, conn);
                cmdadd.ExecuteNonQuery();
            }
            catch (Exception e) {
            }
        }

        protected override string TableName() {
            return "offline_order";
        }

        protected override void CreateTableIfNoExists() {
            var conn = this.GetConn();
            // no carries no unique constraint, so one order number can sit in several rows;
            // UpdataByNo and DeleteByNo act on all of them, while QueryTypeByNo reads only the
            // first it finds.
            var sql = "CREATE TABLE IF NOT EXISTS " + this.TableName() + "(id integer  primary key autoincrement,no text, content text, order_type integer, isManuallyAffirm integer)";
            var cmd = new SQLiteCommand(sql, conn);
            cmd.ExecuteNonQuery();
        }

        public List<OffLineOrder> QueryAll() {
            lock (locker) {
                var conn = this.GetConn();
                var list = new List<OffLineOrder>();
                var sql = "select * from " + this.TableName();
                var cmd = new SQLiteCommand(sql, conn);
                using (var reader = cmd.ExecuteReader()) {
                    while (reader.Read()) {
                        // Column indexes follow the CREATE order: 0 id, 1 no, 2 content, 3
                        // order_type, 4 isManuallyAffirm. A column added by ALTER holds NULL on
                        // old rows, which reads as false.
                        var model = new OffLineOrder() {
                            id = reader.GetInt32(0),
                            no = reader.GetString(1),
                            content = reader.GetString(2),
                            isManuallyAffirm = !reader.IsDBNull(4) && reader.GetInt32(4) == 1
                        };
                        // Only content is stored Base64-encoded; decoding it here hands callers
                        // the same text that was given to Insert.
                        model.content = Base64Utils.decode(model.content);
                        list.Add(model);
                    }
                    return list;
                }
            }
        }

        protected override void Insert(params OffLineOrder[] content) {
            var conn = this.GetConn();
            var cmd = new SQLiteCommand(conn);
            foreach (var customer in content) {
                // The bool is stored as 1 or 0, matching the == 1 test in QueryAll.
                var isManuallyAffirm = customer.isManuallyAffirm ? 1 : 0;
                var json = Base64Utils.encode(customer.content);
                cmd.CommandText = string.Format("INSERT INTO  {0} (no,content,order_type,isManuallyAffirm)  VALUES(@no,@content,@order_type,@isManuallyAffirm)",
                    this.TableName());
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@no", customer.no);
                cmd.Parameters.AddWithValue("@content", json);
                // New rows start at order_type 0, which is also what QueryTypeByNo returns when no
                // row matches, so to that method a fresh order and an absent one look alike.
                cmd.Parameters.AddWithValue("@order_type", 0);
                cmd.Parameters.AddWithValue("@isManuallyAffirm", isManuallyAffirm);
                cmd.ExecuteNonQuery();
            }
        }


        public void UpdataByNo(string[] nos, int status = 1) {
            try {
                lock (locker) {
                    var conn = this.GetConn();
                    foreach (var no in nos) {
                        // Each number gets its own command; status is formatted into the SQL as an
                        // integer while the number goes through a parameter. With the default
                        // status, UpdataByNo(new[]{"A","B"}) runs two UPDATEs that set order_type
                        // = 1.
                        var cmd = new SQLiteCommand(conn) {
                            CommandText = string.Format("UPDATE {0} SET order_type = {1} WHERE no = @no", this.TableName(),
                                status)
                        };
                        cmd.Parameters.AddWithValue("@no", no);

                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e) {
                // Errors are logged along with the numbers and not rethrown, so numbers earlier in
                // the array stay updated when a later one fails.
                LogHelper.Error(e, "UpdataByNo异常：" + JsonUtils.ToJson(nos));
            }
        }

        public int QueryTypeByNo(string no) {
            lock (locker) {
                var conn = this.GetConn();
                // With LIMIT 1 and the return inside the loop, only the first matching row's
                // order_type (column 3) comes back; no match gives 0.
                var sql = "select * from " + this.TableName() + string.Format(" WHERE no = @no LIMIT {0}", 1);
                var cmd = new SQLiteCommand(sql, conn);
                cmd.Parameters.AddWithValue("@no", no);
                using (var reader = cmd.ExecuteReader()) {
                    while (reader.Read()) {
                        return reader.GetInt32(3);
                    }
                    return 0;
                }
            }
        }

        public override void Insert(List<OffLineOrder> list) {
            // Converts the list to an array and reuses the params overload, which does not take
            // the locker.
            this.Insert(list.ToArray());
        }

        /// <summary>
        /// An empty call touches no rows.
        /// </summary>
        public void DeleteByNo(params string[] nos) {
            try {
                lock (locker) {
                    var conn = this.GetConn();

                    foreach (var no in nos) {
                        var cmd = new SQLiteCommand(conn) {
                            CommandText = "DELETE FROM  " + this.TableName() + " WHERE no = @no"
                        };
                        cmd.Parameters.AddWithValue("@no", no);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e) {
                // As in UpdataByNo, failures are logged, not thrown, and deletions already done
                // for earlier numbers remain.
                LogHelper.Error(e, "DeleteByNo异常：" + JsonUtils.ToJson(nos));
            }
        }
    }
}
