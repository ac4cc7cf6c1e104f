/*
 * Stores one staff member's shop and staff ids, psw and pswMd5, token, session id and a
 * GetShopInfoResult snapshot.
 */
using lorverel.net.result;

namespace lorverel.module.shop.model
{
    public class LocalStaffInfo
    {
        public string shopid { get; set; }

        public string staffid { get; set; }
        public string psw { get; set; }
        public string pswMd5 { get; set; }
        public string token { get; set; }
        public string sessionsid { get; set; }
        public GetShopInfoResult shopInfo { get; set; }
    }
}
