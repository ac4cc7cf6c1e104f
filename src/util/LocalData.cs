/*
 * Static key-value store for the current shop, with an in-memory cache in front of a per-shop
 * ShopConfigDao table. Init must run first. Until Init gets a non-empty shop id, Get returns the
 * default for every key. Put writes to the cache and then through to the database.
 */
using lorverel.module.database.dbhelper;

namespace lorverel.util
{
    public static class LocalData
    {
        private static string _shopId;
        
        public static void Init(string shopId)
        {
            _shopId = shopId;
            sMapCache.Clear();
            Config.Set("SHOP_ID", _shopId, "lorsalia_lorverel");
            if (string.IsNullOrEmpty(shopId))
                return;
            var dao=Dao();
            sMapCache.PutAll(dao.InitAndQueryData());
            // Logs and the daily serial number read the shop id through Get("SHOP_ID").
            sMapCache.Put(LocalDataKey.SHOP_ID, shopId);
        }
        
        public static void Put(string key ,object value, float expireDay=0)
        {
            // Both lock sites use the same string literal, which the runtime interns to one
            // object, so Put and Get exclude each other.
            lock ("localDataOp")
            {
                long expire = 0;
                if (expireDay > 0)
                {
                    // expireDay becomes an absolute seconds timestamp: 1.5 days gives now +
                    // 129600. Zero or a negative value passes 0.
                    expire = DateUtils.getTimeStampSeconds()+ (long) (expireDay * 3600 * 24);
                }

                var val = value != null ? value.ToString() : null; 
                if(val==null)
                    val = "";
                var v = val;
                sMapCache.Put(key,v);
                Dao().SetValue(key, v, expire);
            }
        }

        public static void PutObj(string key, object value)
        {
            Put(key,JsonUtils.ToJson(value));
        }
        
        public static string Get(string key, string def = "")
        {
            lock ("localDataOp")
            {
                if (string.IsNullOrEmpty(_shopId))
                {
                    return def;
                }
            
                if(sMapCache.ContainsKey(key))
                    return sMapCache.Get(key) ?? def;
                // A cache miss queries the database once and caches the result, even a null, so
                // later reads of that key return the default without another query.
                var val= Dao().QueryValue(key);
                sMapCache.Put(key,val);
                return val ?? def;
            }
        }

        public static T Get<T>(string key)
        {
            return JsonUtils.FromJson<T>(Get(key));
        }
        
        public static int GetInt(string key)
        {
            return DecimalUtils.ParseInt(Get(key));
        }

        private static ShopConfigDao Dao()
        {
            return DaoManager.Get().ShopConfigDao(_shopId);
        }

        private static Map<string, string> sMapCache=new Map<string, string>();
    }
}
