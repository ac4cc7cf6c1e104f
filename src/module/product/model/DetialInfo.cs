/*
 * Holds a name and a URL; LabelPrintProduct uses it for its main field.
 */
namespace lorverel.module.product.model {
    public class DetialInfo {
        public string? name { get; set; }
        public string? url { get; set; }

        public DetialInfo() {
        }
    }
}
