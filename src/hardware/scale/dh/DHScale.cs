/*
 * Reads weights from a serial-port scale. open opens the configured port, or COM1 when none is
 * set, at the configured baud rate or 9600, with no parity, 8 data bits and 1 stop bit. It then
 * subscribes to DataReceived and starts a 200 ms timer that writes a heartbeat line and clears
 * unUsed. Each heartbeat lets one received-data event through: that event queues a task which
 * takes a 22-byte frame, parses its first four characters as the weight and, on the UI thread,
 * reports the reading and whether it is stable. The listener, the port, the stable flag and the
 * gating fields are static, so all instances share them.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Timers;
using System.Windows;
using WebSocketSharp;
using lorverel.module.runnable;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using lorverel.util;

namespace lorverel.hardware.scale.dh
{
	public class DHScale : Scale
	{
		private bool mIsOpen = false;
		private bool mPause;

		public DHScale()
		{
		}

		public void open()
		{
			string portName = GlobalSetting.Get().DeviceSetting.ScalePort;
			if (StringExtensions.IsEmpty(portName))
				portName = "COM1";
			serialPort = new SerialPort(portName, GetBaudRate())
			{
				Parity = Parity.None,
				DataBits = 8,
				StopBits = StopBits.One,
			};
			try
			{
				serialPort.Open();
				mIsOpen = serialPort.IsOpen;
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "大华通讯称打开串口失败");
			}
			try
			{
				if (mIsOpen)
				{
					serialPort.DataReceived += SerialPort_DataReceived;
					staTimer?.Stop();
					staTimer = new Timer(200);
					staTimer.Elapsed += (o, e) =>
					{
						if (mPause) return;
						serialPort.WriteLine("Heartbeat");
						unUsed = false;
					};
					staTimer.Start();
				}
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "大华通讯称接收处理事件异常");
			}
			LogHelper.Info($"大华串口打开：{mIsOpen}");
		}

		private static StringBuilder receivedDataBuffer = new StringBuilder();
		private static float FirstResult = 0;
		/// <summary>
		/// Gate between heartbeats: while it is true, received-data events are ignored. The timer
		/// clears it, and the queued task sets it again.
		/// </summary>
		private static bool unUsed = true;

		private static void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			if (unUsed)
				return;
			TaskManager.Get().Add2Stack(new SimpleTask(() =>
			{
				// Setting the gate first means any events raised while this task runs are dropped
				// until the next heartbeat.
				unUsed = true;
				SerialPort serial = (SerialPort)sender;
				byte[] receivedData;
				string receivedString;
				string weightStr;
				int length;
				int num;
				int dataLength = serial.BytesToRead;
				// When fewer than 22 bytes are waiting, nothing is read, so the bytes stay in the
				// port and join later data on the next pass the gate allows.
				if (dataLength < 22)
					return;
				receivedData = new byte[dataLength];
				serial.Read(receivedData, 0, dataLength);
				// Exactly 22 bytes are taken as one frame. Otherwise the frame starts just after
				// the first 0x0A byte followed by 0x0D. For example, with 30 bytes and that pair
				// at indexes 3 and 4, bytes 5 to 26 are used. If no pair is found, the first 22
				// bytes are used.
				if (dataLength != 22)
				{
					try
					{
						int starIndex = 0;
						for (int i = 0; i < dataLength - 1; i++)
						{
							if (!Check0A(receivedData[i]))
								continue;
							// Skips the last index the loop reaches, so a pair that takes up the
							// final two bytes is never used as a start.
							if (i >= dataLength - 2)
								continue;
							if (!Check0D(receivedData[i + 1]))
								continue;
							starIndex = i + 2;
							break;
						}

						// If fewer than 22 bytes follow the start, the exception is caught and
						// the reading is dropped.
						receivedData = receivedData.SubArray(starIndex, 22);
					}
					catch (Exception)
					{
						return;
					}
				}
				receivedString = Encoding.UTF8.GetString(receivedData);
				receivedString = receivedString.Replace("\t", "");
				receivedString = receivedString.Replace("\n", "");
				receivedString = receivedString.Replace("\r", "");
				receivedString = receivedString.Replace(" ", "");
				weightStr = receivedString;
				if (StringExtensions.IsEmpty(weightStr))
					return;
				length = weightStr.Length;
				if (length < 4)
					return;
				// Only the first four characters are parsed once whitespace and line breaks are
				// removed, so a frame starting "0125" is parsed from "0125".
				weightStr = weightStr.Substring(0, 4);
				float weight = DecimalUtils.Trim(weightStr, 5);
				// Readings above 15000 are dropped without telling the listener.
				if (weight > 15000)
					return;
				// Invoke blocks the queued task until the UI thread has run the listener calls.
				Application.Current.Dispatcher.Invoke(new Action(() =>
				{
					mListener?.OnGet(weight);
					// A reading counts as stable when it is within 0.0001 of the previous reading.
					// For example, readings 120 then 120 give floating then keep. Because
					// FirstResult starts at 0, a first reading of 0 is reported as stable at once.
					if ((Math.Abs(FirstResult - weight) > 0.0001))
					{
						FirstResult = weight;
						mIsKeep = false;
						mListener?.OnFloating();
					}
					else
					{
						mListener?.OnKeep(weight);
						// Cleared again when the weight changes.
						mIsKeep = true;
					}
				}));
			}), "DAHUA", 50);
		}

		private static bool Check0A(byte by)
		{
			return by == 0x0a;
		}

		private static bool Check0D(byte by)
		{
			return by == 0x0d;
		}

		private int GetBaudRate()
		{
			string baudRate = GlobalSetting.Get().DeviceSetting.EleScaleRate;
			// An empty setting gives 9600; any other value is passed to DecimalUtils.ParseInt.
			return StringExtensions.IsEmpty(baudRate) ? 9600 : DecimalUtils.ParseInt(baudRate);
		}

		public void openCashBox()
		{
		}

		public void close()
		{
			mIsOpen = false;
			staTimer?.Stop();
			// The handler is removed before the port is closed so no more reads are queued against
			// the disposed port.
			serialPort.DataReceived -= SerialPort_DataReceived;
			try
			{
				serialPort.Close();
				serialPort.Dispose();
			}
			catch (Exception e)
			{
				LogHelper.Error(e, "关闭串口失败");
			}
		}

		public void reset()
		{
		}

		public void destroy()
		{
			close();
			mListener = null;
		}

		public void pause()
		{
			mPause = true;
		}

		public void @continue()
		{
			mPause = false;
		}

		public void setListener(ScaleWeighListener listener)
		{
			mListener = listener;
		}

		public void tare()
		{
			zero();
		}

		public void zero()
		{
		}

		public bool isWeighKeep()
		{
			return mIsKeep;
		}

		public void resetWeighKeep()
		{
		}

		public bool isRunning()
		{
			return mIsOpen;
		}

		private Timer staTimer;
		private static ScaleWeighListener mListener;
		private static bool mIsKeep = false;

		// 串口对象
		private static SerialPort serialPort;
	}
}
