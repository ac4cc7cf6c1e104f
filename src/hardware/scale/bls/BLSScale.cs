/*
 * Reads weights from a scale through native BlsDll calls. open initializes the terminal and, if
 * that succeeds, starts a 200 ms timer. Each tick of the timer queues CallBackWeight on the task
 * manager unless the scale is paused. CallBackWeight fetches one JSON reading, passes the weight
 * to the listener and records the stable flag that isWeighKeep returns. close stops the timer and
 * closes the terminal, and destroy also drops the listener. tare does the same as zero.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Text;
using System.Timers;
using lorverel.module.runnable;
using lorverel.module.runnable.task.result;
using lorverel.util;

namespace lorverel.hardware.scale.bls
{
	public class BLSScale : Scale
	{

		/// <summary>
		/// 开启电子秤
		/// </summary>
		public void open()
		{
			try
			{
				char[] str2 = CreatChar();
				int state = BlsDll.term_init(str2);
				// A return code of 0 from term_init means success; any other code leaves the scale
				// closed, starts no timer and makes isRunning false.
				mIsOpen = state == 0;
				if (mIsOpen)
				{
					// Stops the previous timer before its reference is replaced, so calling open
					// again does not leave two timers queueing reads.
					staTimer?.Stop();
					staTimer = new Timer(200);
					staTimer.Elapsed += (o, e) =>
					{
						// Pausing only skips queueing; the timer keeps ticking, so @continue
						// resumes reading without restarting anything.
						if (mPause) return;
						TaskManager.Get().Add2Stack(new SimpleTask(CallBackWeight), "DEF_QUEUE_TAG", 50);
					};
					staTimer.Start();
				}
				LogHelper.Info($"佰伦斯称开启:{mIsOpen}");
			}
			catch (Exception e)
			{
				LogHelper.Info("佰伦斯称初始化异常", e.Message);
			}
		}

		/// <summary>
		/// 开钱箱
		/// </summary>
		public void openCashBox()
		{
		}

		/// <summary>
		/// 关闭电子称
		/// </summary>
		public void close()
		{
			mIsOpen = false;
			staTimer?.Stop();
			char[] str1 = CreatChar();
			BlsDll.close_term_init(str1);
		}

		/// <summary>
		/// 恢复机芯小数位、去零、零点等状态为原始状态
		/// </summary>
		public void reset()
		{
		}

		/// <summary>
		/// 销毁电子称
		/// </summary>
		public void destroy()
		{
			close();
			mListener = null;
		}

		/// <summary>
		/// 暂停电子称
		/// </summary>
		public void pause()
		{
			mPause = true;
		}

		/// <summary>
		/// 继续电子称
		/// </summary>
		public void @continue()
		{
			mPause = false;
		}

		/// <summary>
		/// 设置电子称结果监听
		/// </summary>
		/// <param name="listener"></param>
		public void setListener(ScaleWeighListener listener)
		{
			mListener = listener;
		}

		/// <summary>
		/// 去皮
		/// </summary>
		public void tare()
		{
			zero();
		}

		/// <summary>
		/// 清零
		/// </summary>
		public void zero()
		{
			char[] configCharPoint = CreatChar();
			// The reply buffer is twice the 512-character default that CreatChar uses for the
			// config buffer.
			char[] receiveCharPoint = CreatChar(1024);
			BlsDll.zero_set_command(receiveCharPoint, configCharPoint);
		}

		/// <summary>
		/// 手动判断称重结果是否已保持
		/// </summary>
		public bool isWeighKeep()
		{
			return mIsKeep;
		}

		/// <summary>
		/// 手动复位稳定状态
		/// </summary>
		public void resetWeighKeep()
		{
		}

		/// <summary>
		/// 电子称是否启动正常
		/// </summary>
		/// <returns>true正常，false异常</returns>
		public bool isRunning()
		{
			return mIsOpen;
		}

		private bool mIsOpen = false;
		private bool mPause;

		private Timer staTimer;
		private ScaleWeighListener mListener;
		private bool mIsKeep;

		public char[] CreatChar(int size = 512)
		{
			return new char[size];
		}

		public void CallBackWeight()
		{
			char[] configCharPoint = CreatChar();
			StringBuilder receiveCharPoint = new StringBuilder(500);

			BlsDll.get_term_weight_ad_call_back_data(receiveCharPoint, configCharPoint);

			if (receiveCharPoint.Length <= 0)
				return;

			try
			{
				// The buffer is first serialized to JSON, and its m_StringValue property holds the
				// reading, which is itself a JSON string and is parsed a second time.
				string json = JsonUtils.ToJson(receiveCharPoint);
				JObject jo = JObject.Parse(json);
				string str = (string)jo["m_StringValue"];
				JObject result = JObject.Parse(str);
				// A missing field reads as 0, and Math.Abs drops the sign, so a value of -120 is
				// reported as weight 120.
				int suttleWeighHighest = result["symbolsSuttleWeight"]?.Value<int>() ?? 0;
				int stableStateHighest = result["meterageResult"]?["stableState"]?.Value<int>() ?? 0;
				float weight = Math.Abs(suttleWeighHighest);
				mListener?.OnGet(weight);
				// Only stableState 1 counts as stable; any other value, including a missing one,
				// reports floating and clears mIsKeep.
				if (stableStateHighest == 1)
				{
					mListener?.OnKeep(weight);
					mIsKeep = true;
				}
				else
				{
					mListener?.OnFloating();
					mIsKeep = false;
				}
			}
			catch (Exception e)
			{
				LogHelper.Info("数据异常", e.Message);
			}
		}
	}
}
