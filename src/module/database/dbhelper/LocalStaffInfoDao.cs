/*
 * Saves staff login data per shop in the local_staff_info table, one row per shop and staff pair.
 * The password, password hash, token and session id are stored as Base64 text, and shop info is
 * stored as JSON. QueryAll returns the rows for one shop or for all shops, with those fields
 * decoded back.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.module.database.dbhelper
{
    public class LocalStaffInfoDao : BaseDBHelper<LocalStaffInfo>
    {

        protected override string TableName()
        {
            return "local_staff_info";
        }

        protected override void CreateTableIfNoExists()
        {
            SQLiteConnection conn = GetConn();
            string sql = "CREATE TABLE IF NOT EXISTS " + TableName() + "(id text primary key,shopid text, staffid text,psw text, pswMd5 text,token text,sessionsid text,shopinfo text);";
            SQLiteCommand command = new SQLiteCommand(sql, conn);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The default "" lists the rows of every shop, and any shopid that passes NotEmpty adds a
        /// parameterized filter. Columns are read by position in CREATE order, and column 0, the
        /// combined id, is not read back.
        /// </summary>
        public List<LocalStaffInfo> QueryAll(string shopid = "")
        {
            lock (locker)
            {
                SQLiteConnection conn = GetConn();
                List<LocalStaffInfo> outList = new List<LocalStaffInfo>();
                string sql = "select * from " + TableName();
                if (shopid.NotEmpty()) sql += " where shopid = @shopid";
                SQLiteCommand command = new SQLiteCommand(sql, conn);
                if (shopid.NotEmpty()) command.Parameters.AddWithValue("@shopid", shopid);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        LocalStaffInfo lsi = new LocalStaffInfo()
                        {
                            shopid = reader.GetString(1),
                            staffid = reader.GetString(2),
                            psw = reader.GetString(3),
                            pswMd5 = reader.GetString(4),
                            token = reader.GetString(5),
                            sessionsid = reader.GetString(6),
                            shopInfo = JsonUtils.FromJson<net.result.GetShopInfoResult>(reader.GetString(7), false)
                        };
                        // Reverses the Base64 applied in Insert. shopInfo needs no decoding
                        // because it was stored as plain JSON.
                        lsi.psw = Base64Utils.decode(lsi.psw);
                        lsi.pswMd5 = Base64Utils.decode(lsi.pswMd5);
                        lsi.token = Base64Utils.decode(lsi.token);
                        lsi.sessionsid = Base64Utils.decode(lsi.sessionsid);

                        outList.Add(lsi);
                    }
                    return outList;
                }
            }
        }

        /// <summary>
        /// INSERT OR REPLACE overwrites the row for the same shop and staff pair, so saving a staff
        /// member again replaces every stored column. Null fields are stored as "".
        /// </summary>
        protected override void Insert(params LocalStaffInfo[] content)
        {
            SQLiteConnection conn = GetConn();
            SQLiteCommand command = new SQLiteCommand(conn);
            foreach (LocalStaffInfo data in content)
            {
                // The key is shop id followed by staff id, so "S1" and "007" give "S1007". A null
                // part adds nothing to the concatenation.
                string id = data.shopid + data.staffid;
                string psw = Base64Utils.encode(data.psw);
                string pswMd5 = Base64Utils.encode(data.pswMd5);
                string token = Base64Utils.encode(data.token);
                string sessionsid = Base64Utils.encode(data.sessionsid);
                string shopInfo = JsonUtils.ToJson(data.shopInfo);
                string sql = "INSERT OR REPLACE INTO  " + TableName() + " (id,shopid,staffid,psw,pswMd5,token,sessionsid,shopinfo) VALUES(@id,@shopid,@staffid,@psw,@pswMd5,@token,@sessionsid,@shopinfo)";
                command.CommandText = sql;
                command.Parameters.Clear();
                command.Parameters.AddWithValue("@id", id ?? "");
                command.Parameters.AddWithValue("@shopid", data.shopid ?? "");
                command.Parameters.AddWithValue("@staffid", data.staffid ?? "");
                command.Parameters.AddWithValue("@psw", psw ?? "");
                command.Parameters.AddWithValue("@pswMd5", pswMd5 ?? "");
                command.Parameters.AddWithValue("@token", token ?? "");
                command.Parameters.AddWithValue("@sessionsid", sessionsid ?? "");
                command.Parameters.AddWithValue("@shopinfo", shopInfo ?? "");
                command.ExecuteNonQuery();
            }

        }

        public override void Insert(List<LocalStaffInfo> list)
        {
            Insert(list.ToArray());
        }
    }
}
