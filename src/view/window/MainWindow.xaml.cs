/*
 * Main cash-register window: a side menu swaps content pages, each built for a tag such as "收银" or
 * "设置", into crlContainer, and keyboard and scale events go to the current page. functionName and
 * mCurFragment are shared state that must stay in step: GetFragmentByTag sets both, and the key
 * and weight handlers cast mCurFragment by the tag in functionName. Three System.Timers timers run
 * for the lifetime of the window: a clock and network check aligned to the minute, automatic order
 * acceptance, and product version queries. Websocket pushes arrive in OnMessage and start product
 * reloads, order acceptance or a forced logout. OnClosed stops the timers and unregisters the
 * watchers.
 */
using HandyControl.Controls;
using System;
using System.Linq;
using System.Timers;
using System.Collections.Generic;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.module.listdata;
using lorverel.module.order.model;
using lorverel.module.order.@event;
using lorverel.module.other;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.hardware;
using lorverel.hardware.led;
using lorverel.hardware.printer;
using lorverel.hardware.scale;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.net.Result;
using lorverel.net.util;
using lorverel.net.websocket;
using lorverel.util;
using lorverel.view.control.menumain;
using Application = System.Windows.Application;
using Growl = HandyControl.Controls.Growl;
using lorverel.global;
using lorverel.module.product.model;
using System.Net.NetworkInformation;
using System.Windows.Media;
using Rectangle = System.Windows.Shapes.Rectangle;
using System.Reflection;

namespace lorverel.view.window
{
    /// <summary>
    /// 主窗口
    /// </summary>
    public partial class MainWindow : BaseWindow, WebSocketWatcher, ScaleWeighListener
    {
        /// <summary>
        /// Page now shown in crlContainer; the key and scale handlers cast it to the type built for
        /// functionName.
        /// </summary>
        private UIElement mCurFragment;         // 当前 fragment
        /// <summary>
        /// Read from device settings in LoadScale; empty or "无" means no scale is registered.
        /// </summary>
        private String ScaleBrand = "";         // 秤品牌
        /// <summary>
        /// Pages cached by menu tag; only "收银", "商品" and "设置" are reused, and the other tags are
        /// rebuilt on each visit.
        /// </summary>
        private Map<String, UIElement> mMapFragment;
        /// <summary>
        /// Most recent product list load; its mLoading flag blocks manual reloads and version
        /// handling while it runs.
        /// </summary>
        private LoadProListTask mTaskLoadProList;
        /// <summary>
        /// Minute timer for the clock and network check, created only after the first minute
        /// boundary.
        /// </summary>
        private Timer mTimer;
        private Timer mAutomaticOrderQueryIntervalTimer;
        private Timer mSyncPro;
        /// <summary>
        /// Set when the user accepts the switch to online login; from then on the network check
        /// prompts even outside offline mode.
        /// </summary>
        private bool IsClickedChange = false;
        /// <summary>
        /// Tag of the current page, "收银" at start; every key and weight routing switch depends on
        /// it.
        /// </summary>
        private string functionName = "收银";  // 当前功能页
        private QueryAndReportVerIdTask mQueryAndReportVerIdTask;
        /// <summary>
        /// Set by a ForceUserLogout push; if the window is inactive when it arrives, OnActivated
        /// performs the logout.
        /// </summary>
        private bool forceLogoutFlag = false; // 强行登出标志
        private string forceLogoutMsg;        // 强行登出提示


        public MainWindow()
        {
            // Runs before InitializeComponent; for most brands the registration itself is deferred
            // through the task queue, so it happens after the window exists.
            LoadScale();  //加载电子秤
            InitializeComponent();
            // Strips WPF tablet devices so touch screens do not go through the stylus pipeline.
            DisableWpfTabletSupport();
            util.InputLanguageManager.SetEnglishInputLanguage(); //设置应用的输入语言为英语
        }


        //初始化输入模式为键盘输入
        private static void DisableWpfTabletSupport()
        {
            var tabletDevices = Tablet.TabletDevices;
            // Without tablet devices there is nothing to remove.
            if (tabletDevices.Count <= 0) return;

            var inputManagerType = typeof(InputManager);
            // StylusLogic is a non-public property of InputManager, reached by reflection; a null
            // result ends the method.
            var stylusLogic = inputManagerType.InvokeMember("StylusLogic",
                BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty, null,
                InputManager.Current, null);
            if (stylusLogic == null) return;

            var type = stylusLogic.GetType();
            // Each call passes index 0, so the loop ends only when the call removes that device
            // and TabletDevices.Count drops to zero.
            while (tabletDevices.Count > 0)
            {
                type.InvokeMember("OnTabletRemoved",
                    BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.InvokeMethod, null, stylusLogic,
                    new object[] { (uint)0 });
            }
        }


