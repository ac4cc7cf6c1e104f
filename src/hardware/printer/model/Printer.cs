/*
 * Describes one printer: connection type, paper width, address and print options. The type
 * constructor fills defaults for each connection type, and getInnerPrinter starts from the
 * parallel-port defaults and then takes type and width from device settings.
 */
using System;
using lorverel.module.setting;
using lorverel.global;
using lorverel.util;

namespace lorverel.hardware.printer.model
{
    public class Printer
    {
        public int id { get; set; }
        public string spe { get; set; }
        public string type { get; set; }
        public string ip { get; set; }
        public string port { get; set; }
        public int count { get; set; }
        public int feedLineCount { get; set; }
        public int size { get; set; }
        public bool auto { get; set; }
        public string ids { get; set; }
        public string name { get; set; } = "";
        public bool isPlayBuzzer { get; set; } = false;

        public Printer() { }

        public Printer(string type)
        {
            name = type;

            // Network printers default to 80mm; any other type, including an unknown string, gets
            // 58mm.
            spe = Constant.PRINTER_TYPE_NET.Equals(type) ? Constant.PRINTER_SPE_80 : Constant.PRINTER_SPE_58;
            this.type = type;
            // Only network, parallel and serial types get an address; USB and Bluetooth leave ip
            // and port null, and only the parallel type gets six feed lines.
            switch (type)
            {
                case Constant.PRINTER_TYPE_NET:
                    this.ip = "0.0.0.0";
                    this.port = "9100";
                    break;

                case Constant.PRINTER_TYPE_LPT:
                    this.port = "lpt1";
                    feedLineCount = 6;
                    break;

                case Constant.PRINTER_TYPE_SER:
                     this.port = "COM1";
                     break;
            }
            count = 1;
            this.size = 0;
            auto = true;
        }

        public static Printer getInnerPrinter()
        {
            Printer printer = new Printer(Constant.PRINTER_TYPE_LPT);
            // Only type changes here, so a USB, network or serial result keeps port lpt1,
            // feedLineCount 6 and a null ip from the parallel defaults.
            printer.type = GlobalSetting.Get().DeviceSetting.PrintType switch
            {
                SettingPrintType.USB => Constant.PRINTER_TYPE_USB,
                SettingPrintType.NET => Constant.PRINTER_TYPE_NET,
                SettingPrintType.SER => Constant.PRINTER_TYPE_SER,
                _ => printer.type
            };
            printer.spe = GlobalSetting.Get().DeviceSetting.PrintSpe;
            return printer;
        }
    }
}
