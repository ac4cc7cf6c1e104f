/*
 * Company record that saveCompany persists under COMPANY_DATA and GetCompany loads back from
 * stored JSON.
 */
namespace lorverel.module.shop.model
{
    public class Company
    {
        public bool has_headquarter { get; set; }
        public string head_shop_id { get; set; }
        public string id { get; set; }
        public string industry_version { get; set; }
        public string lorsalia_industry_id { get; set; }
        public string name { get; set; }
        public string shop_number { get; set; }

    }
}