        //加载称
        private void LoadScale()
        {
            // Any failure is only logged as a warning, so a bad scale setting does not stop the
            // window from opening.
            try
            {
                ScaleBrand = GlobalSetting.Get().DeviceSetting.ScaleBrand;
                if (!ScaleBrand.NotEmpty() || ScaleBrand.Equals("无")) return;
                // Brands other than "七华" are registered from a task pushed on the "DEF_QUEUE_TAG"
                // stack and then moved back to the UI thread; "七华" registers at once on the
                // calling thread.
                if (!ScaleBrand.Equals("七华"))
                {
                    TaskManager.Get().Add2Stack(new SimpleTask(delegate
                    {
                        RunOnUiThread(delegate { ScaleManager.Get().RegisterWatcher(this); });
                    }), "DEF_QUEUE_TAG", 50);
                }
                else
                {
                    ScaleManager.Get().RegisterWatcher(this);
                }
            }
            catch (Exception e)
            {
                LogHelper.Warn("初始化称失败", e.Message);
            }
        }

        protected override void InitData()
        {
            // Must exist before ReplaceFragment below, which reads and fills it.
            mMapFragment = new Map<string, UIElement>();
            lvSideMenuItem.ItemsSource = Global.getSideMenuList();
            ReplaceFragment("收银");
            SyncProServison();//定时查询商品库版本
            // Makes this window receive OnMessage for pushed websocket messages.
            WebSocketManager.Get().RegisterWatcher(this);
            OpDetailUtils.Get().RegisterEventWatcher();
            AutomaticOrder();
            var date = DateTime.Now;
            // Seconds left in the current minute, e.g. at 42 s past the minute this is 18, so the
            // 60 s timer starts at the next full minute and the clock stays on the minute.
            int millis = (60 - date.Second);
            // Shows the time at once, since the timer starts up to a minute later.
            RefreshTime();
            PostDelay(delegate
          {
              if (isClosed) return;
              RefreshTime();
              // Drops any earlier clock timer so only one ticks.
              ReleaseTimer();
              mTimer = new Timer(60 * 1000);
              // Elapsed fires on a thread-pool thread, so the clock update goes through
              // RunOnUiThread and the network check is queued as a task under
              // "CHECK_NETWORK_STATUS".
              mTimer.Elapsed += delegate (object sender, ElapsedEventArgs args)
              {
                  if (isClosed)
                  {
                      // After the window is closed the timer stops itself on its next tick.
                      ReleaseTimer();
                  }
                  else
                  {
                      TaskManager.Get().Add2Stack(new SimpleTask(CheckNetworkStatus), "CHECK_NETWORK_STATUS", 50);
                      RunOnUiThread(RefreshTime);
                  }
              };
              mTimer.Start();
          }, millis * 1000);
        }

