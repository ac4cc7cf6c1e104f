/*
 * Category record; UIInfo joins the code and the name with a tab for display.
 */
namespace lorverel.module.product.model {

    public class Cate {
        public string? id { get; set; }
        public string code { get; set; }
        public string category_name { get; set; }

        public string UIInfo => code + "\t" + category_name;

        public Cate() { }

    }
}
