/*
 * Exposes the device options held in a DeviceSettingModel as properties. Every getter reads the
 * model from GetModel, and every setter writes one field and then calls Save2Local, even when the
 * value is unchanged. The LED port and baud setters also register the LED event watcher.
 */
using System;
using lorverel.hardware.led;
using lorverel.module.setting.model;

namespace lorverel.module.setting
{
    public class DeviceSetting : BaseSetting<DeviceSettingModel>
    {
        /// <summary>
        /// A paper spec string; the model default is 58mm.
        /// </summary>
        public string PrintSpe
        {
            get => GetModel().print_spe;
            set
            {
                GetModel().print_spe = value;
                Save2Local();
            }
        }

        /// <summary>
        /// An integer stored as given; the model default is 0.
        /// </summary>
        public int PrintType
        {
            get => GetModel().print_type;
            set 
            { 
                GetModel().print_type = value; 
                Save2Local(); 
            }
        }

        /// <summary>
        /// Backs onto auto_cut_paper, which is false unless set.
        /// </summary>
        public bool CutPaper
        {
            get => GetModel().auto_cut_paper;
            set
            {
                GetModel().auto_cut_paper = value;
                Save2Local();
            }
        }

        /// <summary>
        /// Backs onto extra_feed_line_count, which defaults to 2.
        /// </summary>
        public int ExtraFeedLineCount
        {
            get => GetModel().extra_feed_line_count;
            set
            {
                GetModel().extra_feed_line_count = value;
                Save2Local();
            }
        }

        /// <summary>
        /// Backs onto receipt_bottom_info, which is null until set because the model gives it no
        /// default.
        /// </summary>
        public string ReceiptBottoInfo
        {
            get => GetModel().receipt_bottom_info;
            set
            {
                GetModel().receipt_bottom_info = value;
                Save2Local();
			}
        }

        /// <summary>
        /// Defaults to true in the model.
        /// </summary>
        public bool OrderFinishIsPrintReceive
        {
            get => GetModel().order_finish_is_print_receive; 
            set
            {
                GetModel().order_finish_is_print_receive = value;
                Save2Local();
            }
        }

        public string DisplayUnits
        {
            get => GetModel().display_units; 
            set
            {
                GetModel().display_units = value;
                Save2Local();
            }
        }

        /// <summary>
        /// A port name string whose model default is lpt1, the same as PrinterDevicePort's.
        /// </summary>
        public string CashBoxDevicePort
        {
            get => GetModel().cash_box_device_port;
            set
            {
                GetModel().cash_box_device_port = value;
                Save2Local();
            }
        }

        /// <summary>
        /// ScalePort and ScaleBrand both default to the same non-empty string in the model.
        /// </summary>
        public string ScalePort
        {
            get => GetModel().scale_port;
            set
            {
                GetModel().scale_port = value;
                Save2Local();
            }
        }

        public string ScaleBrand
        {
            get => GetModel().scale_brand;
            set
            {
                GetModel().scale_brand = value;
                Save2Local();
            }
        }

        /// <summary>
        /// A rate kept as a string, not a number, with the default "9600".
        /// </summary>
        public string EleScaleRate
        {
            get => GetModel().ele_scale_rate;
            set
            {
                GetModel().ele_scale_rate = value;
                Save2Local();
            }
        }

        public string PrinterDevicePort
        {
            get => GetModel().printer_device_port;
            set
            {
                GetModel().printer_device_port = value;
                Save2Local();
            }
        }

        /// <summary>
        /// Only a non-empty value registers the LED watcher, and it does so before the save;
        /// clearing the port neither registers nor unregisters anything. The model default is
        /// empty, so no registration happens here until a port is set.
        /// </summary>
        public string LedPort
        {
            get => GetModel().led_port;
            set
            {
                GetModel().led_port = value;
                if (!String.IsNullOrEmpty(value))
                {
                    LedUtils.Get().RegisterEventWatcher();
				}
                Save2Local();
            }
        }

