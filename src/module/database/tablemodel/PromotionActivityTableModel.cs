/*
 * Row model with an integer id and a string content. The one-argument constructor sets only
 * content and leaves id at zero.
 */
namespace lorverel.module.database.tablemodel
{
    public class PromotionActivityTableModel
    {
        //自增id
        public int id { get; set; }

        public string content { get; set; }

        public PromotionActivityTableModel(string data)
        {
            this.content = data;
        }

        public PromotionActivityTableModel()
        {
        }
    }
}
