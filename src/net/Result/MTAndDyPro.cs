/*
 * Plain data holder for a product id, a SKU number and a quantity, all as text.
 */
namespace lorverel.net.result
{
	public class MTAndDyPro
	{
		public string proid { get; set; }
		public string sku_no { get; set; }
		public string num { get; set; }
	}
}
