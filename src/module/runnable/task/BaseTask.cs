/*
 * Base for background jobs: a subclass puts its work in Go, and Exec turns the return value or any
 * thrown exception into a TaskResult. ExecAsync runs Exec on a pool task. Its continuation marks
 * the task complete, logs through OnFinish and hands the result to the done action, on the UI
 * thread by default, and it finally calls FinalAction. RunOnStack sets FinalAction to the queue's
 * next-task callback, which is how TaskManager chains tasks.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using System.Windows;
using lorverel.module.runnable.task.result;
using lorverel.net.Result;
using lorverel.util;

namespace lorverel.module.runnable.task
{
    public abstract class BaseTask<R> : StackTask
    {
        public Action<TaskResult<R>> mDoneAction;
        public string ID { get; set; }

        private Task<TaskResult<R>> mTask;
        private bool mIsComplete;
        public Action FinalAction;

        protected abstract R Go();
        /// <summary>
        /// Subclasses set this to false to get the done action on the continuation's pool thread
        /// instead.
        /// </summary>
        protected bool mCallBackRunOnUIThread = true;

        /// <summary>
        /// Leaves ID unset; only the parameterless constructor assigns one.
        /// </summary>
        public BaseTask(Action<TaskResult<R>> action)
        {
            mDoneAction = action;
        }

        public BaseTask()
        {
			// Seeding from a fresh Guid keeps apart the random suffixes of tasks created in the
			// same instant. The ID is the type name, a timestamp and a number from 1000 to 9999.
			var rd = new Random(Guid.NewGuid().GetHashCode());
			this.ID = GetType().Name + DateUtils.getTimeStamp() + rd.Next(1000, 9999).ToString("D4");
        }

        public BaseTask<R> SetDoneAction(Action<TaskResult<R>> action)
        {
            mDoneAction = action;
            return this;
        }

        /// <summary>
        /// The continuation is attached before Start. Anything thrown by OnFinish or the done
        /// action is caught, and FinalAction still runs in finally, so a queued tag moves on to its
        /// next task. Dispatcher.Invoke blocks, so FinalAction runs only after the done action has
        /// completed.
        /// </summary>
        public void ExecAsync()
        {
            mTask = new Task<TaskResult<R>>(Exec);
            mTask.ContinueWith((Task<TaskResult<R>> res) =>
            {
                try
                {
                    {
                        mIsComplete = true;
                        OnFinish(res.Result);
                        if (mCallBackRunOnUIThread)
                        {
                            if (mDoneAction != null) RunOnUIThread(() =>
                            {
                                mDoneAction(res.Result);
                            });
                        }
                        else
                        {
                            mDoneAction?.Invoke(res.Result);
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    FinalAction?.Invoke();
                }
            });
            mTask.Start();
        }

		protected virtual void OnException(Exception ex)
        {
        }

        /// <summary>
        /// Failures in Go come back inside the result: a TaskException keeps its own error code,
        /// any other exception gets code 1, and OnException runs first in both cases. Exec can also
        /// be called directly for a synchronous run.
        /// </summary>
        public TaskResult<R> Exec()
        {
			var res = new TaskResult<R>();
			try
            {
                res.Data = Go();
                res.IsSucceed = true;
				return res;
            }
            catch (lorverel.util.TaskException ex)
            {
				OnException(ex);

				res.ErrCode = ex.ErrorCode;
                res.ErrMsg = ex.Message;
                res.Exception = ex;
				OpDetailUtils.Get().put("任务事件", GetType().Name + "任务失败：" + ex.Message);
				LogHelper.Warn("TaskExecTaskException", ex);
				return res;
            }
            catch (Exception ex)
            {
				OnException(ex);

				res.ErrCode = "1";
                res.ErrMsg = ex.Message;
                res.Exception = ex;
				LogHelper.Warn("TaskExecException", ex);
				OpDetailUtils.Get().put("任务事件", GetType().Name + "任务异常：" + ex.Message);
				return res;
			}
		}

        protected virtual void OnFinish(TaskResult<R> result)
        {
            String log = "Task finish >>>> " + this.GetType().ToString() + ":\r\n\t\t" + JsonConvert.SerializeObject(result);
            if (result.IsSucceed)
            {
                Logger.Log(log);
            }
            else
            {
                Logger.Error(log);
            }
        }

        protected bool IsEmpty(string str)
        {
            return String.IsNullOrEmpty(str);
        }

        /// <summary>
        /// Always throws; Exec turns the exception into a failed result.
        /// </summary>
        protected void Error(string errMsg, string code = "1")
        {
            throw new TaskException(errMsg, code);
        }

        protected ParamsMap Map()
        {
            return new ParamsMap();
        }

        protected ParamsMap Map(String key, String value)
        {
            return new ParamsMap().Put(key, value);
        }

        /// <summary>
        /// A null result throws through Error before IsSucceed is called, so the second check needs
        /// no null test.
        /// </summary>
        protected void CheckResult(BaseResult result)
        {
            if (result == null) Error("网络不给力", "1");
            if (!result.IsSucceed()) Error(result.getErrMsg(), "1");
        }

        protected void CheckResult<TD>(TaskResult<TD> result)
        {
            if (!result.IsSucceed) Error(result.ErrMsg, "1");
        }

        protected void Sleep(long time)
        {
            Sleep((int)time);
        }

        protected void Sleep(int time)
        {
            System.Threading.Thread.Sleep(time);
        }

        public bool IsDone()
        {
            return mIsComplete;
        }

        protected void RunOnUIThread(Action action)
        {
            Application.Current.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// The next-task callback runs in ExecAsync's finally block, after the done action.
        /// </summary>
        public virtual void RunOnStack(Action onNextAction)
        {
            FinalAction = onNextAction;
            ExecAsync();
		}

		/// <summary>
		/// Only writes a warning naming the task type.
		/// </summary>
		public void OnDiscard()
		{
			LogHelper.Warn("任务被丢弃：" + GetType().Name);
		}
	}
}
