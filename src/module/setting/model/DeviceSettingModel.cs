/*
 * Plain data for the device settings, edited through DeviceSetting. Strings given no initializer
 * start as null, and the ints and bools start as 0 and false; rates and the LED baud are kept as
 * strings.
 */
namespace lorverel.module.setting.model
{
	public class DeviceSettingModel
	{
		public int print_type { get; set; }
		public string print_spe { get; set; } = "58mm";
		public bool auto_cut_paper { get; set; }
		public int extra_feed_line_count { get; set; } = 2;
		public string receipt_bottom_info { get; set; }
		public bool order_finish_is_print_receive { get; set; } = true;
		public string display_units { get; set; } = "是";
		public string printer_device_port { get; set; } = "lpt1";
		/// <summary>
		/// Empty, unlike the other port defaults, so the LED watcher stays unregistered until a
		/// port is set through DeviceSetting.
		/// </summary>
		public string led_port { get; set; } = "";
		public string led_baud_rate { get; set; } = "2400";
		public string usb_printer_name { get; set; } = "";
		public string usb_price_tag_printer_name { get; set; } = "";
		public string net_printer_ip { get; set; } = "";
		/// <summary>
		/// Defaults to 9100; ser_printer_port below defaults to 9600.
		/// </summary>
		public int net_printer_port { get; set; } = 9100;
		public int ser_printer_port { get; set; } = 9600;
		public string cash_box_device_port { get; set; } = "lpt1";
		public string scale_port { get; set; } = "无";
		public string scale_brand { get; set; } = "无";
		public string ele_scale_rate { get; set; } = "9600";
		public string template_id { get; set; }
		public string print_price_font_size { get; set; }
		public string print_vip_price_font_size { get; set; }
		public string print_direction { get; set; }
		public string print_product_bar_code { get; set; }
		public string print_product_ZZ_type { get; set; }
		public bool is_fresh_versions { get; set; }
		public string custom_page_print_model { get; set; }
		public string print_hand_over { get; set; } = "打印";
	}
}