        protected override void InitView()
        {
            FullScreen(false);
            ViewUtils.Focus(lvSideMenuItem, 0);
            tbVersion.Text = "V" + AppInfo.getVerNo();
            String shopId = ShopConfigUtils.Get().GetShopId();
            String staffNo = ShopConfigUtils.Get().GetCurStaff()?.no;
            // staffNo is null when there is no current staff, and string concatenation then adds
            // nothing for it.
            tbShopName.Text = ShopConfigUtils.Get().GetShop().name + "\t(" + shopId + " " + staffNo + ")";
            tvProVerId.Text = "商品库版本：" + LocalData.Get("PRO_VER_ID_TEMP", "");
            tvUpdateTime.Text = "最后修改：" + LocalData.Get("CUR_PRO_UPDATE_TIME", "");
            tbMachineModel.Text = "型号:" + GetMachineModel();
            tbSn.Text = "SN:" + DeviceUtils.getSN();
            // Exactly one of the two receipt icons is visible: the printer icon when receipts
            // print after an order, the crossed-out one otherwise; OnActivated repeats this check.
            if (GlobalSetting.Get().DeviceSetting.OrderFinishIsPrintReceive)
            {
                imgNotPrintReceipt.Visibility = Visibility.Hidden;
                imgPrintReceipt.Visibility = Visibility.Visible;
            }
            else
            {
                imgNotPrintReceipt.Visibility = Visibility.Visible;
                imgPrintReceipt.Visibility = Visibility.Hidden;
            }

            // These flags hide the merchant and video course entries, and the last two relabel
            // tbSyt; if several are set, the later block's text wins.
            if (Debug.Is_Lorriro)
            {
                tbSyt.Visibility = Visibility.Hidden;
                spMerchant.Visibility = Visibility.Hidden;
                bdVideoCourse.Visibility = Visibility.Hidden;
                imgLorriro.Visibility = Visibility.Visible;
            }

            if (Debug.Is_SY)
            {
                tbSyt.Text = "优客";
                spMerchant.Visibility = Visibility.Hidden;
                bdVideoCourse.Visibility = Visibility.Hidden;
            }

            if (Debug.isSyviRio)
            {
                tbSyt.Text = "乐邻";
                spMerchant.Visibility = Visibility.Hidden;
                bdVideoCourse.Visibility = Visibility.Hidden;
            }

            ViewOnClick.OnClickDown(imgPrintReceipt, (sender, args) =>
            {
                // Clicking the visible printer icon turns receipt printing off and swaps the
                // icons; Handled stops the click from reaching parent elements.
                GlobalSetting.Get().DeviceSetting.OrderFinishIsPrintReceive = false;
                imgNotPrintReceipt.Visibility = Visibility.Visible;
                imgPrintReceipt.Visibility = Visibility.Hidden;
                args.Handled = true;
            });

            // The label names the mode a click switches to, not the current mode.
            tbCutFresh.Text = GlobalSetting.Get().DeviceSetting.IsFreshVersions ? "切换普通" : "切换生鲜";
            ViewOnClick.OnClickDown(imgNotPrintReceipt, (sender, args) =>
            {
                GlobalSetting.Get().DeviceSetting.OrderFinishIsPrintReceive = true;
                imgNotPrintReceipt.Visibility = Visibility.Hidden;
                imgPrintReceipt.Visibility = Visibility.Visible;
                args.Handled = true;
            });

            ViewOnClick.OnClickDown(gUpdataProVersion, (sender, args) =>
            {
                ShowSyncProDialog();
                args.Handled = true;
            });

            ViewOnClick.OnClickDown(CutFresh, (sender, args) =>
            {
                // isFresh is captured at click time, and the dialog callback flips that value.
                bool isFresh = GlobalSetting.Get().DeviceSetting.IsFreshVersions;
                string content = "";
                if (isFresh) content = "当前为生鲜版本确定切换为普通版本吗？"; else content = "当前为普通版本确定切换为生鲜版本版本吗？";
                AlertDialog(content, delegate
               {
                   GlobalSetting.Get().DeviceSetting.IsFreshVersions = !isFresh;
                   tbCutFresh.Text = !isFresh ? "切换普通" : "切换生鲜";
                   // Reopens the cashier page; the cached CashierFragment is reused and
                   // LoadSetting re-reads settings, so the new mode takes effect.
                   ReplaceFragment("收银");
               });
                args.Handled = true;
            });

            ViewOnClick.OnClickDown(tbShopName, (sender, args) =>
            {
                sbtOperate.IsDropDownOpen = true;
                args.Handled = true;
            });

            miHandoverAndExit.Click += (sender, args) =>
            {
                sbtOperate.IsDropDownOpen = false;
                // Highlights the last side menu entry so that it matches the "设置" page shown next.
                lvSideMenuItem.SelectedIndex = (lvSideMenuItem.Items.Count - 1);
                ReplaceFragment("设置");
                args.Handled = true;
            };

            miDirectExit.Click += (sender, args) =>
            {
                DirectExit();
                args.Handled = true;
            };

            ViewOnClick.OnClickDown(imgOpenCashBox, (sender, args) =>
            {
                // Only staff with AUTH_OPEN_CASHBOX may open the drawer; each manual opening is
                // also reported.
                if (ShopConfigUtils.Get().GetStaffAuth(Constant.AUTH_OPEN_CASHBOX))
                {
                    CashBoxUtils.OpenCashBox();
                    Reporter.Get().openCashBoxManual();
                }
                else
                {
                    Toast.WaringGlobal("没有主动开前线的权限", 2);
                }

            });

            spMerchant.PreviewMouseLeftButtonUp += (sender, args) =>
            {
                popMerchant.IsOpen = true;
                args.Handled = true;
            };

            bdVideoCourse.PreviewMouseLeftButtonUp += (sender, args) =>
            {
                popVideoCourse.IsOpen = true;
                args.Handled = true;
            };
        }

        //设置全自动接单查询计时 每120秒查询一次。
        void AutomaticOrder()
        {
            // Stops any earlier timer first, so repeated calls do not add a second poller.
            mAutomaticOrderQueryIntervalTimer?.Stop();
            mAutomaticOrderQueryIntervalTimer = new Timer(120 * 1000);
            // Runs every 120 s on a thread-pool thread, polling for orders to accept with no
            // arguments.
            mAutomaticOrderQueryIntervalTimer.Elapsed += (o, e) => { WaitDealOrderUtils.AutoAcceptOrder(); };
            mAutomaticOrderQueryIntervalTimer.Start();
        }

