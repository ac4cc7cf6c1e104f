/*
 * Login reply with everything on the envelope: the token and session id, the cashier, shop and
 * staff lists, permission lists and configuration, payment merchant identifiers, and per-merchant
 * display settings.
 */
using lorverel.net.Result;
using lorverel.module.shop.model;
using System.Collections.Generic;

namespace lorverel.net.result
{
    public class LoginResult : BaseResult
    {
        public string jwt_token { get; set; }
        public string sessionid { get; set; }

        public string latest_version_id { get; set; }

        // 收银员信息
        public Staff staff { get; set; }

        // 门店列表
        public List<Shop> shoplist { get; set; }

        // 员工列表
        public List<Staff> staff_list { get; set; }

        // 权限
        public List<Auth> process_auth_list { get; set; }

        // 权限配置
        public List<StaffAuth> staff_permission_config { get; set; }

        // 支付宝商户号
        public string ali_mch_id { get; set; }
        public string shop_smid { get; set; }

        // 根据商家配置
        public string shoplogo_url { get; set; }
        /// <summary>
        /// Initialised to "bar_code", so a response that omits the field keeps that value.
        /// </summary>
        public string print_ticket_product_append { get; set; } = "bar_code";

        /// <summary>
        /// A public field rather than a property, initialised to the no text. Newtonsoft also fills
        /// public fields by default, so a value present in the response replaces it.
        /// </summary>
        public string handover_not_print = "否";

        // 根据配置
        public string open_online_mall { get; set; }

        // 根据配置
        // app_id
        public string auth_app_id { get; set; }
    }
}
