/*
 * One product entry of a plan. PromotionUtils matches its product_id, built as the product id, a
 * '|' and any nonzero SKU number, and uses price as the special price.
 */
namespace lorverel.module.promotion.promotionplan
{
    public class PromotionPlanPro
    {
        public int id { get; set; }
        public string promotion_no { get; set; }
        public string product_id { get; set; }
        public double original_price { get; set; }
        public double price { get; set; }
        public double discount { get; set; }
        
        public string create_time { get; set; }
    
        public string return_rate { get; set; }
    }
}