        //定时查询商品库版本
        void SyncProServison()
        {
            // Same pattern as AutomaticOrder: replaces any earlier timer and queries versions
            // passively every 120 s.
            mSyncPro?.Stop();
            mSyncPro = new Timer(120 * 1000);
            mSyncPro.Elapsed += (o, e) =>
            {
                QueryProAndPromotionVer(false);
            };
            mSyncPro.Start();

        }

        //查询当前商品库的版本号
        void QueryProAndPromotionVer(Boolean active = false)
        {
            // Offline mode skips both the exception order check and the version query.
            if (Global.sOfflineMode) return;
            //检查是否有异常未结账单，若有则尝试整合上传
            ExceptionOrdersUtils.CheckExceptionOrderDao();
            // Releases the previous query before starting a new one, so the field holds only the
            // latest.
            mQueryAndReportVerIdTask?.Release();
            mQueryAndReportVerIdTask = new QueryAndReportVerIdTask(active);
            mQueryAndReportVerIdTask.SetDoneAction(delegate (TaskResult<QueryVerIdResult> result)
            {
                if (isClosed) return;
                if (!result.IsSucceed) return;
                // `?.mLoading == false` holds only when a load task exists and is idle; with no
                // task the null compared to false fails.
                if (mTaskLoadProList?.mLoading == false)
                {
                    var data = result.Data;
                }
            });
            mQueryAndReportVerIdTask.ExecAsync();
        }

        protected override void AfterInit()
        {
            // The LED watcher registers only when a port is set; a port of "无" returns from
            // AfterInit, which also skips the low-stock query below.
            if (!TextUtils.isEmpty(GlobalSetting.Get().DeviceSetting.LedPort))
            {
                if (GlobalSetting.Get().DeviceSetting.LedPort.Equals("无")) return;
                LedUtils.Get().RegisterEventWatcher();
            }

            ParamsMap map = Map();
            map.Put("_page", "1");
            // Filter sent as JSON, one condition of field, operator and value:
            // [["status","=","低库存"]], first page only.
            var where = new List<List<string>> { new List<string> { "status", "=", "低库存" } };
            map.Put("_search", JsonUtils.ToJson(where));

            //查询低库存商品
            HttpRequester.Post<GetPssStockStockListResult>(ApiClient.GET_STOCK_WARN_LIST, map, success: data =>
            {
                // Results are ignored once the window has closed; a failed result is shown as a
                // global warning, and no handler is given for transport errors.
                if (isClosed) return;
                if (data.IsSucceed())
                {
                    List<Product> result = data.result.data;
                }
                else
                {
                    Toast.WaringGlobal(data.getErrMsg(), 2);
                }
            }, err: null);
        }

        /// <summary>
        /// 检查网络状态
        /// </summary>
        private void CheckNetworkStatus()
        {
            // The whole check runs on the UI thread because it updates tbNetworkStatus and may
            // open dialogs.
            RunOnUiThread(new Action(() =>
           {
               bool anyNetworkConnected = NetworkInterface.GetIsNetworkAvailable();
               NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

               if (anyNetworkConnected)
               {
                   // If no interface is operationally Up, the label is left as it was.
                   if (networkInterfaces.All(networkInterface => networkInterface.OperationalStatus != OperationalStatus.Up))
                       return;

                   tbNetworkStatus.Text = "联通";
                   tbNetworkStatus.Foreground = Brushes.LimeGreen;
                   // The switch prompt appears only in offline mode or once IsClickedChange is
                   // set; otherwise a connected state just updates the label.
                   if (!Global.sOfflineMode && !IsClickedChange) return;
                   // On confirm, saved shop id, staff number and password prefill a new login
                   // window, this window closes after 300 ms, and the login is fired after 1000
                   // ms.
                   AlertDialog("检测到当前网络状况正常，是否转换为正常登录？（当前为离线登录）", () =>
                  {
                      String shopId = Config.Get("SHOP_ID");
                      String staffNo = LocalData.Get("STAFF_NO");
                      String psw = LocalData.Get("PSW");
                      IsClickedChange = true;
                      PostDelay(Close, 300);
                      var loginWindow = new LoginWindow
                      {
                          etPsw = { Text = psw },
                          etShopId = { Text = shopId },
                          etStaffNo = { Text = staffNo }
                      };

                      // Scheduled before ShowDialog because ShowDialog blocks until the login
                      // window closes; the delayed call runs while the dialog is open.
                      PostDelay(() => { loginWindow.Login(); }, 1000);

                      loginWindow.ShowDialog();
                  });
               }
               else
               {
                   tbNetworkStatus.Text = "断网";
                   tbNetworkStatus.Foreground = Brushes.Red;
               }
           }));
        }


