/*
 * Runs background work in three ways: Enqueue starts a task at once, Add2Stack queues tasks per
 * tag so that each tag runs its tasks one after another, and static timer helpers delay, repeat or
 * debounce plain actions. The tag queues live in a map inside one lazily created instance, while
 * the debounce timers sit in a static map keyed by tag.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using System.Windows;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;
using lorverel.util;

namespace lorverel.module.runnable
{
    public class TaskManager
    {
        private static TaskManager sInstance;
        private const string DEF_QUEUE_TAG = "DEF_QUEUE_TAG";
        private Map<string, List<StackTask>> mMapTaskStack;
        private Map<string, int> mMapMaxNum;

        /// <summary>
        /// Raises the thread pool ceiling to 200 worker threads and 50 I/O completion threads when
        /// the single instance is built.
        /// </summary>
        private TaskManager()
        {
            mMapTaskStack = new Map<string, List<StackTask>>();
            mMapMaxNum = new Map<string, int>();
			System.Threading.ThreadPool.SetMaxThreads(200, 50);
        }

        public static TaskManager Get()
        {
            return sInstance ?? (sInstance = new TaskManager());
        }

        public void Enqueue<T>(BaseTask<T> task)
        {
			task.ExecAsync();
		}
		/// <summary>
		/// The done action is set first because the task's continuation reads it when the task
		/// finishes.
		/// </summary>
		public void Enqueue<T>(BaseTask<T> task, Action<TaskResult<T>> action)
		{
			task.SetDoneAction(action);
			task.ExecAsync();
		}

		/// <summary>
		/// A task starts here only when, after adding and trimming, the list holds just that task;
		/// otherwise the running head's finishing callback reaches it in turn.
		/// </summary>
		public void Add2Stack(StackTask task, string queueTag = DEF_QUEUE_TAG, int maxCount = 50)
		{
			lock (queueTag)
			{
				var me = mMapTaskStack;
				if (!me.ContainsKey(queueTag))
				{
					me.Put(queueTag, new List<StackTask>(), KeyAlreadyExistAction.REPLACE);
				}
				mMapMaxNum.Put(queueTag, maxCount, KeyAlreadyExistAction.REPLACE);
				var mLastQueue = me.Get(queueTag);
				mLastQueue.Add(task);
				// Over the cap, the oldest half of the waiting tasks is dropped; the running task at
				// index 0 stays. With 51 items, the items at indices 1 to 25 go.
				if (mLastQueue.Count > maxCount)
				{
					for (var i = mLastQueue.Count / 2; i > 0; i--)
					{
						mLastQueue[1]?.OnDiscard();
						mLastQueue.RemoveAt(1);
					}
				}
				if (mLastQueue.Count == 1)
				{
					CheckAndRunStack(queueTag);
				}
			}
		}

		private void CheckAndRunStack(string queueTag = DEF_QUEUE_TAG)
		{
			lock (queueTag)
			{
				var me = mMapTaskStack;
				if (!me.ContainsKey(queueTag)) return;
				var queue = me.Get(queueTag);
				if (queue.Count > 0)
                {
					var task = queue[0];
					// The finishing callback removes the task and starts the next one, so tasks in
					// one tag run one after another. It holds the tag's lock as Add2Stack does, so a
					// task added while the last one finishes is neither lost nor started twice.
					task?.RunOnStack(() => {
                        lock (queueTag)
                        {
							queue.Remove(task);
							CheckAndRunStack(queueTag);
						}
					});
				}
			}
		}

		/// <summary>
		/// Blocks the caller until the action has run on the dispatcher thread.
		/// </summary>
		public static void RunOnUiThread(Action action)
		{
			Application.Current.Dispatcher.Invoke(action);
		}


		/// <summary>
		/// Stopping the timer inside its own handler makes it fire once; the action then runs on
		/// the UI thread unless runOnUiThread is false.
		/// </summary>
		public static void PostDelay(Action action, int delay = 50, bool runOnUiThread = true)
		{
			var timer = new System.Timers.Timer(delay);
			timer.Elapsed += (object o, ElapsedEventArgs e) =>
			{
				timer.Stop();
				if (runOnUiThread)
				{
					RunOnUiThread(action);
				}
				else
				{
					action.Invoke();
				}
			};
			timer.Start();
		}

		/// <summary>
		/// The callback gets each new count, and the timer stops when the callback returns true or
		/// when count falls to zero or below. With count 10 and step 3 it sees 7, 4, 1 and -2.
		/// </summary>
		public static void Countdown(Func<int, bool> actionEverTime, int count, int step = 1, int delaySecond = 1)
		{
			var timer = new System.Timers.Timer(delaySecond * 1000);
			timer.Elapsed += (object o, ElapsedEventArgs e) =>
			{
				count -= step;
				var flag = actionEverTime?.Invoke(count);
				if ((bool)flag || count <= 0)
				{
					timer.Stop();
				}
			};
			timer.Start();
		}


		private static Map<string, System.Timers.Timer> mMapTimer = new Map<string, System.Timers.Timer>();

		/// <summary>
		/// Debounces by tag: each call cancels the tag's pending timer and starts a new one, so
		/// only the last call's action runs, once no new call has come for interval ms.
		/// </summary>
		public static void CoverTask(Action action, int interval, string queueTag)
		{
			lock ("lock")
			{
				if (mMapTimer.ContainsKey(queueTag))
				{
					RemoveTimerTask(queueTag);
				}
				if (!mMapTimer.ContainsKey(queueTag)) 
                { 
                    mMapTimer.Put(queueTag, new System.Timers.Timer(interval), KeyAlreadyExistAction.REPLACE); 
                }
				var timer = mMapTimer.Get(queueTag);
				timer.Elapsed += (object o, ElapsedEventArgs e) =>
				{
					RemoveTimerTask(queueTag);
					action?.Invoke();
				};
				timer.Start();
			}
		}

		private static void RemoveTimerTask(string queueTag)
		{
			lock ("lock")
			{
				var timer = mMapTimer.Get(queueTag);
				mMapTimer.Remove(queueTag);
				timer.Close();
				timer.Stop();
			}
		}
	}
}
