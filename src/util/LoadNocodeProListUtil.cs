/*
 * Fetches every NoCodePro item from the server synchronously and groups them by group_id, plus a
 * "-1" group of frequently used items. It stores the raw list as JSON in LocalData and swaps the
 * grouped map into ProPool. If the request fails, it returns false and changes nothing.
 */
using System;
using System.Collections.Generic;
using lorverel.module.product;
using lorverel.module.product.model;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;

namespace lorverel.util
{
    public class LoadNocodeProListUtil
    {
        public static bool LoadNocodeProList()
        {
            var result= new List<NoCodePro>(); 
            var r = HttpRequester.PostSync<GetNoCodeProResult>(ApiClient.GET_ALLNONSTANDAR_PRODUCT
                , new ParamsMap());
            if (!r.IsSucceed())
                return false;
            result = r.result;
            var map = new Map<string, List<NoCodePro>>();
            foreach (var noCodePro in result)
            {
                // An item with is_used_often == 1 is also filed under its own group below, so it
                // can appear in two lists.
                if (noCodePro.is_used_often == 1)
                {
                    if (map.ContainsKey("-1"))
                    {
                        map.Get("-1").Add(noCodePro);
                    }
                    else
                    {
                        map.Put("-1", new List<NoCodePro>{noCodePro}, KeyAlreadyExistAction.REPLACE);
                    }
                }

                var groupId = noCodePro.group_id;
                // Items with an empty group_id stay only in "-1" (if often used) and in the stored
                // raw list.
                if (!groupId.NotEmpty())
                    continue;
                if (map.ContainsKey(groupId))
                {
                    map.Get(groupId).Add(noCodePro);
                }
                else
                {
                    map.Put(groupId, new List<NoCodePro>{}, KeyAlreadyExistAction.REPLACE);

                    map.Get(groupId).Add(noCodePro);
                }
            }
            LocalData.PutObj("NOT_CODE_PRO_JSON",result);
            ProPool.Get().Replace(map);
            return true;
        }
    }
}
