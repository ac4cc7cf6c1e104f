/*
 * Wraps a card reader reached through native calls. Init opens the device once and beeps, and
 * ReadCardId uses that open handle to return the card serial as text or throw. Both methods lock
 * on the instance, so only one caller at a time uses the handle and the shared serial buffer. A
 * failed status check closes the device and clears the ready flag, so the next Init opens it
 * again.
 */
using System;
using lorverel.util;

namespace lorverel.hardware.reader
{
    public class ICReader
    {
        /// <summary>
        /// Device handle from rf_init. Any value above zero counts as open, and -1 marks it closed.
        /// </summary>
        private int icdev = -1;
        private bool IsInit { get; set; }
        private byte[] snr = new byte[5];

        int st = 0;

        public bool Init()
        {
            lock (this)
            {
                if (!IsInit)
                {
                    icdev=ICReaderDll.rf_init(0, 9600); //初始化设备

                    if (icdev > 0)
                    {
                        Beep();
                        IsInit = true;

                    }
                    else
                    {
                        IsInit = false;
                    }
                }
                return IsInit;
            }
        }

        public void Beep()
        {
            try
            {
                ICReaderDll.rf_beep(icdev, 25);
            }
            catch(Exception ex)
            {
                LogHelper.Error(ex,"ReaderDllBeepError");
            }
        }

        public string ReadCardId()
        {
            lock (this)
            {
                string cardId = "";
                //find card ,return cardtype and seril
                if (icdev > 0)
                {
                    byte[] status = new byte[30];
                    st = ICReaderDll.rf_get_status(icdev, status);
                    if (st == 0)
                    {
                        // rf_card fills snr, but only its first 4 bytes are turned into text
                        // below, which gives an 8-character id.
                        st = ICReaderDll.rf_card(icdev, 0, snr);
                        if (st == 0)
                        {
                            byte[] snr_ascii = new byte[8];
                            ICReaderDll.hex_a(snr, snr_ascii, 4);
                            return System.Text.Encoding.ASCII.GetString(snr_ascii);
                        }
                        else
                        {
                            // Any nonzero result from rf_card surfaces as an exception rather than
                            // an empty id, so callers must catch it.
                            throw new Exception("读取失败");
                        }
                    }
                    else
                    {
                        //设备故障
                        ICReaderDll.rf_exit(icdev);
                        // Both resets are needed so that the next Init call reaches rf_init again
                        // instead of returning the stale ready flag.
                        icdev = -1;
                        IsInit = false;
                        throw new Exception("设备状态错误,请检查设备");
                    }
                }
                else
                {
                    throw new Exception("设备未连接");
                }
            }
        }

    }
}
