/*
 * Stores OpLogModel records in op_log as flag_id plus Base64-encoded JSON. Query pages through
 * rows with limit and offset and hands each row to the virtual ReadRecord, which a subclass such
 * as OpDetailLogDao overrides for its own column layout, so Query itself reads no columns. Delete
 * removes rows by flag_id in one statement. Query and Delete hold locker; Insert does not.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.module.database.dbhelper {
    public class OpLogDao : BaseDBHelper<OpLogModel> {
        protected override string TableName() {
            return "op_log";
        }

        protected override void CreateTableIfNoExists() {
            var conn = this.GetConn();
            // flag_id is the primary key, so inserting a model whose flag_id is already stored
            // fails.
            var sql = "CREATE TABLE IF NOT EXISTS " + this.TableName() + "(flag_id varchar primary key , content varchar);";
            var cmd = new SQLiteCommand(sql, conn);
            cmd.ExecuteNonQuery();
        }

        protected override void Insert(params OpLogModel[] modelList) {
            var conn = this.GetConn();
            var cmd = new SQLiteCommand(conn);
            foreach (var model in modelList) {
                var json = Base64Utils.encode(JsonUtils.ToJson(model));
                cmd.CommandText = "INSERT INTO  " + this.TableName() + " (flag_id,content)  VALUES(@flag_id,@content)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@flag_id", model.flag_id);
                cmd.Parameters.AddWithValue("@content", json);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 查询前limit条日志记录
        /// </summary>
        /// <param name="limit">个数</param>
        /// <param name="offset"></param>
        /// <param name="where">查询条件</param>
        /// <returns></returns>
        public List<OpLogModel> Query(int limit = 500, int offset = 0, string where = null) {
            lock (locker) {
                var models = new List<OpLogModel>();
                var sql = "select * from " + this.TableName();
                // A null where reads all rows; otherwise the text is added verbatim, and limit and
                // offset follow it, so the condition must not bring its own LIMIT.
                if (where != null) {
                    sql += " where " + where;
                }

                // Paging example: limit 500 offset 0 gives the first 500 rows and offset 500 the
                // next 500. There is no ORDER BY, so the order is whatever SQLite returns.
                sql += $" limit {limit} offset {offset}";
                var cmd = new SQLiteCommand(sql, this.GetConn());
                using var reader = cmd.ExecuteReader();


                while (reader.Read()) {
                    var model = ReadRecord(reader);
                    models.Add(model);
                }

                return models;
            }
        }

        /// <summary>
        /// Base layout is 0 flag_id, 1 content; the key column overwrites flag_id from the JSON.
        /// </summary>
        protected virtual OpLogModel ReadRecord(SQLiteDataReader reader) {
            var flagId = reader.GetString(0);
            var content = reader.GetString(1);
            var model = JsonUtils.FromJson<OpLogModel>(Base64Utils.decode(content), false);
            model.flag_id = flagId;
            return model;
        }

        /// <summary>
        /// 删除词条日志
        /// </summary>
        public void Delete(List<OpLogModel> list) {
            lock (locker) {
                var cmd = new SQLiteCommand(this.GetConn());
                var names = new List<string>();
                // A null list, or one whose flag_ids are all null or empty, returns before any SQL
                // runs.
                if (list != null) {
                    foreach (var model in list) {
                        if (!string.IsNullOrEmpty(model.flag_id)) {
                            // Each id gets its own numbered parameter, so three ids produce "in
                            // (@flag_id0,@flag_id1,@flag_id2)".
                            var name = "@flag_id" + names.Count;
                            names.Add(name);
                            cmd.Parameters.AddWithValue(name, model.flag_id);
                        }
                    }
                }

                if (names.Count == 0) {
                    return;
                }

                cmd.CommandText = "delete from " + TableName() + " where flag_id in (" + string.Join(",", names) + ")";
                var annex = cmd.ExecuteNonQuery();
                // list.Count also counts entries skipped above for an empty flag_id, and ids with
                // no row delete nothing; either makes the numbers differ, and a difference only
                // logs a warning.
                if (annex != list.Count) {
                    LogHelper.Warn("删除条数不一致");
                }
            }
        }
    }
}
