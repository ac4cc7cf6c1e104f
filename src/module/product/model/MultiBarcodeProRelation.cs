/*
 * Links a product id and its main bar_code to one extra barcode.
 */
namespace lorverel.module.product.model {
    public class MultiBarcodeProRelation {
        public string proid { get; set; }
        public string multi_bar_code { get; set; }
        public string bar_code { get; set; }
        public MultiBarcodeProRelation() {
        }
    }
}