        /// <summary>
        /// 同步更新商品库
        /// </summary>
        private void ShowSyncProDialog()
        {
            // Three cases: offline mode refuses, a running load only shows a toast, and otherwise
            // a confirm dialog with the stored version ids starts an active, online,
            // progress-reporting load.
            if (Global.sOfflineMode)
            {
                AlertDialog("离线模式禁止更新商品库版本");
            }
            else if (mTaskLoadProList?.mLoading == true)
            {
                ToastWaring("正在加载商品..", 2);
            }
            else
            {
                String proVerId = LocalData.Get("PRO_VER_ID_TEMP", "");
                String promotionVerId = LocalData.Get("PROMOTION_VER_ID", "");
                string content = $"更新商品数据\r\n当前商品库版本:{proVerId}\r\n当前促销版本号:{promotionVerId}";
                AlertDialog(content, () => { LoadProList(true, true, true); });
            }
        }

        private void LoadProList(bool active = false, bool forceOnlineLoad = false, bool processCallback = true)
        {
            // Cancels any earlier load, so only the newest task reports progress and completion.
            mTaskLoadProList?.Cancel();
            mTaskLoadProList = new LoadProListTask().setIsActive(active).setForceOnlineLoad(forceOnlineLoad)
                .setProcessCallback(processCallback);
            mTaskLoadProList.SetProcessListener(OnLoadProProcess);
            mTaskLoadProList.SetDoneAction(res =>
            {
                // Completion after close is dropped so no controls are touched.
                if (isClosed) return;

                if (res.IsSucceed)
                {
                    OnLoadProSucceed(res.Data);
                    ToastSuccess("商品库更新成功");
                }
                else
                {
                    LogHelper.Error(res.Exception, "商品加载失败：" + res.ErrMsg);
                    ToastError(res.ErrMsg);
                    HintDialog($"商品库更新失败，请重试", true);
                }
            });

            // Enqueued, not pushed on a stack as the other tasks in this window are.
            TaskManager.Get().Enqueue(mTaskLoadProList);

        }

        private void OnLoadProSucceed(LoadProTaskResult result)
        {
            if (isClosed) return;
            tvProVerId.Text = "商品库版本：" + result.latest_pro_ver_id;
            tvUpdateTime.Visibility = Visibility.Visible;
            tvUpdateTime.Text = "最后修改:" + result.latest_update_time;

            // When the result reports is_incr_loaded, a further passive online load starts with
            // processCallback false; its completion comes back here, so the chain goes on while
            // results keep that flag set.
            if (!result.is_incr_loaded) return;
            LoadProList(false, true, false);
        }

        private void OnLoadProProcess(int cur, int total)
        {
            if (isClosed) return;
            RunOnUiThread(() =>
           {
               // The float cast avoids integer division; e.g. cur 37 of total 200 gives 0.185 ×
               // 100 = 18.5, truncated to 18%.
               int percent = (int)(((float)cur / total) * 100);
               tvProVerId.Text = "正在加载商品... " + percent + "%";
           });
        }



        /// <summary>
        /// 获取机器型号
        /// </summary>
        /// <returns></returns>
        private string GetMachineModel()
        {
            // Reads the model from WMI class Win32_ComputerSystem; with several instances the last
            // one wins and with none the result is an empty string.
            ManagementClass mc = new ManagementClass();
            string model = "";
            try
            {
                mc = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementObject mo in moc)
                {
                    model = mo["model"].ToString();
                }
            }
            catch (Exception)
            {
                // Any failure, including a missing model value, shows this fallback text instead.
                model = "未能成功加载型号";
            }

            return model;
        }

        private void RefreshTime()
        {
            // Only minutes are shown, which is why the clock timer ticks once a minute.
            tbShowTime.Text = DateUtils.FormatDate(DateTime.Now, "yyyy-MM-dd HH:mm");
        }

        private void ReleaseTimer()
        {
            // Stop, Close and null together, so a later ReleaseTimer or a new timer starts from a
            // clean field.
            mTimer?.Stop();
            mTimer?.Close();
            mTimer = null;
        }


        protected override bool OnClickCloseButton()
        {
            Close();
            return true;
        }

