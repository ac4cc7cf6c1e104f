/*
 * Drives a display on a serial port. Led opens the port for each call, writes a form feed, an ESC
 * 's' command carrying the ShowType byte, then the text framed as ESC 'Q' 'A' … carriage return,
 * and closes the port. LedUtils is a lazily created singleton; once registered on OrderEventBus it
 * turns order events into Show calls, which queue the write on TaskManager. Item, member and data
 * changes show the order total, an added payment shows its amount as received, finishing shows
 * change or the paid amount after a delay, and OnClear shows zero.
 */
using System;
using System.IO.Ports;
using lorverel.module.runnable;
using lorverel.module.member.model;
using lorverel.util;
using lorverel.module.setting;
using lorverel.module.order.model;
using lorverel.module.order;
using lorverel.module.order.@event;
using lorverel.module.runnable.task.result;

namespace lorverel.hardware.led
{
    /// <summary>
    /// Each value is sent as the single byte after ESC 's', so the device sees the number, not the
    /// name; Clear is 0.
    /// </summary>
    public enum ShowType
    {
        Clear = 0x00,
        Price = 0x01,
        Total = 0x02,
        Recive = 0x03,
        Change = 0x04
    }

    public class Led
    {
        public string spPortName = "COM1";
        private int spBaudRate = 9600;
        private StopBits spStopBits = StopBits.One; //停止位
        private int spDataBits = 8;
        private ShowType _showType;

        public ShowType ShowType { get => _showType ; set => _showType = value; }

        /// <summary>
        /// Stop bits arrive as text; Enum.Parse throws ArgumentException for text that names no
        /// StopBits member, which is why callers pass StopBits.One.ToString().
        /// </summary>
        public Led(string _spPortName, int _spBaudRate, string _spStopBits, int _spDataBits)
        {
            this.spBaudRate = _spBaudRate;
            this.spDataBits = _spDataBits;
            this.spPortName = _spPortName;
            this.spStopBits = (StopBits)Enum.Parse(typeof(StopBits), _spStopBits);
        }

        /// <summary>
        /// Opens a new SerialPort on each call and closes it before returning, so no handle is kept
        /// between displays; failures are logged, not thrown.
        /// </summary>
        public void Display(string data, ShowType type)
        {
            bool exp = false;
            SerialPort mySerial = new SerialPort();
            try
            {
                mySerial.PortName = spPortName;
                mySerial.BaudRate = spBaudRate;
                mySerial.StopBits = spStopBits;
                mySerial.DataBits = spDataBits;
                mySerial.Open();

                mySerial.WriteLine(((char)12).ToString());
                mySerial.Write(new Byte[] { 27, 115, (Byte)(int)type }, 0, 3);
                if (!string.IsNullOrEmpty(data))
                {
                    // The \x escape ends at Q because Q is not a hex digit, so the prefix is ESC,
                    // 'Q', 'A'; the text goes out in the port's Encoding and ends with a carriage
                    // return.
                    mySerial.Write("\x1BQA" + data + "\r");
                }
                mySerial.Close();
            }
            catch (Exception e)
            {
                exp = true;
                LogHelper.Warn(e, "ledShowExp ");
            }
            finally
            {
                // Covers the failure path: if Open succeeded and a later write threw, the port is
                // still open here, and an error from this second Close is ignored.
                if (mySerial.IsOpen)
                {
                    try
                    {
                        mySerial.Close();
                    }
                    catch (Exception) { }
                }
            }

            // Only after a failure does it run a full collection and wait for pending finalizers
            // before returning.
            if (!exp)
                return;
            try
            {
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
            }
            catch (Exception e)
            {
                LogHelper.Error(e, "FinalizeExp ");
            }
        }
    }

    public class LedUtils : OrderEventWatcher
    {
        private static LedUtils mInstance;
        private int index = 0;

        public static LedUtils Get()
        {
            return mInstance ?? (mInstance = new LedUtils());
        }

