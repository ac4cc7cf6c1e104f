/*
 * Runs the cashier sign-in window in two modes chosen by Debug.isSyviRio. One mode is a form with
 * shop ID, staff number and password, driven by an on-screen keypad and Up/Down hotkeys. The other
 * is a QR-code panel that is polled every two seconds until a scan yields an account. Both paths
 * store the credentials in the static shopid, staffid and Psw properties and enqueue a LoginTask
 * or OfflineLoginTask on TaskManager, with results handed back through RunOnUiThread. A successful
 * login runs GotoMainWindow, which preloads the product library and only then opens MainWindow and
 * closes this window, while isLogining and the disabled buttons stop a second login from starting
 * meanwhile.
 */
using HandyControl.Controls;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using lorverel.@global;
using lorverel.hotkey;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;
using lorverel.module.shop.model;
using lorverel.net;
using lorverel.net.RestCsharp;
using lorverel.net.result;
using lorverel.net.result.syvirio;
using lorverel.util;
using lorverel.view.control.keyboard;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Control = System.Windows.Controls.Control;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using ProgressBar = System.Windows.Controls.ProgressBar;
using TextBox = System.Windows.Controls.TextBox;
using Window = System.Windows.Window;
using Keyboard = lorverel.util.Keyboard;
using lorverel.view.dialog;
using System.Windows;
using Clipboard = System.Windows.Clipboard;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Security.AccessControl;
using File = System.IO.File;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace lorverel.view.window
{
    /// <summary>
    /// LoginWindow.xaml 的交互逻辑
    /// </summary>
    public partial class LoginWindow : BaseWindow, IKeyboardEventListener
    {
        /// <summary>
        /// Last of the three input fields that received focus; OnUp, OnDown, OnClickNum and
        /// OnClickConfirm act on it and return early while it is null.
        /// </summary>
        private Control? mCurTextBox;
        /// <summary>
        /// Only read in this class: when true, Esc offers exit-and-shutdown instead of a plain
        /// exit, and the deferred focus in InitView skips forcing the window to the foreground.
        /// </summary>
        private bool mFromHandover;
        /// <summary>
        /// Kept so that a new product load can cancel the previous one before replacing it.
        /// </summary>
        private LoadProListTask? mTaskLoadProList;
        /// <summary>
        /// Polls the QR-code status every 2000 ms; InitTimer stops the previous instance before
        /// creating a new one, and the 00, 02 and 03 statuses stop it. System.Timers.Timer raises
        /// Elapsed on a thread-pool thread, so QueryQRCodeStatus makes its request off the UI
        /// thread and pushes its UI changes through RunOnUiThread.
        /// </summary>
        private System.Timers.Timer? mTimer;
        /// <summary>
        /// Static, so these values outlive this window; Login, the form branch of OfflineLogin and
        /// a successful GetShopInfo all overwrite the three of them, and SqbOrTqLogin refuses to
        /// start unless all three are non-empty.
        /// </summary>
        public static string shopid { get; set; }
        public static string staffid { get; set; }
        public static string Psw { get; set; }

        /// <summary>
        /// Set by RefreshQRCode from the server response and read by every poll; polling does
        /// nothing while it is empty.
        /// </summary>
        public string qrcodeUrl { get; set; }

        public LoginWindow()
        {
            // Empties the tqloginpng folder left by earlier QR refreshes before the controls are
            // built.
            this.ClearFile();
            InitializeComponent();
        }

        /// <summary>
        /// Set when a login starts and cleared when its result is handled; Enter is ignored and
        /// SqbOrTqLogin returns while it is true. A successful offline login leaves it set, since
        /// the window then goes on to load products and close.
        /// </summary>
        private bool isLogining = false;

        //初始化轮询定时器
        private void InitTimer()
        {
            //如果上一次使用的timer还在运行，就先停止它
            mTimer?.Stop();
            //定时器时间间隔，单位毫秒
            mTimer = new System.Timers.Timer(2000);
            //事件委托 相当于回调
            mTimer.Elapsed += (o, e) => { QueryQRCodeStatus(); };

            //启动定时器
            mTimer.Start();
        }


        /// <summary>
        /// In QR mode the first QR code is requested right away; otherwise Up and Down are bound as
        /// hotkeys for moving between fields, replacing any earlier binding for those keys. In both
        /// modes a shortcut to this executable is then written to the user's Startup folder.
        /// </summary>
        protected override void InitData()
        {
            //设置门店ID
            LocalData.Init(Config.Get("SHOP_ID"));
            if (Debug.isSyviRio)
            {
                RefreshQRCode();
            }
            else
            {
                Map<Key, Action> hotkeyMap = new Map<Key, Action>();
                hotkeyMap.Put(Key.Up, OnUp, KeyAlreadyExistAction.REPLACE);
                hotkeyMap.Put(Key.Down, OnDown, KeyAlreadyExistAction.REPLACE);
                HotKeyManager.Get().Register(this, hotkeyMap);
            }
            // The shortcut is rewritten on every start; CreateShortcut logs and swallows any
            // failure, so the window opens either way.
            string lnkFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "lorverel.lnk");
            // 创建快捷方式
            CreateShortcut(lnkFilePath, "");
            try
            {
                string filepath = AppDomain.CurrentDomain.BaseDirectory;
                string newPath = filepath + "lorverel.exe.WebView2";
                DirectoryInfo directoryInfo = new DirectoryInfo(newPath);
                DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();
                directorySecurity.AddAccessRule(new FileSystemAccessRule("Everyone", FileSystemRights.Write, AccessControlType.Allow));
                directoryInfo.SetAccessControl(directorySecurity);
            }
            catch (Exception)
            {

            }
        }

        protected override void InitView()
        {
            FullScreen(false);
            // QR mode shows only the IsSyviRioInfo panel and wires its close, offline, refresh and
            // enter buttons; clicking the QR image itself also requests a new code.
            if (Debug.isSyviRio)
            {
                IsUsualInfo.Visibility = Visibility.Collapsed;
                IsSyviRioInfo.Visibility = Visibility.Visible;

                ViewOnClick.OnClickDown(tbClickClose, (sender, args) =>
                {
                    OnEscKeyDown();
                    args.Handled = true;
                });

                ViewOnClick.OnClickDown(imgTqQrCode, (sender, args) =>
                {
                    RefreshQRCode();
                    args.Handled = true;
                });

                btTqOffLine.Click += (sender, args) =>
                {
                    OfflineLogin();
                    args.Handled = true;
                };

                btRefreQrcCode.Click += (sender, args) =>
                {
                    RefreshQRCode();
                    args.Handled = true;
                };

                btTqRenter.Click += (sender, args) =>
                {
                    SqbOrTqLogin();
                    args.Handled = true;
                };
            }
            else
            {
                IsUsualInfo.Visibility = Visibility.Visible;
                IsSyviRioInfo.Visibility = Visibility.Collapsed;

                // Masks the password box; see SetPswType.
                SetPswType();

                // Routes the on-screen keypad to the IKeyboardEventListener methods of this class.
                crlKeyboard.SetListener(this);

                string shopId = Config.Get("SHOP_ID");
                string staffNo = LocalData.Get("STAFF_NO");
                Control focus = etShopId;
                // Each of the three fields records itself in mCurTextBox when focused, and that
                // field is what the keypad and hotkeys act on.
                etShopId.GotFocus += OnGetFocus;
                etStaffNo.GotFocus += OnGetFocus;
                etPsw.GotFocus += OnGetFocus;
                // Digits only for shop ID and staff number: any typed text that contains a
                // non-digit is rejected. The password box gets no such filter.
                etShopId.PreviewTextInput += new TextCompositionEventHandler(PreviewTextInput);
                etStaffNo.PreviewTextInput += PreviewTextInput;

                // Is_SY and Is_Yzf each hide spSyt and show their own element; if both are set,
                // both replacements are shown.
                if (Debug.Is_SY)
                {
                    spSyt.Visibility = Visibility.Collapsed;
                    SpSY.Visibility = Visibility.Visible;
                }
                if (Debug.Is_Yzf)
                {
                    spSyt.Visibility = Visibility.Collapsed;
                    imgYzf.Visibility = Visibility.Visible;
                }

                // The checkbox state is saved at once; OfflineLogin and GotoMainWindow save it
                // again from IsChecked.
                cgRememberPsw.Checked += (sender, args) =>
                {
                    LocalData.Put("IS_REMEMBER_PSW", true);
                    args.Handled = true;
                };
                cgRememberPsw.Unchecked += (sender, args) =>
                {
                    LocalData.Put("IS_REMEMBER_PSW", false);
                    args.Handled = true;
                };

                gExit.PreviewMouseLeftButtonUp += (sender, args) =>
                {
                    OnEscKeyDown();
                    args.Handled = true;
                };
                gMinimize.PreviewMouseLeftButtonUp += (sender, args) =>
                {
                    WindowState = WindowState.Minimized;
                    args.Handled = true;
                };

                tvSn.Text = "SN：" + DeviceUtils.getSN();
                tbVersion.Text = "V" + AppInfo.getVerNo();

                btLogin.Click += (o, r) =>
                {
                    Login();
                    r.Handled = true;
                };

                btOffLineLogin.Click += (sender, args) =>
                {
                    OfflineLogin();
                    args.Handled = true;
                };

                btRegister.Click += (sender, args) =>
                {
                    popRegisterInfo.IsOpen = !popRegisterInfo.IsOpen;
                    args.Handled = true;
                };

                ViewOnClick.OnClickDown(tbCloseRegisterInfo, (sender, args) =>
                {
                    popRegisterInfo.IsOpen = false;
                    args.Handled = true;
                });


                // With both a saved shop ID and staff number the fields are prefilled and focus
                // starts at the password; otherwise it starts at the shop ID.
                if (!string.IsNullOrEmpty(shopId) && !string.IsNullOrEmpty(staffNo))
                {
                    etShopId.Text = shopId;
                    etStaffNo.Text = staffNo;
                    focus = etPsw;
                }
                // Focus is set in a deferred call rather than here; unless mFromHandover is set,
                // the window is forced to the foreground first.
                PostDelay(() =>
                {
                    if (!mFromHandover)
                    {
                        ForceSetForegroundWindow();
                    }
                    focus.Focus();
                });
                string rememberPsw = LocalData.Get("IS_REMEMBER_PSW");
                // Compared with "True", the text form of a true boolean. Everything after this
                // return only restores a remembered password, so setup meant for every start must
                // go above it.
                if (!rememberPsw.Equals("True")) return;
                cgRememberPsw.IsChecked = true;
                string? psw = LocalData.Get("PSW");
                // The caret is placed at the end, the same way OnClickNum leaves a box after each
                // digit.
                etPsw.Text = psw;
                etPsw.ScrollToEnd();
                etPsw.SelectionStart = etPsw.Text.Length;
            }
        }

        /// <summary>
        /// Creates or overwrites a .lnk file at lnkFilePath through the WScript.Shell COM object.
        /// The shortcut points at the entry assembly's file, with the given arguments and the
        /// application base as working folder. The dynamic calls are resolved at run time, so a
        /// missing ProgID or a COM failure surfaces as an exception, which is logged and not
        /// rethrown.
        /// </summary>
        private static void CreateShortcut(string lnkFilePath, string args)
        {
            try
            {
                // 创建快捷方式
                Type t = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(t);
                var shortcut = shell.CreateShortcut(lnkFilePath);
                shortcut.TargetPath = System.Reflection.Assembly.GetEntryAssembly().Location;
                shortcut.Arguments = args;
                shortcut.WorkingDirectory = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                shortcut.Save();
            }
            catch (Exception ex)
            {
                LogHelper.Error(ex, "快捷方式异常");
            }
        }

        /// <summary>
        /// ESC键按下事件
        /// </summary>
        protected override bool OnEscKeyDown()
        {
            // After a handover, the 退出并关机 choice opens ShutdownDialog and 仅退出 closes the window;
            // otherwise only the confirm choice closes it.
            if (mFromHandover)
            {
                //  根据交接完成后退出登录直接退出登录
                AlertDialog("是否退出并且关机", () =>
                {
                    new ShutdownDialog(this).ShowDialog();
                }, Close, "退出并关机", "仅退出");
            }
            else
            {
                AlertDialog("是否确认退出?", Close, null, "确定", "取消");
            }

            // Reports the key as handled whichever dialog was shown.
            return true;
        }

        private void OnGetFocus(object sender, RoutedEventArgs e)
        {
            // Senders that are not controls are ignored, so the previous field stays current.
            if (sender is Control control) mCurTextBox = control;
        }

        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Matches any single non-digit, so Handled blocks the whole input text if it contains
            // even one.
            Regex re = new Regex(@"[^0-9]");
            e.Handled = re.IsMatch(e.Text);
        }

        protected override bool OnEnterKeyDown()
        {
            // While a login is pending, returns false so Enter counts as unhandled; otherwise
            // Enter behaves like the keypad's confirm key.
            if (isLogining) return false;
            OnClickConfirm();
            return true;
        }

        private void SetPswType()
        {
            // The placeholder is cleared before ViewUtils switches the box to password display.
            etPsw.SetValue(InfoElement.PlaceholderProperty, "");
            ViewUtils.SetPasswordType(etPsw);
        }

        private void OnUp()
        {
            if (mCurTextBox == null) return;
            // Moves focus one field up: password to staff number, staff number to shop ID. From
            // the shop ID it wraps to the bottom by focusing the staff number and sending Tab to
            // reach whatever follows it in tab order.
            if (mCurTextBox == etPsw)
            {
                etStaffNo.Focus();
            }
            else if (mCurTextBox == etStaffNo)
            {
                etShopId.Focus();
            }
            else if (mCurTextBox == etShopId)
            {
                etStaffNo.Focus();
                Keyboard.Press(Key.Tab);
            }
        }

        private void OnDown()
        {
            // Moves one field down: shop ID to staff number, staff number onward by a Tab key
            // press, and the password wraps back to the shop ID.
            if (mCurTextBox == null) return;
            if (mCurTextBox == etShopId)
            {
                etStaffNo.Focus();
            }
            else if (mCurTextBox == etStaffNo)
            {
                Keyboard.Press(Key.Tab);
            }
            else if (mCurTextBox == etPsw)
            {
                etShopId.Focus();
            }
        }

        public void OnClickNum(string num)
        {
            if (mCurTextBox == null) return;
            var textBox = (TextBox)mCurTextBox;
            // Treats the selected characters as the trailing ones: it drops as many characters
            // from the end as are selected, then appends the digit. For text 1234 with two
            // characters selected and digit 5 the result is 125; if the selection covers the whole
            // text, the box is cleared first.
            int textLength = textBox.Text.Length;
            int selectLength = textBox.SelectedText.Length;
            if (selectLength < textLength)
            {
                textBox.Text = textBox.Text.Substring(0, (textLength - selectLength));
            }
            else
            {
                textBox.Clear();
            }
            textBox.AppendText(num);
            textBox.ScrollToEnd();
            textBox.SelectionStart = textBox.Text.Length;
        }

        public void OnClickDot()
        {
        }

        public void OnClickBackspace()
        {
            // Sends a real Back key press, so it deletes in whichever control has keyboard focus,
            // using that control's own caret and selection.
            Keyboard.Press(Key.Back);
        }

        public void OnClickFunctionButton()
        {
        }

        public void OnClickConfirm()
        {
            // Confirm moves through the fields like OnDown, except that on the password field it
            // starts Login instead of wrapping around.
            if (mCurTextBox == null) return;
            if (mCurTextBox == etShopId)
            {
                etStaffNo.Focus();
            }
            else if (mCurTextBox == etStaffNo)
            {
                Keyboard.Press(Key.Tab);
            }
            else if (mCurTextBox == etPsw)
            {
                Login();
            }
        }

        #region 登录相关

        /// <summary>
        /// 登录
        /// </summary>
        public void Login()
        {
            // Does nothing once the window is closed. Only the password is checked for emptiness;
            // shop ID and staff number go to LoginTask as typed.
            if (isClosed) return;
            string? psw = etPsw.Text;//密码
            if (string.IsNullOrEmpty(psw))
            {
                AlertDialog("密码不能为空", null, null, "确定", "取消");
                return;
            }

            string? shopId = etShopId.Text;//门店Id
            // The static properties are set before the task runs, so they hold these values even
            // if the login fails.
            shopid = shopId;
            string? staffNo = etStaffNo.Text;//账号
            staffid = staffNo;
            Psw = psw;
            LoginTask loginTask = new LoginTask(shopId, staffNo, psw);
            //更新页面UI提示信息
            loginTask.SetListing((s) => RunOnUiThread(() => tbLoadingHint.Text = s));
            loginTask.SetDoneAction(res => RunOnUiThread(() =>
            {
                // RESULT_OK leaves the form locked and moves on to product loading, which unlocks
                // it later. RESULT_OFFLINE and any other code unlock the form, and RESULT_OFFLINE
                // also offers an offline login whose cancel action does nothing. A failed result
                // unlocks the form and shows ErrMsg in a warning toast.
                if (res.IsSucceed)
                {
                    int type = res.Data;
                    switch (type)
                    {
                        case LoginTask.RESULT_OK:
                            //登录成功
                            Global.sOfflineMode = false;
                            GotoMainWindow();
                            break;
                        case LoginTask.RESULT_OFFLINE:
                            //弹窗，是否离线登录
                            showLodingEndInfo();
                            AlertDialog("找不到可用网络，是否以离线模式登录?", OfflineLogin, () =>
                            {
                            }, "离线登录", "取消");
                            break;
                        default:
                            showLodingEndInfo();
                            break;
                    }
                    return;
                }
                showLodingEndInfo();
                //错误信息提示
                ToastWaring(res.ErrMsg, 2);
            }));
            TaskManager.Get().Enqueue(loginTask);

            // The form is locked after the task is enqueued; showLodingEndInfo and the
            // product-load callback are what unlock it.
            btLogin.IsEnabled = false;
            btOffLineLogin.IsEnabled = false;
            btRegister.IsEnabled = false;
            crlKeyboard.IsEnabled = false;
            btLogin.Content = "登录中...";
            pbLoading.Visibility = Visibility.Visible;
            isLogining = true;
        }

        /// <summary>
        /// 离线登录
        /// </summary>
        private void OfflineLogin()
        {
            // Locks the same controls as Login before the offline task is queued.
            btLogin.IsEnabled = false;
            btOffLineLogin.IsEnabled = false;
            btRegister.IsEnabled = false;
            crlKeyboard.IsEnabled = false;

            pbLoading.Visibility = Visibility.Visible;
            isLogining = true;

            // A null IsChecked counts as not remembered.
            bool isRememberPsw = cgRememberPsw.IsChecked.HasValue && cgRememberPsw.IsChecked.Value;
            LocalData.Put("IS_REMEMBER_PSW", isRememberPsw);
            btLogin.Content = "登录中...";
            string shopId;
            string staffNo;
            string psw;
            // In QR mode the credentials come from stored settings, not the hidden text boxes: the
            // shop ID from Config, the staff number and password from LocalData. The static
            // properties are left untouched in that branch.
            if (Debug.isSyviRio)
            {
                shopId = Config.Get("SHOP_ID");
                staffNo = LocalData.Get("STAFF_NO");
                psw = LocalData.Get("PSW");
            }
            else
            {
                shopId = etShopId.Text;//门店Id
                shopid = shopId;
                staffNo = etStaffNo.Text;//账号
                staffid = staffNo;
                psw = etPsw.Text;//密码
                Psw = psw;
            }


            OfflineLoginTask task = new OfflineLoginTask(shopId, staffNo, psw);
            // The form is unlocked whatever the outcome. On success offline mode is flagged and
            // product loading follows; on failure isLogining is cleared and the error is shown.
            task.SetDoneAction(res => RunOnUiThread(() =>
            {
                btLogin.IsEnabled = true;
                btOffLineLogin.IsEnabled = true;
                pbLoading.Visibility = Visibility.Collapsed;
                btRegister.IsEnabled = true;
                crlKeyboard.IsEnabled = true;
                btLogin.Content = "登录";
                if (res.IsSucceed)
                {
                    Global.sOfflineMode = true;
                    GotoMainWindow();
                    return;
                }
                isLogining = false;
                ToastWaring(res.ErrMsg, 2);
            }));
            TaskManager.Get().Enqueue(task);
        }

        /// <summary>
        /// 恢复登录按钮及加载提示的状态
        /// </summary>
        private void showLodingEndInfo()
        {
            // Reverses the lock applied by Login and OfflineLogin, including the button caption
            // and isLogining.
            btLogin.IsEnabled = true;
            btOffLineLogin.IsEnabled = true;
            btRegister.IsEnabled = true;
            crlKeyboard.IsEnabled = true;
            btLogin.Content = "登录";
            pbLoading.Visibility = Visibility.Collapsed;
            isLogining = false;
        }

        #endregion 登录相关


        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // While this window is active, HandyControl growl notifications are placed in
            // GrowlPanel; deactivation unregisters the panel again.
            Growl.SetGrowlParent(GrowlPanel, true);
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            Growl.SetGrowlParent(GrowlPanel, false);
        }

        /// <summary>
        /// 预登录成功，切换到首页
        /// </summary>
        private void GotoMainWindow()
        {
            // Shows the order view on the second screen before products are loaded.
            ViceScreenManager.Get().ShowOrder();
            bool isRememberPsw = cgRememberPsw.IsChecked.HasValue && cgRememberPsw.IsChecked.Value;
            LocalData.Put("IS_REMEMBER_PSW", isRememberPsw);
            LoadProList();//预加载商品
        }

        /// <summary>
        /// 加载商品列表
        /// </summary>
        private void LoadProList(bool active = false, bool forceOnlineLoad = false, bool processCallback = true)
        {
            // The bar starts at 20; OnLoadProProcess moves it through the 20 to 80 range and the
            // done callback sets it to 100.
            LoadingBar.Value = 20;
            // Cancels any earlier load, so only one LoadProListTask is tracked at a time.
            mTaskLoadProList?.Cancel();
            mTaskLoadProList = new LoadProListTask().setIsActive(active).setForceOnlineLoad(forceOnlineLoad).setProcessCallback(processCallback);
            mTaskLoadProList.SetProcessListener(OnLoadProProcess);
            mTaskLoadProList.SetDoneAction(res =>
            {
                // Does nothing once the window has closed, so a follow-up load that finishes after
                // MainWindow opened ends silently.
                if (isClosed) return;
                btLogin.IsEnabled = true;
                btOffLineLogin.IsEnabled = true;
                pbLoading.Visibility = Visibility.Collapsed;
                btRegister.IsEnabled = true;
                crlKeyboard.IsEnabled = true;
                btLogin.Content = "登录";
                if (res.IsSucceed)
                {
                    LoadProTaskResult? loadProTaskResult = res.Data;
                    if (loadProTaskResult != null)
                        OnLoadProSucceed(loadProTaskResult);
                }
                else
                {
                    // On failure the form is left unlocked and the window stays open, so the user
                    // can log in again.
                    Toast.WaringGlobal("商品加载失败：" + res.ErrMsg);
                    LogHelper.Error(res.Exception, "商品加载失败：" + res.ErrMsg);
                    return;
                }
                LoadingBar.Value = 100;
                // Only a load started with processCallback true opens MainWindow, records
                // SETTING_LOGIN and closes this window; the follow-up load from OnLoadProSucceed
                // passes false and stops here.
                if (!processCallback) return;
                new MainWindow().Show();
                LocalData.PutObj("SETTING_LOGIN", true);
                Close();
            });
            TaskManager.Get().Enqueue(mTaskLoadProList);
            tbLoadingHint.Text = "正在加载商品库数据，请稍后...";
        }

        /// <summary>
        /// 加载商品列表进度
        /// </summary>
        /// <param name="cur"></param>
        /// <param name="total"></param>
        private void OnLoadProProcess(int cur, int total)
        {
            if (isClosed) return;
            // cur values of 10000, 20000 and 30000 set the bar to 80, 90 and 100 directly. Any
            // other value takes the whole-number percentage of cur over total, scales it by 0.6
            // and adds 20. For cur 50 of total 200 that is 25 percent, then 15, then a bar value
            // of 35.
            RunOnUiThread(() => LoadingBar.Value = cur switch
            {
                10000 => 80d,
                20000 => 90d,
                30000 => 100d,
                _ => (int)((float)cur / total * 100) * 0.6 + 20,
            });
        }

        /// <summary>
        /// 加载商品列表完毕
        /// </summary>
        /// <param name="result"></param>
        private void OnLoadProSucceed(LoadProTaskResult result)
        {
            // When the first load reports is_incr_loaded, a second load starts with
            // forceOnlineLoad true and processCallback false. The first load's callback then goes
            // on to open MainWindow and close this window, so the second load's result is dropped
            // by the isClosed check.
            if (!result.is_incr_loaded) return;
            LoadProList(false, true, false);
        }



        //刷新天阙二维码
        //生成支付账户二维码
        private void RefreshQRCode()
        {
            // Does nothing outside QR mode. The request is synchronous on the calling thread; the
            // click handlers and the 02 status branch call it on the UI thread.
            if (Debug.isSyviRio)
            {
                // Resets the panels so that only the QR panel shows while a new code is fetched.
                gSuccessInfo.Visibility = gQrcCodePast.Visibility = gLoginSuccessInfo.Visibility = Visibility.Collapsed;
                gTqInfo.Visibility = Visibility.Visible;

                ParamsMap paramsMap = new ParamsMap().Put("deviceSn", DeviceUtils.getSN());
                paramsMap.Put("appId", Constant.APP_ID_LS);
                GetQrcCodeResult getQrcCodeResult = null;
                try
                {
                    getQrcCodeResult = RequesterPostUtils.QrcPostSync<GetQrcCodeResult>(ApiClient.APPLY_SYVIRIO_QRCODE, paramsMap, true);
                }
                catch (Exception e)
                {
                    // A request exception is reported in a delayed error toast, and InitTimer is
                    // not called.
                    PostDelay(() => ToastError(e.Message, 3), 3);
                    return;
                }
                if (getQrcCodeResult.IsSucceed())
                {
                    //赋值二维码地址，保存到全局中
                    qrcodeUrl = getQrcCodeResult.data.qrcodeUrl;
                    if (qrcodeUrl.IsEmpty())
                    {
                        ToastWaring("获取登录二维码失败，请刷新二维码重试");
                        return;
                    }
                    // The URL is drawn as a bitmap, saved as a PNG under tqloginpng with a
                    // timestamp in its name, and loaded back as the image for both the live and
                    // the expired QR panels.
                    Bitmap? bitmap = GenerateQrCodeUtlis.GenerateQrCode(qrcodeUrl);
                    var timestamp = DateUtils.getTimeStamp().ToString();
                    string fileName = "tqloginpng/tq_login_qrcode" + timestamp + ".png";
                    string appDirectory = Directory.GetCurrentDirectory();
                    string filePath = Path.Combine(appDirectory, fileName);
                    try
                    {
                        Directory.CreateDirectory(Path.Combine(appDirectory, "tqloginpng"));
                        // Saved under the relative name, which resolves against the current
                        // directory that filePath was built from. The image is then loaded from
                        // the absolute filePath, because the Uri constructor needs an absolute
                        // path.
                        bitmap.Save(fileName, System.Drawing.Imaging.ImageFormat.Png);
                        imgTqQrCode.Source = imgQrcCodePast.Source = ConvertPathToImageSource(filePath);
                    }
                    catch (Exception)
                    {
                        // On any failure here the expired-code panel is shown instead, and
                        // InitTimer is not called.
                        bitmap?.Dispose();
                        ToastWaring("获取登录二维码失败，请刷新二维码重试");
                        gTqInfo.Visibility = Visibility.Collapsed;
                        gQrcCodePast.Visibility = Visibility.Visible;
                        return;
                    }
                    bitmap.Dispose();
                    // Polling starts only after the image is in place; InitTimer stops any timer
                    // left from an earlier refresh.
                    InitTimer();
                }
                else
                {
                    // A non-success response only produces a warning toast with the server's
                    // message.
                    ToastWaring("获取登录二维码失败：" + getQrcCodeResult.getErrMsg());
                }
            }
        }

        #region 图片处理

        /// <summary>
        /// 处理图片流，展示在Image上
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public ImageSource ConvertPathToImageSource(string path)
        {
            // The path must be absolute, since new Uri rejects a relative path.
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.UriSource = new Uri(path);
            bitmapImage.EndInit();
            return bitmapImage;
        }

        #endregion

        #region 扫码登录相关

        // 轮询查询扫码状态
        private TqInfoP mTqInfoP;
        /// <summary>
        /// Called on each timer tick from a thread-pool thread. It posts the current qrcodeUrl
        /// synchronously and keeps the returned data in mTqInfoP. A null status becomes an empty
        /// string, which, like any unlisted code, changes nothing. The switch itself runs on the UI
        /// thread.
        /// </summary>
        void QueryQRCodeStatus()
        {
            if (!Debug.isSyviRio) return;//如果不是天阙 就不请求
            if (qrcodeUrl.IsEmpty()) return;
            String status;
            ParamsMap paramsMap = new ParamsMap().Put("qrcodeUrl", qrcodeUrl);
            var queryTqQreCodeStatusResult = RequesterPostUtils.QrcPostSync<QueryTqQreCodeStatusResult>(ApiClient.QUERY_QRCODE_STATUS, paramsMap);
            mTqInfoP = queryTqQreCodeStatusResult.data;
            status = mTqInfoP.qrcodeStatus ?? "";
            RunOnUiThread(() =>
            {
                switch (status)
                {
                    // 01 keeps polling with no change.
                    case "01":
                        //未扫码
                        return;
                    // 04 keeps polling and shows gSuccessInfo in place of the QR code.
                    case "04":
                        gSuccessInfo.Visibility = Visibility.Visible;
                        gTqInfo.Visibility = gQrcCodePast.Visibility = gLoginSuccessInfo.Visibility = Visibility.Collapsed;
                        break;
                    // 00 ends polling, shows the merchant and role names and fetches the login
                    // account; the user then starts the actual login with btTqRenter, which calls
                    // SqbOrTqLogin.
                    case "00":
                        //停止触发
                        mTimer?.Stop();
                        gLoginSuccessInfo.Visibility = Visibility.Visible;
                        gTqInfo.Visibility = gQrcCodePast.Visibility = gSuccessInfo.Visibility = Visibility.Collapsed;
                        tbTqShopName.Text = "商户名称：" + mTqInfoP.merchantName;
                        tbTqAccountingName.Text = "账号名称：" + mTqInfoP.roleName;
                        //通过商户Id去获取商户信息
                        GetShopInfo(mTqInfoP);
                        break;
                    // 02 stops polling and fetches a fresh code, which starts polling again.
                    case "02":
                        mTimer?.Stop();
                        ToastWaring("验证失败，请重新扫描");
                        RefreshQRCode();
                        break;
                    // 03 stops polling and leaves only gQrcCodePast visible.
                    case "03":
                        mTimer?.Stop();
                        ToastWaring("二维码已失效，请重新扫描");
                        gLoginSuccessInfo.Visibility = gSuccessInfo.Visibility = gQrcCodePast.Visibility = gTqInfo.Visibility = Visibility.Collapsed;
                        gQrcCodePast.Visibility = Visibility.Visible;
                        break;
                }
            });
        }

        // 通过商户获取信息
        private void GetShopInfo(TqInfoP? tqInfoP)
        {
            // Called from the 00 status branch, so its synchronous post runs on the UI thread. On
            // success the returned shop_id, no and pd become the static credentials that
            // SqbOrTqLogin uses, and the direct-pay channel is set up from the terminal number and
            // key. On failure a new QR code is requested, which starts polling again.
            if (tqInfoP == null) return;
            ParamsMap paramsMap = Map();
            paramsMap.Put("mno", tqInfoP.mno);
            paramsMap.Put("userId", tqInfoP.userId);
            paramsMap.Put("roleType", tqInfoP.roleType);
            paramsMap.Put("roleName", tqInfoP.roleName);
            paramsMap.Put("refundAuth", tqInfoP.refundAuth);
            paramsMap.Put("phone", tqInfoP.phone);
            var getSqbShopInfoResult = net.HttpRequester.HttpRequester.PostSync<GetSqbShopInfoResult>(ApiClient.SYVIRIO_GOTO_LOGIN, paramsMap, 10);
            if (getSqbShopInfoResult.IsSucceed())
            {
                shopid = getSqbShopInfoResult.result.shop_id;
                staffid = getSqbShopInfoResult.result.no;
                Psw = getSqbShopInfoResult.result.pd;
                //这三个赋值要先于SetChannelInfo赋值
                DirectPayChannelUtils.Get().IsSignSuccess = true;
                DirectPayChannelUtils.Get().deviceId = tqInfoP.terminalNo;
                DirectPayChannelUtils.Get()._BusinessSignIn = tqInfoP.terminalKey;
                DirectPayChannelInfo directPayChannel = new DirectPayChannelInfo();
                directPayChannel.mno = tqInfoP.mno;//获取到的商户ID
                directPayChannel.serialNo = tqInfoP.terminalNo;//获取到的终端号
                directPayChannel.firmNo = "333";//厂商编号：默认333
                directPayChannel.shopid = shopid;
                DirectPayChannelUtils.Get().SetChannelInfo(directPayChannel, shopid);
            }
            else
            {
                ToastWaring("获取登录账号失败：" + getSqbShopInfoResult.getErrMsg());
                RefreshQRCode();
            }
        }


        private void SqbOrTqLogin()
        {
            // Runs only when GetShopInfo has filled all three credentials and no login is pending.
            // The button's original content is saved so that it can be restored after any outcome
            // except RESULT_OK.
            if (shopid.IsEmpty() || staffid.IsEmpty() || Psw.IsEmpty() || isLogining) return;
            isLogining = true;
            object tqRenterContent = btTqRenter.Content;
            btTqRenter.Content = "登录中...";
            btTqRenter.IsEnabled = false;
            LoginTask loginTask = new LoginTask(shopid, staffid, Psw);
            // RESULT_OK moves on to product loading, in QR mode only, and leaves the button
            // locked. -999 shows a message that this register is not found in the back office.
            // RESULT_OFFLINE offers an offline login, and cancelling it resets LoadingBar to 0;
            // any other code only unlocks the button.
            loginTask.SetDoneAction(res => RunOnUiThread(() =>
            {
                if (res.IsSucceed)
                {
                    int type = res.Data;
                    switch (type)
                    {
                        case LoginTask.RESULT_OK:
                            //登录成功
                            Global.sOfflineMode = false;
                            if (Debug.isSyviRio)
                            {
                                GotoMainWindow();
                            }
                            break;
                        case -999:
                            AlertDialog("查询不到当前收银机的信息,请前往后台收银机启用该收银机");
                            break;
                        case LoginTask.RESULT_OFFLINE:
                            //弹窗，是否离线登录
                            AlertDialog("找不到可用网络，是否以离线模式登录?", OfflineLogin, () =>
                            {
                                LoadingBar.Value = 0;
                            }, "离线登录", "取消");
                            break;

                    }
                    // Cleared for every non-failed result, RESULT_OK included; in that case only
                    // the button stays disabled.
                    isLogining = false;
                    if (type != LoginTask.RESULT_OK)
                    {
                        btTqRenter.Content = tqRenterContent;
                        btTqRenter.IsEnabled = true;
                    }
                    return;
                }
                //错误信息提示
                ToastWaring(res.ErrMsg);
                isLogining = false;
                btTqRenter.Content = tqRenterContent;
                btTqRenter.IsEnabled = true;
            }));
            TaskManager.Get().Enqueue(loginTask);
        }

        #endregion

        /// <summary>
        /// 操作完成后清除文件
        /// </summary>
        private void ClearFile()
        {
            //要删除的文件夹路径
            string folderName = "tqloginpng";
            // Uses the current directory, the same base that RefreshQRCode saves into. Files and
            // subfolders are deleted but the tqloginpng folder itself stays; if it does not exist
            // yet, the lookup throws and the error is only logged as a warning.
            string appDirectory = Directory.GetCurrentDirectory();
            string filePath = Path.Combine(appDirectory, folderName);

            try
            {
                // 删除文件夹中的所有文件
                foreach (string file in Directory.GetFiles(filePath))
                {
                    File.Delete(file);
                }

                //递归删除文件夹中的所有文件夹
                foreach (string subFolder in Directory.GetDirectories(filePath))
                {
                    Directory.Delete(subFolder, true);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("清空文件夹时发生错误：" + ex.Message);
            }
        }
    }
}
