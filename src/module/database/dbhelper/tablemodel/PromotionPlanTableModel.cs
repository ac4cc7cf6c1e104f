/*
 * Row model for promotion plans: an integer id and a content string that the one-argument
 * constructor sets directly.
 */
using lorverel.util;

namespace lorverel.module.database.dbhelper.tablemodel
{
    public class PromotionPlanTableModel
    {
        public int id { get; set; }

        public string content { get; set; }


        public PromotionPlanTableModel(string data)
        {
            content = data;
        }

        public PromotionPlanTableModel()
        {

        }
    }
}