        private Led led = null;
        /// <summary>
        /// Leaves led null when the configured LED port or baud rate is empty; Show then builds it
        /// inside the task on first use.
        /// </summary>
        private LedUtils()
        {
            var port = GlobalSetting.Get().DeviceSetting.LedPort;
            var baudRate = GlobalSetting.Get().DeviceSetting.LedBaudRate;

            if (port.IsEmpty() || baudRate.IsEmpty())
                return;
            this.led = new Led(port, DecimalUtils.ParseInt(baudRate), System.IO.Ports.StopBits.One.ToString(), 8);
        }

        /// <summary>
        /// Order events reach this instance only after this registration.
        /// </summary>
        public void RegisterEventWatcher()
        {
            OrderEventBus.Get().Register(this);
        }

        /// <summary>
        /// Empty port or baud arguments fall back to the device settings, and if either is still
        /// empty nothing is queued. The task creates led from that call's values only when led is
        /// null, so once it exists later port and baud arguments are not used.
        /// </summary>
        public void Show(string content, ShowType type, string port = null, string baudRate = null)
        {
            index++;
            if (port.IsEmpty())
                port = GlobalSetting.Get().DeviceSetting.LedPort;
            if (baudRate.IsEmpty())
                baudRate = GlobalSetting.Get().DeviceSetting.LedBaudRate;

            if (port.IsEmpty() || baudRate.IsEmpty())
                return;
            TaskManager.Get().Add2Stack(new SimpleTask(() =>
            {
                if (led == null)
                    led = new Led(port, DecimalUtils.ParseInt(baudRate), StopBits.One.ToString(), 8);
                led.Display(content, type);
            }), "led", 50);
        }

        public void OnMemberLogin(Member member)
        {
            ShowTotal();
        }

        public void OnMemberLogout(Member member)
        {
            ShowTotal();
        }

        public void OnAddedPro(OrderPro pro)
        {
            this.ShowTotal();
        }
        public void OnDelPro(OrderPro pro)
        {
            ShowTotal();
        }
        public void OnEditPro(OrderPro pro)
        {
            ShowTotal();
        }

        public void OnAddPayMethod(PayMethod payMethod)
        {
            Show(DecimalUtils.Format(payMethod.price), ShowType.Recive);
        }

        public void OnOrderDataChanged()
        {
            ShowTotal();
        }

        /// <summary>
        /// The total is read inside the task when it runs, not at the moment an event calls
        /// ShowTotal.
        /// </summary>
        private void ShowTotal()
        {

            TaskManager.CoverTask(() =>
            {
                Show(DecimalUtils.Format(OrderManager.Get().GetOrder().getRealPrice()), ShowType.Total);
            }, 200, "led");
        }

        public void OnPreFinish(Order order)
        {
        }

        /// <summary>
        /// Through PostDelay with 500, shows change_price as change when it is above zero,
        /// otherwise the amount from getPayTypePrice as received.
        /// </summary>
        public void OnFinish(Order order)
        {
            TaskManager.PostDelay(() =>
            {
                if (order.change_price > 0)
                {
                    Show(order.change_price.Format(), ShowType.Change);
                }
                else
                {
                    Show(order.getPayTypePrice().Format(), ShowType.Recive);
                }
            }, 500, true);
        }

        public void OnClear(Order order)
        {
            Show("0.00", ShowType.Clear);
        }

        public void OnManualClear(Order order)
        {
        }

        public void OnPayError(PayMethod payMethod, string msg)
        {
        }

        public void OnUnregister(OrderEventWatcher watcher)
        {
        }

        /// <summary>
        /// Builds a new Led from the given or configured values instead of using the cached led,
        /// and shows 111111 as a total.
        /// </summary>
        public void Test(string port, string baudRate)
        {
            if (port.IsEmpty())
                port = GlobalSetting.Get().DeviceSetting.LedPort;
            if (baudRate.IsEmpty())
                baudRate = GlobalSetting.Get().DeviceSetting.LedBaudRate;
            if (port.IsEmpty() || baudRate.IsEmpty())
                return;
            TaskManager.Get().Add2Stack(new SimpleTask(() =>
            {
                new Led(port, DecimalUtils.ParseInt(baudRate), StopBits.One.ToString(), 8).Display("111111", ShowType.Total);
            }), "led", 50);
        }
    }
}
