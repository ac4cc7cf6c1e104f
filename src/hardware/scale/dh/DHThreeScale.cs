/*
 * Works like the other serial scale class: the same port setup, a 200 ms heartbeat timer and a
 * static gate that lets one received-data event through per heartbeat. The framing differs.
 * Decoded text collects in a static buffer until it contains a newline. The text before the first
 * newline becomes the reading, and the buffer and both port buffers are then cleared. The first
 * three characters are moved to the end before parsing. Stability is decided by comparing each
 * reading with the previous one on the UI thread, and resetWeighKeep clears the stable flag.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Timers;
using System.Windows;
using lorverel.module.runnable;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using lorverel.util;

namespace lorverel.hardware.scale.dh
{
	public class DHThreeScale : Scale
	{
		private bool mIsOpen = false;
		private bool mPause;

		public DHThreeScale()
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
		private static bool unUsed = true;

		private static void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			if (unUsed)
				return;

			TaskManager.Get().Add2Stack(new SimpleTask(() =>
			{
				unUsed = true;
				SerialPort serial = (SerialPort)sender;
				int dataLength = serial.BytesToRead;
				byte[] receivedData = new byte[dataLength];
				serial.Read(receivedData, 0, dataLength);
				string line = Encoding.UTF8.GetString(receivedData);
				// Each pass adds whatever bytes arrived. Without a newline the partial text is
				// kept and the task returns, and the buffer grows again only after the next
				// heartbeat opens the gate.
				receivedDataBuffer.Append(line);
				if (!receivedDataBuffer.ToString().Contains("\n"))
					return;

				string data = receivedDataBuffer.ToString();
				// Only the text before the first newline is used; the rest of the buffer and any
				// bytes still in the port are discarded, so each pass gives at most one reading.
				data = data.Substring(0, data.IndexOf('\n'));
				receivedDataBuffer.Clear();
				serial.DiscardOutBuffer();
				serial.DiscardInBuffer();

				data = data.Replace("\t", "");
				data = data.Replace("\n", "");
				data = data.Replace("\r", "");
				data = data.Replace(" ", "");
				string receivedString = data;
				if (StringExtensions.IsEmpty(receivedString))
					return;
				int length = receivedString.Length;
				// The check guarantees that Substring(3) below has characters to take; strings
				// shorter than four characters are dropped.
				if (length < 4)
					return;
				// Moves the first three characters to the end, for example "123456" becomes
				// "456123" before parsing.
				string weightStr = receivedString.Substring(3) + receivedString.Substring(0, 3);
				float weight = DecimalUtils.Trim(weightStr, 5);
				if (weight > 15000)
					return;
				Application.Current.Dispatcher.Invoke(new Action(() =>
				{
					mListener?.OnGet(weight);
					// A reading within 0.0001 of the previous one is stable; any larger change
					// becomes the new reference and is reported as floating.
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

		private int GetBaudRate()
		{
			string baudRate = GlobalSetting.Get().DeviceSetting.EleScaleRate;
			return StringExtensions.IsEmpty(baudRate) ? 9600 : DecimalUtils.ParseInt(baudRate);
		}

		public void openCashBox()
		{
		}

		public void close()
		{
			mIsOpen = false;
			staTimer?.Stop();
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
			// Clears the stable flag, which stays false until two readings in a row match again.
			mIsKeep = false;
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
