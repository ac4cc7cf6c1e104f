/*
 * Maps a takeaway order's status string to a background brush and a text brush for display,
 * alongside plain string fields that hold the order data. Both brush properties recompute on every
 * read, so a changed status shows the matching colours the next time a binding reads them.
 */
using System.Windows;
using System.Windows.Media;

namespace lorverel.module.order.model
{
    /// <summary>
    /// 外卖订单
    /// </summary>
    public class OrderDelivery
    {
        public string id { get; set; }
        public string no { get; set; }
        public string type { get; set; }
        public string price { get; set; }
        public string original_price { get; set; }
        public string status { get; set; }
        public string tel { get; set; }
        public string day_serial_num { get; set; }
        public string create_time { get; set; }
        public string order_type { get; set; }
        public string service_time { get; set; }
        public string code { get; set; }
        public string delivery_type { get; set; }
        /// <summary>
        /// A new SolidColorBrush is built on each read and nothing is cached, so anything holding
        /// an earlier brush keeps the old colour after the status changes.
        /// </summary>
        public SolidColorBrush BrushBdBackColor { get => GetBdBackColor(); }
        public SolidColorBrush BrushFontColor { get => GetFontColor(); }

        /// <summary>
        /// Only "待确认" and "制作中" get their own background. "待提货", "配送中", "待售后" and every other
        /// status, including null (a null string matches no case), all end on RGB 245,247,255, the
        /// same value as the default branch.
        /// </summary>
        private SolidColorBrush GetBdBackColor()
        {
            SolidColorBrush result;
            switch (status)
            {
                case "待确认":
                    result = new SolidColorBrush
                    {
                        Color = Color.FromRgb(255, 244, 240)
                    };
                    break;
                case "制作中":
                    result = new SolidColorBrush
                    {
                        Color = Color.FromRgb(245, 245, 245)
                    };
                    break;
                case "待提货":
                    result = new SolidColorBrush
                    {
                        Color = Color.FromRgb(245, 247, 255)
                    };
                    break;
                case "配送中":
                    result = new SolidColorBrush
                    {
                        Color = Color.FromRgb(245, 247, 255)
                    };
                    break;
                case "待售后":
                    result = new SolidColorBrush
                    {
                        Color = Color.FromRgb(245, 247, 255)
                    };
                    break;
                default:
                    result = new SolidColorBrush
                    {
                        Color = Color.FromRgb(245, 247, 255)
                    };
                    break;
            }
            return result;
        }


        /// <summary>
        /// Text colour follows the same split: "待确认" gives RGB 255,102,51 and "制作中" gives 2,180,94.
        /// All other statuses, null included, give 75,116,255. A status that needs its own colour
        /// therefore needs a case both here and in GetBdBackColor.
        /// </summary>
        private SolidColorBrush GetFontColor()
        {
            SolidColorBrush result;
            switch (status)
            {
                case "待确认":
                    result = new SolidColorBrush
                    {
                        Color = Color.FromRgb(255, 102, 51)
                    };
                    break;
                case "制作中":
                    result = new SolidColorBrush
                    {
                        Color = Color.FromRgb(2, 180, 94)
                    };
                    break;
                case "待提货":
                    result = new SolidColorBrush
                    {
                        Color = Color.FromRgb(75, 116, 255)
                    };
                    break;
                case "配送中":
                    result = new SolidColorBrush
                    {
                        Color = Color.FromRgb(75, 116, 255)
                    };
                    break;
                case "待售后":
                    result = new SolidColorBrush
                    {
                        Color = Color.FromRgb(75, 116, 255)
                    };
                    break;
                default:
                    result = new SolidColorBrush
                    {
                        Color = Color.FromRgb(75, 116, 255)
                    };
                    break;
            }
            return result;
        }
    }
}
