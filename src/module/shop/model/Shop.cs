/*
 * Shop record that saveShop persists under SHOP_DATA; its id is what GetShopId returns and keys
 * the order-number counter.
 */
namespace lorverel.module.shop.model
{
    public class Shop
    {
        //店铺id
        public string id {get; set;}

        //总店id
        public string company_id {get; set;}

        //店铺名称
        public string name {get; set;}

        //店铺联系人
        public string user_id {get; set;}

        //店铺联系人手机
        public string tel {get; set;}

        //店铺电话
        public string shop_tel {get; set;}

        //店铺行业
        public string industry {get;set;}
        
        
        
    }
}
