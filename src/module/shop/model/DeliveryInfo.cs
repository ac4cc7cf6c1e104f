/*
 * Holds a delivery distance, price and time, each kept as a string.
 */
namespace lorverel.module.shop.model
{
    public class DeliveryInfo
    {
        public string delivery_distance { get; set; }
        public string delivery_price { get; set; }
        public string delivery_time { get; set; }
    }
}