        /// <summary>
        /// Follows the same rule as LedPort. Any non-empty baud value registers the watcher, even
        /// when no port is set.
        /// </summary>
        public string LedBaudRate
        {
            get => GetModel().led_baud_rate;
            set
            {
                GetModel().led_baud_rate = value;
                if (!String.IsNullOrEmpty(value))
                {
                    LedUtils.Get().RegisterEventWatcher();
				}
                Save2Local();
            }
        }

        /// <summary>
        /// Empty by default and kept apart from the field behind UsbPriceTagPrinterName.
        /// </summary>
        public string UsbPrinterName
        {
            get => GetModel().usb_printer_name;
            set
            {
                GetModel().usb_printer_name = value;
                Save2Local();
            }
        }

        public string UsbPriceTagPrinterName
        {
            get => GetModel().usb_price_tag_printer_name;
            set
            {
                GetModel().usb_price_tag_printer_name = value;
                Save2Local();
            }
        }

        /// <summary>
        /// An integer port with the model default 9100.
        /// </summary>
        public int NetPrinterPort
        {
            get => GetModel().net_printer_port;
            set
            {
                GetModel().net_printer_port = value;
                Save2Local();
            }
        }

        /// <summary>
        /// An integer with the model default 9600, kept apart from NetPrinterPort.
        /// </summary>
        public int SerPrinterPort
        {
            get => GetModel().ser_printer_port;
            set
            {
                GetModel().ser_printer_port = value;
                Save2Local();
            }
        }

        /// <summary>
        /// An empty string by default.
        /// </summary>
        public string NetPrinterIp
        {
            get => GetModel().net_printer_ip;
            set
            {
                GetModel().net_printer_ip = value;
                Save2Local();
            }
        }

        /// <summary>
        /// Backs onto template_id, which is null until set.
        /// </summary>
        public string TEemplateId
        {
            get => GetModel().template_id;
            set
            {
                GetModel().template_id = value;
                Save2Local();
			}
        }

        /// <summary>
        /// Backs onto print_price_font_size; PrintVipPriceSizeFontSize uses its own field.
        /// </summary>
        public string PrintPriceSizeFontSize
        {
            get => GetModel().print_price_font_size;
            set
            {
                GetModel().print_price_font_size = value;
                Save2Local();
            }
        }

        public string PrintVipPriceSizeFontSize
        {
            get => GetModel().print_vip_price_font_size;
            set
            {
                GetModel().print_vip_price_font_size = value;
                Save2Local();
            }
        }

        public string PrintDirection
        {
            get => GetModel().print_direction;
            set
            {
                GetModel().print_direction = value;
                Save2Local();
            }
        }

        public string PrintProductBarCode
        {
            get => GetModel().print_product_bar_code;
            set
            {
                GetModel().print_product_bar_code = value;
                Save2Local();
            }
        }

        public string PrintProductZZType
        {
            get => GetModel().print_product_ZZ_type;
            set
            {
                GetModel().print_product_ZZ_type = value;
                Save2Local();
            }
        }

        /// <summary>
        /// Null until set.
        /// </summary>
        public string CustomPagePrintModel
        {
            get => GetModel().custom_page_print_model;
            set
            {
                GetModel().custom_page_print_model = value;
                Save2Local();
            }
        }

        /// <summary>
        /// Starts from the model's non-empty print_hand_over default.
        /// </summary>
        public string PrintHandOver
        {
            get => GetModel().print_hand_over;
            set
            {
                GetModel().print_hand_over = value;
                Save2Local();
            }
        }

        /// <summary>
        /// Backs onto is_fresh_versions, which is false unless set.
        /// </summary>
        public bool IsFreshVersions
        {
            get => GetModel().is_fresh_versions;
            set
            {
                GetModel().is_fresh_versions = value;
                Save2Local();
            }
        }

        /// <summary>
        /// This key differs from ThirdPartySetting's SETTING_THIRD_PARTY, so the two settings do
        /// not share a key.
        /// </summary>
        public override string LocalDataKey()
        {
            return "SETTING_DEVICE";
        }
    }
}
