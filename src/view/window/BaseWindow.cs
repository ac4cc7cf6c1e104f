/*
 * Base for windows and dialogs: once WPF has initialized the window it runs InitData, InitView and
 * AfterInit in that order. It routes Esc and Enter to overridable hooks and passes any key that is
 * still unhandled to the hotkey manager. Closing sets isClosed and unregisters the window from the
 * hotkey manager, so delayed callbacks can tell that the window is gone. The remaining members are
 * helpers for request parameter maps, UI-thread dispatch, one-shot timers, modal alert and hint
 * dialogs, toasts, and for sizing the window or bringing it to the front.
 */
using System;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using lorverel.hotkey;
using lorverel.util;
using lorverel.view.dialog;

namespace lorverel.view.window
{
    /// <summary>
    /// 所有窗口和弹窗的基类: 初始化流程(InitData、InitView、AfterInit)、Esc/Enter 键、热键分发、
    /// 提示框和 UI 线程工具
    /// </summary>
    public abstract class BaseWindow : Window
    {
        /// <summary>
        /// 窗口关闭后为 true, 供延时任务和回调判断是否还需要更新界面
        /// </summary>
        protected bool isClosed;

        /// <summary>
        /// 热键熔断开关, 传给 HotKeyManager.Handle
        /// </summary>
        protected bool enableHotKeyFuse = true;

        /// <summary>
        /// 窗口因超出屏幕而被缩放过
        /// </summary>
        protected bool Scaled { get; set; }

