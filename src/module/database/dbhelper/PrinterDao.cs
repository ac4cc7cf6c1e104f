/*
 * Keeps a printer table in a separate database file, brabera_global.db under DATA_SOURCE, chosen
 * by the DbPath override. Insert stores printers as plain JSON with an autoincrement id, but
 * QueryAll reads nothing from the table.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using lorverel.hardware.printer.model;
using lorverel.util;

namespace lorverel.module.database.dbhelper {
    public class PrinterDao : BaseDBHelper<Printer> {
        protected override string TableName() {
            return "printer";
        }

        protected override void CreateTableIfNoExists() {
            var conn = this.GetConn();
            var exsits = this.Exists();
            var sql = "CREATE TABLE IF NOT EXISTS " + this.TableName() + "(id integer  primary key autoincrement,content text);";
            var cmd = new SQLiteCommand(sql, conn);
            cmd.ExecuteNonQuery();
        }

        public List<Printer> QueryAll() {
            // Returns a one-item list holding Printer.getInnerPrinter(), whatever rows the table
            // holds.
            return new List<Printer>() {Printer.getInnerPrinter()};
        }

        protected override void Insert(params Printer[] printers) {
            var conn = this.GetConn();
            var cmd = new SQLiteCommand(conn);
            foreach (var printer in printers) {
                cmd.CommandText = "INSERT INTO  " + TableName() + " (content)  VALUES(@content)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@content", JsonUtils.ToJson(printer));
                cmd.ExecuteNonQuery();
            }
        }

        protected override string DbPath() {
            // Among these DAOs, only this one overrides DbPath, so its table lives in this file
            // instead of the base class's default.
            return DATA_SOURCE + "/brabera_global.db";
        }
    }
}