        private void ReplaceFragment(String tag, String info = "")
        {
            // Clears only if a page was shown; a null result for the new tag leaves the container
            // empty.
            if (mCurFragment != null)
                crlContainer.Children.Clear();
            mCurFragment = GetFragmentByTag(tag, info);
            if (mCurFragment != null)
                crlContainer.Children.Add(mCurFragment);
        }

        private UIElement GetFragmentByTag(String tag, String info = "")
        {
            // Set before the lookup, so functionName changes even when the tag has no page.
            functionName = tag;
            var fragment = mMapFragment.Get(tag);
            //收银、商品、设置页面复用已有的 Fragment
            if (fragment != null && functionName.EqualsAnyOne(new[] { "收银", "商品", "设置" }))
            {
                switch (fragment)
                {
                    case CashierFragment frg:
                        frg.IsFirstLoad = false;
                        frg.LoadSetting();
                        break;

                    case ProductMenuFragmentV2 pro:
                        pro.Loading();
                        break;

                    case SettingMenuFragment setting:
                        setting.ReplaceFragment(setting.NowTag);
                        break;

                    default:
                        break;
                }

                return fragment;
            }

            //其他 Fragment
            {
                // Every other tag gets a new instance on each call, replacing the cached one, so
                // the report page receives the info passed in; an unknown tag returns the cached
                // value or null.
                fragment = tag switch
                {
                    "收银" => new CashierFragment(delegate (String type, String orderNo)
                    {
                        // The cashier page's callback jumps to the report page for the given order
                        // and selects side menu index 2 to match.
                        lvSideMenuItem.SelectedIndex = 2;
                        ReplaceFragment("报表", orderNo);
                    }),
                    "商品" => new ProductMenuFragmentV2(),
                    "报表" => new ReportMenuFragmentV2(info),
                    "库存" => new StockMenuFragmentV2(),
                    "会员" => new MemberMenuFragment(),
                    "营销" => new MarketingMenuFrament(),
                    "外卖" => new TakeOutMenuFragment(),
                    "设置" => new SettingMenuFragment(delegate (bool b)
                {
                    // The settings page signals with true when the scale must be loaded again.
                    if (b) LoadScale();
                }),
                    "更多" => new MoreMenuFragment(),
                    _ => fragment,
                };

                if (fragment != null)
                    mMapFragment.Put(tag, fragment, KeyAlreadyExistAction.REPLACE);
            }

            return fragment;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Escape is neither routed nor passed to base.OnPreviewKeyDown here.
            if (e.Key == Key.Escape)
                return;
            // When an IME is composing, WPF reports ImeProcessed and the real key is in
            // ImeProcessedKey, so the second switch routes that key instead.
            if (e.Key != Key.ImeProcessed)
            {
                switch (functionName)
                {
                    case "收银":
                        // Each cast assumes mCurFragment is the page built for functionName, which
                        // GetFragmentByTag keeps in step.
                        CashierFragment cash = (CashierFragment)mCurFragment;
                        cash.OnPreviewKeyDown(e);
                        // The cashier page first sees the raw event; HandleKeyDown runs only if it
                        // left the key unhandled, and the key is then marked handled either way.
                        if (!e.Handled)
                            cash.HandleKeyDown(e.Key);
                        e.Handled = true;
                        break;

                    case "外卖":
                        // The takeout and settings pages get the whole event and decide Handled
                        // themselves.
                        TakeOutMenuFragment take = (TakeOutMenuFragment)mCurFragment;
                        take.HandleKeyDown(e);
                        break;

                    case "商品":
                        ProductMenuFragmentV2 product = (ProductMenuFragmentV2)mCurFragment;
                        product.HandleKeyDown(e.Key);
                        e.Handled = true;
                        break;

                    case "会员":
                        MemberMenuFragment membe = (MemberMenuFragment)mCurFragment;
                        membe.HandleKeyDown(e.Key);
                        e.Handled = true;
                        break;

                    case "报表":
                        ReportMenuFragmentV2 report = (ReportMenuFragmentV2)mCurFragment;
                        report.HandleKeyDown(e.Key);
                        e.Handled = true;
                        break;

                    case "库存":
                        StockMenuFragmentV2 stock = (StockMenuFragmentV2)mCurFragment;
                        stock.HandleKeyDown(e.Key);
                        e.Handled = true;
                        break;

                    case "设置":
                        SettingMenuFragment frg = (SettingMenuFragment)mCurFragment;
                        frg.OnPreviewKeyDown(e);
                        break;

                    default:
                        break;
                }
            }
            else
            {
                // The "会员" and "外卖" pages are not in this switch, so they receive no IME keys.
                switch (functionName)
                {
                    case "收银":
                        CashierFragment frag = (CashierFragment)mCurFragment;
                        frag.HandleKeyDown(e.ImeProcessedKey);
                        e.Handled = true;
                        break;

                    case "商品":
                        ProductMenuFragmentV2 pro = (ProductMenuFragmentV2)mCurFragment;
                        pro.HandleKeyDown(e.ImeProcessedKey);
                        e.Handled = true;
                        break;

                    case "报表":
                        ReportMenuFragmentV2 report = (ReportMenuFragmentV2)mCurFragment;
                        report.HandleKeyDown(e.ImeProcessedKey);
                        e.Handled = true;
                        break;

                    case "库存":
                        StockMenuFragmentV2 stock = (StockMenuFragmentV2)mCurFragment;
                        stock.HandleKeyDown(e.ImeProcessedKey);
                        e.Handled = true;
                        break;

                    case "设置":
                        SettingMenuFragment frg = (SettingMenuFragment)mCurFragment;
                        frg.OnPreviewKeyDown(e);
                        break;
                }
            }

            // Reached for every key except Escape, after the page has seen it.
            base.OnPreviewKeyDown(e);
        }