        protected BaseWindow()
        {
            // Sends the system close command to OnClickCloseButton, which subclasses may override;
            // its return value decides whether the command counts as handled.
            CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand,
                (sender, args) => { args.Handled = OnClickCloseButton(); }));
        }

        protected abstract void InitData();


        protected abstract void InitView();


        protected virtual void AfterInit()
        {
        }


        /// <summary>
        /// Runs when InitializeComponent in the subclass constructor finishes, so named elements
        /// exist and any fields set before that call are available.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            InitData();
            InitView();
            AfterInit();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // A key already handled elsewhere is not treated as Esc, Enter or a hotkey.
            if (e.Handled) return;
            switch (e.Key)
            {
                case Key.Escape:
                    e.Handled = OnEscKeyDown();
                    break;
                case Key.Enter:
                    e.Handled = OnEnterKeyDown();
                    break;
            }

            // Keys whose hook returned false, and all other keys, go to the hotkey manager.
            if (!e.Handled)
                HotKeyManager.Get().Handle(this, e, enableHotKeyFuse);
        }

        /// <summary>
        /// Esc 键按下, 返回 true 表示已处理
        /// </summary>
        protected virtual bool OnEscKeyDown()
        {
            return false;
        }

        /// <summary>
        /// Enter 键按下, 返回 true 表示已处理
        /// </summary>
        protected virtual bool OnEnterKeyDown()
        {
            return false;
        }

        /// <summary>
        /// 点击关闭按钮(窗口关闭命令), 返回 true 表示已处理
        /// </summary>
        protected virtual bool OnClickCloseButton()
        {
            Close();
            return true;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Set before base.OnClosed so that handlers of the Closed event already see the window
            // as closed.
            isClosed = true;
            HotKeyManager.Get().UnRegister(this);
            base.OnClosed(e);
        }


        protected ParamsMap Map()
        {
            return new ParamsMap();
        }


        protected ParamsMap Map(string key, string value)
        {
            return new ParamsMap().Put(key, value);
        }

        protected void RunOnUiThread(Action action)
        {
            // Invoke blocks the caller until the action has run on the UI thread; when called from
            // the UI thread itself, the action runs at once.
            Dispatcher.Invoke(action);
        }

        protected void PostDelay(Action action, long delay = 100, bool runOnUIThead = true)
        {
            // The delay is in milliseconds, and the Elapsed handler runs on a thread-pool thread;
            // stopping the timer in the first tick makes it fire once.
            Timer timer = new Timer(delay);
            timer.Elapsed += (o, e) =>
            {
                timer.Stop();
                // With runOnUIThead false, the action runs on the timer's thread and must not
                // touch UI elements.
                if (runOnUIThead)
                    RunOnUiThread(action);
                else
                    action.Invoke();
            };
            timer.Start();
        }

        protected void AlertDialog(string hint, Action okAction = null, Action cancelAction = null,
            string okText = "确定", string cancelText = "取消")
        {
            AlertDialog dialog = new AlertDialog(this);
            dialog.SetClickListener(okAction, cancelAction);
            dialog.SetHint(hint).SetText(okText + "(Enter)", cancelText + "(ESC)");
            // Modal: this returns only after the dialog closes.
            dialog.ShowDialog();
        }


        protected void HintDialog(string hint, bool isEnableShortcutKeys = true)
        {
            HintDialog txtDialog = new HintDialog(this, isEnableShortcutKeys);
            txtDialog.SetHint(hint);
            txtDialog.ShowDialog();
        }

        protected void ToastWaring(string msg, int waitTime = 2)
        {
            // Dispatched through RunOnUiThread so the toast helpers can be called from background
            // threads, such as a PostDelay action.
            RunOnUiThread(() => Toast.WaringGlobal(msg, waitTime));
        }

        protected void ToastSuccess(string msg, int waitTime = 2)
        {
            RunOnUiThread(() => Toast.SuccessGlobal(msg, waitTime));
        }

        protected void ToastError(string msg, int waitTime = 2)
        {
            RunOnUiThread(() => Toast.ErrorGlobal(msg, waitTime));
        }

        protected void ToastInfo(string msg, int waitTime = 2)
        {
            RunOnUiThread(() => Toast.InfoGlobal(msg, waitTime));
        }

        /// <summary>
        /// 无边框铺满主屏; coverTaskbar 为 false 时只铺满工作区, 任务栏仍可见
        /// </summary>
        protected void FullScreen(bool coverTaskbar)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.Manual;
            WindowState = WindowState.Normal;
            // E.g. on a 1920×1080 primary screen with coverTaskbar true, the window becomes 0, 0,
            // 1920, 1080 in device-independent units.
            Rect area = coverTaskbar
                ? new Rect(0, 0, SystemParameters.PrimaryScreenWidth, SystemParameters.PrimaryScreenHeight)
                : SystemParameters.WorkArea;
            Left = area.Left;
            Top = area.Top;
            Width = area.Width;
            Height = area.Height;
        }

        /// <summary>
        /// 移到指定屏幕并铺满它
        /// </summary>
        protected void Move2Screen(System.Windows.Forms.Screen screen)
        {
            var bounds = screen.Bounds;
            // Screen 的坐标是物理像素, 换算成 WPF 的设备无关单位
            Matrix toDip = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice
                           ?? Matrix.Identity;
            // E.g. at 150% scaling, a screen 1920 pixels wide becomes 1280 units wide; with no
            // presentation source, the identity matrix keeps pixel values as they are.
            Point topLeft = toDip.Transform(new Point(bounds.Left, bounds.Top));
            Point bottomRight = toDip.Transform(new Point(bounds.Right, bounds.Bottom));
            WindowStyle = WindowStyle.None;
            WindowStartupLocation = WindowStartupLocation.Manual;
            WindowState = WindowState.Normal;
            Left = topLeft.X;
            Top = topLeft.Y;
            Width = bottomRight.X - topLeft.X;
            Height = bottomRight.Y - topLeft.Y;
        }

        /// <summary>
        /// 强制把窗口切到前台并激活。Windows 只允许前台线程调用 SetForegroundWindow, 所以先把本线程的输入
        /// 挂到当前前台窗口的线程上
        /// </summary>
        protected void ForceSetForegroundWindow()
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            // With no handle yet the window has not been shown, so nothing is done.
            if (hwnd == IntPtr.Zero) return;
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            IntPtr foreground = GetForegroundWindow();
            uint foregroundThread = GetWindowThreadProcessId(foreground, IntPtr.Zero);
            uint currentThread = GetCurrentThreadId();
            // Attaching is skipped when this thread already owns the foreground window; attached
            // records whether the attachment must be undone.
            bool attached = foregroundThread != currentThread && AttachThreadInput(currentThread, foregroundThread, true);
            try
            {
                BringWindowToTop(hwnd);
                SetForegroundWindow(hwnd);
                Activate();
            }
            finally
            {
                // Detaches in finally, so this thread's input is not left joined to the other
                // thread even if a call throws.
                if (attached)
                    AttachThreadInput(currentThread, foregroundThread, false);
            }
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, IntPtr lpdwProcessId);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// 窗口居中到主屏工作区
        /// </summary>
        protected void CenterWindowOnScreen()
        {
            Rect area = SystemParameters.WorkArea;
            // E.g. an 800-wide window on a work area 1920 wide starting at 0 gets Left = (1920 -
            // 800) / 2 = 560.
            Left = area.Left + (area.Width - Width) / 2;
            Top = area.Top + (area.Height - Height) / 2;
        }
    }
}
