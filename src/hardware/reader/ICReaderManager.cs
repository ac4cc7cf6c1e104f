/*
 * Keeps one shared card-polling loop running while listeners are registered and fans each read out
 * to them. The manager owns one ICReader and one LoopReadTask. The task's worker loop retries init
 * and read until a card id appears, then finishes. The manager's done action then beeps, notifies
 * every watcher, and restarts the loop three seconds later if anyone still listens. Unregistering
 * the last watcher stops the loop; registering does not start it, so OpenIfNotRunning must be
 * called afterwards.
 */
using System;
using System.Collections.Generic;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;
using lorverel.util;

namespace lorverel.hardware.reader
{
    public class ICReaderManager
    {

        private static ICReaderManager mInstance;

        private List<ReaderWatcher> mListWatcher;

        private ICReader mReader;
        private LoopReadTask mLoopTask;

        public static ICReaderManager Get()
        {
            // Creates the single instance lazily on the first call and returns it on every call
            // after that.
            return mInstance ?? (mInstance = new ICReaderManager());
        }

        private ICReaderManager()
        {
            mReader = new ICReader();
            mListWatcher = new List<ReaderWatcher>();
        }

        public void OpenIfNotRunning()
        {
            if (mLoopTask == null)
            {
                // The task is created once and reused. Later calls only restart it once its loop
                // has ended and Active is false.
                mLoopTask = new LoopReadTask(mReader);
                mLoopTask.SetDoneAction(LoopReadAction);
            }
            if (!mLoopTask.Active)
            {
                mLoopTask.StartLoopRead();
            }
        }

        private void LoopReadAction(TaskResult<string> result)
        {
            lock (this)
            {
                var isSucc = result.IsSucceed;
                var cardId = result.Data;
                var errMsg = result.ErrMsg;
                // A null id, which is what the loop returns after Gone ends it, stops here without
                // a beep, a notice or a restart.
                if (string.IsNullOrEmpty(cardId))
                {
                    return;
                }
                mReader.Beep();
                // Iterating a copy lets a watcher unregister inside its callback. The lock is
                // reentrant on the same thread, so that nested call does not deadlock.
                foreach (var watcher in mListWatcher.ToArray())
                {
                    if (isSucc)
                        watcher.OnReadSuc(cardId);
                    else
                        watcher.OnReadFail(errMsg);
                }
                //延迟3秒后再开始下一个读卡工作
                TaskManager.PostDelay(() =>
                {
                    // These conditions are checked when the delay fires, so a loop stopped by
                    // UnRegisterWatcher in the meantime stays stopped.
                    if (mListWatcher.Count > 0 && !mLoopTask.Active)
                    {
                        mLoopTask.StartLoopRead();
                    }
                }, 3000, true);
            }
        }



        public void RegisterWatcher(ReaderWatcher watcher)
        {
            lock (this)
            {
                if (!mListWatcher.Contains(watcher))
                {
                    mListWatcher.Add(watcher);
                }
            }
        }

        public void UnRegisterWatcher(ReaderWatcher watcher)
        {
            lock (this)
            {
                if (mListWatcher.Contains(watcher))
                {
                    mListWatcher.Remove(watcher);
                }

                // After this stop, the loop runs again only when OpenIfNotRunning is called,
                // because registering a watcher never starts it.
                if (mListWatcher.Count == 0)
                {
                    //没有监听者，则关闭读卡任务
                    mLoopTask?.Gone();
                }
            }
        }


    }



    public class LoopReadTask : BaseTask<string>
    {
        public bool IsPause;

        public bool Active;

        ICReader mReader;

        public LoopReadTask(ICReader mReader)
        {
            this.mReader = mReader;
        }

        public void StartLoopRead()
        {
            ExecAsync();
        }

        protected override string Go()
        {
            var reader = mReader;
            // Active becomes true only once this method runs on the worker. Gone clears it, which
            // ends the loop after the current pass.
            Active = true;

            while (Active)
            {
                if (IsPause)
                {
                    // While paused, the reader is left untouched and the flag is checked again
                    // every 2 seconds.
                    Sleep(2000);
                }
                else
                {
                    try
                    {
                        var initStatus = reader.Init();
                        if (!initStatus)
                        {
                            Sleep(2000);
                            Logger.Error("初始化读卡器失败");
                            continue;
                        }

                        // ReadCardId throws on a failed read or status, so those cases land in the
                        // catch below and are retried after 1 second. Only a non-empty id ends the
                        // loop.
                        var cardId = reader.ReadCardId();
                        if (!string.IsNullOrEmpty(cardId))
                        {
                            Active = false;
                            return cardId;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                        Logger.Error("读卡失败：" + ex.Message);
                        Sleep(1000);
                    }

                }
            }
            // Reached only after Gone. The null result makes LoopReadAction return early.
            Active = false;
            return null;
        }

        public void Gone()
        {
            Active = false;
        }
    }



}
