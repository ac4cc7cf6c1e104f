/*
 * Records order numbers in orderno_info, a single text primary-key column, so Exists can tell
 * whether a number is stored. Insert writes all numbers in one multi-row INSERT built from quoted
 * literals.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace lorverel.module.database.dbhelper {
    public class OrderNoDao : BaseDBHelper<string> {
        protected override string TableName() {
            return "orderno_info";
        }

        protected override void CreateTableIfNoExists() {
            var conn = this.GetConn();
            var sql = "CREATE TABLE IF NOT EXISTS " + this.TableName() + "(orderno text primary key);";
            var cmd = new SQLiteCommand(sql, conn);
            cmd.ExecuteNonQuery();
            var sql1 = $" CREATE INDEX IF NOT EXISTS orderno on {this.TableName()} (orderno);";
            cmd = new SQLiteCommand(sql1, conn);
            cmd.ExecuteNonQuery();
        }

        protected override void Insert(params string[] content) {
            var conn = this.GetConn();
            var cmd = new SQLiteCommand(conn);
            // One VALUES group per number with quotes doubled: "A1" and "O'B" give "( 'A1' ),(
            // 'O''B' ),". A null becomes ( '' ).
            var param = content.Aggregate("", (current, c) => current + "( '" + c?.Replace("'", "''") + "' )," );
            // Drops the trailing comma. An empty input leaves an empty string, so nothing is
            // inserted.
            if (param.Length == 0) return;
            param = param.Remove(param.Length - 1);
            // orderno is the primary key, so a duplicate within the batch or one already stored
            // fails the whole statement and none of the batch is inserted.
            cmd.CommandText = "INSERT INTO " + this.TableName() + " (orderno) VALUES " + param;
            cmd.ExecuteNonQuery();
        }

        public override void Insert(List<string> list) {
            this.Insert(list.ToArray());
        }

        public bool Exists(string orderNo) {
            var conn = this.GetConn();
            var sql = "SELECT EXISTS(SELECT 1 FROM " + this.TableName() + " WHERE orderno = @orderno)";
            var cmd = new SQLiteCommand(sql, conn);
            cmd.Parameters.AddWithValue("@orderno", orderNo);
            // SQLite's EXISTS yields integer 0 or 1, which System.Data.SQLite returns as a long;
            // hence the cast before the comparison.
            return (long) cmd.ExecuteScalar() == 1;
        }
    }
}
