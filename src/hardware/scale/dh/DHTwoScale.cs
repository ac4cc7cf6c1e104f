/*
 * Works like the other serial scale classes: the same port setup, a 200 ms heartbeat timer and a
 * static gate that lets one received-data event through per heartbeat. Decoded text collects in a
 * static buffer until a newline arrives. The whole buffer is then taken, the buffer and both port
 * buffers are cleared, and the last complete line is parsed as it stands, without cutting or
 * reordering its characters. On the UI thread each reading is compared with the previous one, and
 * the result is reported as stable or floating to the shared static listener.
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
	public class DHTwoScale : Scale
	{
		private bool mIsOpen = false;
		private bool mPause;

		public DHTwoScale()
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
				// Counts as open as soon as Open returns without throwing, without checking
				// IsOpen.
				mIsOpen = true;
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
				receivedDataBuffer.Append(line);
				// Without a newline the partial text stays in the buffer, and the next gated pass
				// adds to it.
				if (!receivedDataBuffer.ToString().Contains("\n"))
					return;
				string data = receivedDataBuffer.ToString();
				receivedDataBuffer.Clear();
				// Clearing both port buffers here means bytes that arrive after the read are
				// dropped instead of waiting for the next pass.
				serial.DiscardOutBuffer();
				serial.DiscardInBuffer();

				// The text is cut after the last newline and split on "\n" or "\r\n". For example,
				// "12.5\r\n12.6\r\n12" gives the lines "12.5" and "12.6", and the fragment "12" is
				// dropped.
				string[] lines = data.Substring(0, data.LastIndexOf('\n') + 1).Split(new[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
				// The last complete, non-empty line is taken as the reading; a trailing partial
				// fragment is ignored.
				data = lines.LastOrDefault() ?? "";
				data = data.Replace("\t", "");
				data = data.Replace("\n", "");
				data = data.Replace("\r", "");
				data = data.Replace(" ", "");
				string receivedString = data;
				if (StringExtensions.IsEmpty(receivedString))
					return;
				int length = receivedString.Length;
				if (length < 4)
					return;
				// The whole cleaned line goes to DecimalUtils.Trim, unlike the sibling classes,
				// which cut or reorder characters first.
				float weight = DecimalUtils.Trim(receivedString, 5);
				// Readings above 15000 are dropped, and the listener hears nothing for that pass.
				if (weight > 15000)
					return;
				Application.Current.Dispatcher.Invoke(new Action(() =>
				{
					mListener?.OnGet(weight);
					// A reading within 0.0001 of the previous one is stable. For example, 0.5 then
					// 0.5 gives floating then keep, and a following 0.6 gives floating again.
					if ((Math.Abs(FirstResult - weight) > 0.0001))
					{
						FirstResult = weight;
						mIsKeep = false;
						mListener?.OnFloating();
					}
					else
					{
						mListener?.OnKeep(weight);
						// Cleared again when the weight floats.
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
