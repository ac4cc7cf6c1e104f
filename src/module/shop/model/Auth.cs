/*
 * Holds one authority entry whose able and unable checks read the authority string.
 */
namespace lorverel.module.shop.model
{
    public class Auth
    {
        public int id { get; set; }
        public string name { get; set; } = "";
        public string no { get; set; } = "";
        public string authority { get; set; } = "";
        public string param { set; get; } = "";

        /// <summary>
        /// True only for exactly "Y", as unable is only for "N"; any other value, empty included,
        /// makes both false.
        /// </summary>
        public bool able() => !string.IsNullOrEmpty(authority) && authority.Equals("Y");

        public bool unable() => !string.IsNullOrEmpty(authority) && authority.Equals("N");
    }
}
