/*
 * Exposes a COM-visible object, marked AutoDual, whose constructor turns device print settings
 * into JSON strings in a static string store. The store holds a ticket config, a price label
 * config and the handover print setting. The store is static, so every Frame instance and the
 * static getKv/putKv share one set of values. The other static helpers read the saved token,
 * return the device serial number, and open the cash box while reporting the manual opening.
 */
#region using

using System.Runtime.InteropServices;
using lorverel.hardware;
using lorverel.module.setting;
using lorverel.net;
using lorverel.net.util;
using lorverel.util;
#endregion

namespace lorverel.module.webview
{
    [System.Runtime.InteropServices.ClassInterface(ClassInterfaceType.AutoDual)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class Frame
    {
        /// <summary>
        /// Shared by all instances; each constructor call writes the same three keys again.
        /// </summary>
        public static Map<string, string> SaveKey = new Map<string, string>();
        public Frame()
        {
            // Flags are stored as the strings "true"/"false"; loose_goods_show_num is "true" only
            // when DisplayUnits is exactly "是".
            var ticket = new TicketConfigModel()
            {
                auto = GlobalSetting.Get().DeviceSetting.OrderFinishIsPrintReceive ? "true" : "false",
                extra_linefeed = GlobalSetting.Get().DeviceSetting.ExtraFeedLineCount.ToString(),
                bottom_text = GlobalSetting.Get().DeviceSetting.ReceiptBottoInfo,
                loose_goods_show_num = GlobalSetting.Get().DeviceSetting.DisplayUnits == "是" ? "true" : "false"
            };
            string ticketProSuffix = LocalData.Get("TICKET_PRO_SUFFIX","");
            // "bar_code" gives 1 and "serialnum" gives 2; "否", an unset value (read as "") or any
            // other text gives 0.
            int suffix = ticketProSuffix switch
            {
                "否" => 0,
                "bar_code" => 1,
                "serialnum" => 2,
                _ => 0
            };
            ticket.append = suffix.ToString();
            SaveKey.Put("TICKET_SET", ticket.ToJson());
            var model = new PriceLabelConfigModel()
            {
                template_id = GlobalSetting.Get().DeviceSetting.TEemplateId, print_price_font_size =
                    GlobalSetting.Get().DeviceSetting.PrintPriceSizeFontSize,
                print_vip_price_font_size = GlobalSetting.Get().DeviceSetting.PrintVipPriceSizeFontSize, print_direction =
                    GlobalSetting.Get().DeviceSetting.PrintDirection,
                print_product_bar_code = GlobalSetting.Get().DeviceSetting.PrintProductBarCode, print_product_ZZ_type =
                    GlobalSetting.Get().DeviceSetting.PrintProductZZType
            };
            SaveKey.Put("priceLabelConfig", model.ToJson());
            var model1 = GlobalSetting.Get().DeviceSetting.PrintHandOver;
            // The handover setting is stored as it is, not serialized like the two models above.
            SaveKey.Put("handoverPrintConfig", model1);
        }

        public static string getKv(string key)
        {
            return SaveKey.Get(key);
        }
        /// <summary>
        /// Existing keys are overwritten with an explicit REPLACE; new keys are added, so the call
        /// works whether or not the key is already present.
        /// </summary>
        public static void putKv(string key, string value)
        {

            if (SaveKey.ContainsKey(key))
            {
                SaveKey.Put(key, value, KeyAlreadyExistAction.REPLACE);
            }
            else
            {
                SaveKey.Add(key, value);
            }
        }
        public static string GetToken()
        {
            return LocalData.Get("TOKEN", "");
        }

        public static string getSn()
        {
            return PubParamUtils.getSN();
        }

        public static void openCashBox()
        {
            // The drawer is opened before the manual opening is reported.
            CashBoxUtils.OpenCashBox();

            Reporter.Get().openCashBoxManual();
        }
    }

    public class RequestHttp {
        public string name { get; set; }
        public string url { get; set; }
        public string prop { get; set; }
        public Map<string, string> parameter { get; set; }
    }

    /// <summary>
    /// Every field is a string, including the flag and the line count, so the JSON carries string
    /// values.
    /// </summary>
    public class TicketConfigModel
    {
        public string auto { get; set; }
        public string append { get; set; }
        public string loose_goods_show_num { get; set; }
        public string bottom_text { get; set; }
        public string extra_linefeed { get; set; }
    }
    public class PriceLabelConfigModel
    {
        public string template_id { get; set; }
        public string print_price_font_size { get; set; }
        public string print_vip_price_font_size { get; set; }
        public string print_direction { get; set; }
        public string print_product_bar_code { get; set; }
        public string print_product_ZZ_type { get; set; }
    }
}