        public void OnOpen()
        {
        }

        public void OnMessage(string msg)
        {
            // The push is nested: the outer message's msg member is itself parsed again as
            // PushData.
            WebSocketDataModel newMsg = JsonUtils.FromJson<WebSocketDataModel>(msg);
            if (newMsg?.msg == null) return;
            PushData data = JsonUtils.FromJson<PushData>(newMsg.msg.ToString(), true);
            if (data == null) return;
            switch (data.type)
            {
                case "proEditNotify":
                case "promotionActivity":
                case "proMultiBarCodeNotify":
                    // Product, promotion and barcode edits start an active version query;
                    // "fullUpdate" starts an active online product reload.
                    QueryProAndPromotionVer(true);
                    break;
                case "fullUpdate":
                    LoadProList(true, true);
                    break;

                case "FetchOpLog":
                    OpDetailUtils.Get().AddCommitTask(data.date);
                    break;
                case "ForceUserLogout":
                    // 通知该设备登出
                    forceLogoutFlag = true;
                    // Flag and title are stored first so that OnActivated can perform the logout
                    // later if the window is not active now.
                    forceLogoutMsg = data.title;
                    RunOnUiThread(() =>
                    {
                        if (IsActive)
                            ForceLogout();
                    });
                    break;
                case "delivery":
                    // Each delivery push asks for order acceptance with its own channel code.
                    WaitDealOrderUtils.AutoAcceptOrder("外送订单", "ws");
                    break;
                case "delivery_mt":
                    WaitDealOrderUtils.AutoAcceptOrder("外送订单", "mt");
                    break;
                case "delivery_elm":
                    WaitDealOrderUtils.AutoAcceptOrder("外送订单", "elm");
                    break;
                case "delivery_mall":
                    // Mall pushes are titled "线上商城订单" unless the push's own title is "店内订单通知",
                    // which is then used.
                    var progressTitle = !data.title.Equals("店内订单通知") ? "线上商城订单" : data?.title;
                    WaitDealOrderUtils.AutoAcceptOrder(progressTitle, "", data.msgid);
                    break;
                case "dinner"://新零售需求加的店内订单通知，自动接单
                    WaitDealOrderUtils.AutoAcceptOrder("店内订单", "", "");
                    break;
            }
        }

        private void ForceLogout()
        {
            // Falls back to a default reason when the push had no title, then appends the logout
            // notice.
            string content = forceLogoutMsg ?? "员工异地登录";
            content += "，当前账号即将登出";
            // Cleared before the dialog so that a later activation does not log out again.
            forceLogoutFlag = false;
            LogHelper.Info("设备异地登录，当前账号登出");
            HintDialog(content, true);
            IsEnabled = false; //禁止点击窗口
            // The window is disabled so nothing can be clicked while the app restarts.
            App.Restart();
        }

        public void OnError(Exception exception)
        {
        }

        public void OnClose()
        {
        }

