/*
 * Holds a single name value.
 */
namespace lorverel.module.product.model {

    public class modeName {
        public string name { get; set; }

        public modeName() { }

    }
}