        protected override void OnClosed(EventArgs e)
        {
            bool requestCloseNow = false;
            // The stored tag is a JSON string compared with today's short date text.
            var finishTag = JsonUtils.FromJson<String>(LocalData.Get("IS_LOADING_ALLPRO", "")) ?? "";
            var nowDateTag = DateTime.Now.ToShortDateString();
            // If the tag is missing or not today's date, the running load is left alone and, when
            // a load task exists, today's date is stored; the load is cancelled only when the tag
            // already equals today.
            if (finishTag.IsEmpty() || !finishTag.Equals(nowDateTag))
            {
                requestCloseNow = true;
                if (mTaskLoadProList != null)
                    LocalData.PutObj("IS_LOADING_ALLPRO", nowDateTag);
            }

            if (!requestCloseNow)
                mTaskLoadProList?.Cancel();
            mTimer?.Stop();
            mSyncPro?.Stop();
            mAutomaticOrderQueryIntervalTimer?.Stop();
            // Unregisters all websocket watchers and disconnects, so no pushes reach the closed
            // window.
            WebSocketManager.Get().UnRegisterAll();
            WebSocketManager.Get().Disconnect();
            ViceScreenManager.Release();
            // A failure to unregister the scale is logged and does not stop the rest of the
            // cleanup.
            try
            {
                ScaleManager.Get().UnregisterWatcher(this, false);
            }
            catch (Exception exception)
            {
                LogHelper.Error(exception, "关闭称服务失败");
            }

            OrderEventBus.Get().Clear();
            OpEventBus.Get().Clear();

            // Runs last, after timers, watchers and event buses are released.
            base.OnClosed(e);
        }


        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Growl notifications show in this window's GrowlPanel only while it is active;
            // OnDeactivated detaches them.
            Growl.SetGrowlParent(GrowlPanel, true);
            // A forced logout pushed while the window was inactive is carried out now.
            if (forceLogoutFlag) ForceLogout();
            // Re-syncs the receipt icons with the setting each time the window is activated.
            if (GlobalSetting.Get().DeviceSetting.OrderFinishIsPrintReceive)
            {
                imgNotPrintReceipt.Visibility = Visibility.Hidden;
                imgPrintReceipt.Visibility = Visibility.Visible;
            }
            else
            {
                imgNotPrintReceipt.Visibility = Visibility.Visible;
                imgPrintReceipt.Visibility = Visibility.Hidden;
            }
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            Growl.SetGrowlParent(GrowlPanel, false);
        }


        private void OnClickSelectMenu(object sender, MouseButtonEventArgs e)
        {
            // Finds the ListBoxItem that contains the clicked element; a click outside any item
            // returns without marking the event handled.
            var listBoxItem =
                ItemsControl.ContainerFromElement(lvSideMenuItem, e.OriginalSource as DependencyObject) as
                    ListBoxItem;
            if (listBoxItem == null) return;

            if (listBoxItem.DataContext is SideMenuDataSoure data)
                ReplaceFragment(data.name);
            e.Handled = true;
        }

        //前端秤获得重量的类型方法
        public void OnGet(float gWeight)
        {
            // Weights are moved to the UI thread, and only the cashier, product and settings pages
            // receive them; other pages ignore them.
            RunOnUiThread(() =>
           {
               switch (functionName)
               {
                   case "收银":
                       CashierFragment frag = (CashierFragment)mCurFragment;
                       frag.OnGet(gWeight);
                       break;
                   case "商品":
                       ProductMenuFragmentV2 pro = (ProductMenuFragmentV2)mCurFragment;
                       pro.OnGet(gWeight);
                       break;
                   case "设置":
                       SettingMenuFragment frg = (SettingMenuFragment)mCurFragment;
                       frg.OnGet(gWeight);
                       break;
               }
           });
        }

        //前端秤稳定重量的类型方法
        public void OnKeep(float weight)
        {
            // Stable weights go only to the cashier page, called directly on the calling thread.
            if (!functionName.Equals("收银"))
                return;
            CashierFragment frag = (CashierFragment)mCurFragment;
            frag.OnKeep(weight);
        }

        //不稳定的方法
        public void OnFloating()
        {
            // Like OnKeep: only the cashier page is told the weight is unstable, with no thread
            // switch.
            if (!functionName.Equals("收银"))
                return;
            CashierFragment frag = (CashierFragment)mCurFragment;
            frag.OnFloating();
        }


        private void UIElement_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            WindowState = WindowState.Minimized;
            e.Handled = true;
        }


        private void OnClicKForExitSystem(object sender, MouseButtonEventArgs e)
        {
            DirectExit();
            e.Handled = true;
        }

        protected override bool OnEscKeyDown()
        {
            // Returns true even when Exit does nothing.
            Exit();
            return true;
        }

        private void Exit()
        {
            // Escape offers to exit only from the cashier page.
            if (!functionName.Equals("收银"))
                return;
            DirectExit();
        }

        private void DirectExit()
        {
            // On confirm, an online session posts the logout without waiting or handling the
            // reply, then the window closes.
            AlertDialog("确定退出程序码?", () =>
            {
                if (!Global.sOfflineMode)
                    HttpRequester.Post<BaseResult>(ApiClient.LOGOUT_DIRECT, null, success: null, err: null);
                Close();
            });
        }
    }
}
