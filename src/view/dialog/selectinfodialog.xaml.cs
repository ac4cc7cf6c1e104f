/*
 * Presents a searchable single-choice list whose content depends on the type string passed to the
 * constructor: units, a fixed unit list, suppliers, categories or non-standard categories.
 * InitData and InitView prepare empty lists, the handlers and the title. AfterInit then fills the
 * matching ListBox, using an HTTP request for units, suppliers and categories, and fixed or
 * locally stored data for the other two types. Typing in the search box filters the loaded list by
 * name, and the confirm button passes the selected item to the callback registered for that type
 * and then closes the dialog. Each type has its own ListBox, which becomes visible only when its
 * data arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.module.product.model;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;
using Cate = lorverel.module.product.model.Cate;

namespace lorverel.view.dialog
{
    /// <summary>
    /// SelectInfoDialog.xaml 的交互逻辑
    /// </summary>
    public partial class SelectInfoDialog : BaseDialog
    {
        /// <summary>
        /// Each type invokes only its own callback, so the caller must set the one that matches
        /// Type.
        /// </summary>
        public Action<string> UnitAction;//数据传递 回调接口

        public Action<Cate> CateAction;//数据传递 回调接口

        public Action<SupplierInfo> SupplierAction;//数据传递 回调接口

        public Action<NonstCate> NonstCateAction;//数据传递 回调接口

        //单位 分类 供应商 非标分类
        public string Type;

        // 分类
        public List<Cate> CateList;

        // 非标分类
        public List<NonstCate> NonstCateList;

        //选中的分类
        public Cate ProCate;
        
        /// <summary>
        /// Set by OnEnter for the 非标分类 type just before NonstCateAction is called; ProCate,
        /// ProSupplier and ProUnit are filled the same way for their own types.
        /// </summary>
        public NonstCate ProNonstCate;

        // 供应商
        public List<SupplierInfo> SupplierList;

        //选中的供应商
        public SupplierInfo ProSupplier;

        // 单位
        public List<ProUnit> UnitList;

        //选中的单位
        public ProUnit ProUnit;

        /// <summary>
        /// The type argument selects both the dialog title and the list that is loaded; a value
        /// that matches no switch case leaves every list hidden, and confirm then does nothing.
        /// </summary>
        public SelectInfoDialog(string type, System.Windows.Window owner = null) : base(owner)
        {
            Type = type;
            InitializeComponent();
        }

        protected override void InitData()
        {
            UnitList = new List<ProUnit>();
            CateList = new List<Cate>();
            SupplierList = new List<SupplierInfo>();

            enableHotKeyFuse = false;
        }

        protected override void InitView()
        {
            // Filtering runs on every text change rather than on confirm.
            tbSearch.TextChanged += (object sender, TextChangedEventArgs args) => {
                string keyword = tbSearch.Text;
                QueryByKeyword(keyword);
                args.Handled = true;
            };

            btEnter.Click += (object sender, System.Windows.RoutedEventArgs args) => {
                OnEnter();
                args.Handled = true;
            };

            ViewOnClick.OnClickDown(tbClose, (object sender, MouseButtonEventArgs args) => {
                Close();
                args.Handled = true;
            });

            // The type string itself is shown as the dialog title.
            tbTitle.Text = Type;
        }

        /// <summary>
        /// Every request posts the current shop id, and each callback checks isClosed first, so a
        /// reply that arrives after the dialog has closed does nothing.
        /// </summary>
        protected override void AfterInit()
        {
            string shopId = ShopConfigUtils.Get().GetShop().id;
            ParamsMap p = new ParamsMap().Put("shop_id", shopId);
            // 单位
            switch (Type)
            {
                case "单位":
                    HttpRequester.Post<GetProUnitResult>(ApiClient.GET_PRODUCT_UNITLIST, p,
                        (GetProUnitResult data) => {
                            if (isClosed) return;//窗口关闭后 请求回调

                            if (data.IsSucceed()) {
                                lvProUnitList.Visibility = System.Windows.Visibility.Visible;
                                // The loaded list replaces UnitList so that later searches filter
                                // the server data; on failure the list stays hidden and the error
                                // text is shown.
                                UnitList = data.result.data;
                                lvProUnitList.ItemsSource= UnitList;

                                IsSelectIndex(lvProUnitList);

                            } else {
                                ToastWaring(data.getErrMsg(), 2);
                            }

                        },
                        (string msg)=> {
                            if (isClosed) return;//窗口关闭后 请求回调

                            ToastWaring(msg, 2);
                        });
                    break;
                // This variant uses a fixed in-code unit list and sends no request, so its list
                // and first-row selection are ready at once.
                case "单位V2":
                    UnitList = new List<ProUnit>
                    {
                        new ProUnit(){name = "斤"},
                        new ProUnit(){name = "公斤"},
                        new ProUnit(){name = "g"},
                        new ProUnit(){name = "kg"},
                        new ProUnit(){name = "克"},
                        new ProUnit(){name = "千克"}
                    };

                    lvProUnitList.Visibility = System.Windows.Visibility.Visible;
                    lvProUnitList.ItemsSource = UnitList;

                    IsSelectIndex(lvProUnitList);
                    break;
                // The supplier reply carries the list directly in result, whereas the unit reply
                // nests it under result.data.
                case "供应商":
                    HttpRequester.Post<GetSupplierResult>(ApiClient.GET_ALL_SUPPLIER, p,
                        (GetSupplierResult data) => {
                            if (isClosed) return;//窗口关闭后 请求回调

                            if (data.IsSucceed()) {
                                lvProSupplierList.Visibility = System.Windows.Visibility.Visible;
                                SupplierList = data.result;
                                lvProSupplierList.ItemsSource = SupplierList;

                                IsSelectIndex(lvProSupplierList);

                            } else {
                                ToastWaring(data.getErrMsg(), 2);
                            }

                        },
                        (string msg)=> {
                            if (isClosed) return;//窗口关闭后 请求回调

                            ToastWaring(msg, 2);
                        });
                    break;
                case "分类":
                    HttpRequester.Post<GetProCateResult>(ApiClient.GET_ALL_CATE, p,
                        (GetProCateResult data) => {
                            if (isClosed) return;//窗口关闭后 请求回调

                            if (data.IsSucceed()) {
                                lvProClassList.Visibility = System.Windows.Visibility.Visible;
                                CateList = data.result;
                                lvProClassList.ItemsSource= CateList;
                                
                                IsSelectIndex(lvProClassList);

                            } else {
                                ToastWaring(data.getErrMsg(), 2);
                            }

                        },
                        (string msg)=> {
                            if (isClosed) return;//窗口关闭后 请求回调

                            ToastWaring(msg, 2);
                        });
                    break;
                case "非标分类":
                    lvNonSampleCate.Visibility = System.Windows.Visibility.Visible;
                    // Two entries are put in front of the stored non-standard category list.
                    // Inserting 未分组 and then 常用 at index 0 leaves 常用 (id -1) first and 未分组 (id 0)
                    // second, ahead of the stored entries.
                    NonstCateList = LocalData.Get<List<NonstCate>>("NOT_CODE_CATE_LIST");
                    NonstCateList.Insert(0,new NonstCate() {name = "未分组",id = "0"});
                    NonstCateList.Insert(0,new NonstCate() {name = "常用",id = "-1"});
                    lvNonSampleCate.ItemsSource= NonstCateList;
                    IsSelectIndex(lvNonSampleCate);
                    break;
            }
        }

        /// <summary>
        /// Confirm shows a warning when nothing is selected and returns silently when the selection
        /// is not of the expected type. Otherwise it records the choice, calls that type's callback
        /// and closes; unlike the other dialogs here, the callback runs before Close.
        /// </summary>
        private void OnEnter()
        {
            
            switch (Type)
            {
                // Both unit types share one ListBox and one callback, which receives only the unit
                // name rather than the ProUnit.
                case "单位":
                case "单位V2":
                    object unitSelectedItem = lvProUnitList.SelectedItem;
                    if (unitSelectedItem == null)
                    {
                        ToastWaring("请先选择单位", 2);
                        return;
                    }

                    if (!(unitSelectedItem is ProUnit proUnit))
                    {
                        return;
                    }

                    ProUnit = proUnit;

                    UnitAction(ProUnit.name);
                    Close();
                    break;
                case "供应商":
                    object supplierSelectedItem = lvProSupplierList.SelectedItem;
                    if (supplierSelectedItem == null)
                    {
                        ToastWaring("请先选择供应商", 2);
                        return;
                    }

                    if (!(supplierSelectedItem is SupplierInfo supplierInfo))
                    {
                        return;
                    }

                    ProSupplier = supplierInfo;
                    SupplierAction(ProSupplier);
                    Close();
                    break;
                case "分类":
                    object cateSelectedItem = lvProClassList.SelectedItem;
                    if (cateSelectedItem == null)
                    {
                        ToastWaring("请先选择分类", 2);
                        return;
                    }

                    if (!(cateSelectedItem is Cate cate))
                    {
                        return;
                    }

                    ProCate = cate;
                    CateAction(ProCate);
                    Close();
                    break;
                case "非标分类":
                    object nonstCate = lvNonSampleCate.SelectedItem;
                    if (nonstCate == null)
                    {
                        ToastWaring("请先选择分类", 2);
                        return;
                    }

                    if (!(nonstCate is NonstCate cate1))
                    {
                        return;
                    }

                    ProNonstCate = cate1;
                    NonstCateAction(ProNonstCate);
                    Close();
                    break;
            }


        }

        /// <summary>
        /// An empty keyword restores the full list and leaves the selection alone. Any other
        /// keyword builds a new filtered list with a case-sensitive substring match on the name
        /// (category_name for 分类) and selects its first row. For example, 克 against the fixed unit
        /// list keeps 克 and 千克.
        /// </summary>
        private void QueryByKeyword(string keyword)
        {
            switch (Type)
            {
                case "单位":
                case "单位V2":
                    if (keyword.IsEmpty())
                    {
                        lvProUnitList.ItemsSource = UnitList;
                        return;
                    }
                    // The filtered result is a new list, so UnitList itself keeps every loaded
                    // unit for later searches.
                    List<ProUnit> queryProUnit = UnitList.Where(p => p.name.Contains(keyword)).ToList();
                    lvProUnitList.ItemsSource = queryProUnit;
                    IsSelectIndex(lvProUnitList);
                    break;
                case "供应商":
                    if (keyword.IsEmpty())
                    {
                        lvProSupplierList.ItemsSource = SupplierList;
                        return;
                    }

                    List<SupplierInfo> querysupplierList = SupplierList.Where(p => p.name.Contains(keyword)).ToList();
                    lvProSupplierList.ItemsSource = querysupplierList;
                    IsSelectIndex(lvProSupplierList);
                    break;
                case "分类":
                    if (keyword.IsEmpty())
                    {
                        lvProClassList.ItemsSource= CateList;
                        return;
                    }

                    List<Cate> queryCateList = CateList.Where(p => p.category_name.Contains(keyword)).ToList();
                    lvProClassList.ItemsSource = queryCateList;
                    IsSelectIndex(lvProClassList);
                    break;
                case "非标分类":
                    if (keyword.IsEmpty())
                    {
                        lvNonSampleCate.ItemsSource= NonstCateList;
                        return;
                    }
                    List<NonstCate> queryNonstCateList = NonstCateList.Where(p => p.name.Contains(keyword)).ToList();
                    lvNonSampleCate.ItemsSource = queryNonstCateList;
                    IsSelectIndex(lvNonSampleCate);
                    break;
            }
        }

        /// <summary>
        /// Focuses the list and selects its first row, so confirm has a default choice; an empty
        /// list is left unfocused and unselected.
        /// </summary>
        public void IsSelectIndex(ListBox listBox)
        {
            if (!listBox.HasItems)
            {
                return;
            }
            listBox.Focus(); //获取焦点
            listBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Registers the callback used by both unit types; each of these setters simply replaces
        /// any earlier callback of its kind.
        /// </summary>
        public void SetUnitLisenter(Action<string> action)
        {
            UnitAction = action;
        }

        public void SetCateLisenter(Action<Cate> action)
        {
            CateAction = action;
        }

        public void SetSupplierLisenter(Action<SupplierInfo> action)
        {
            SupplierAction = action;
        }

        public void SetNonstCateLisenter(Action<NonstCate> action)
        {
            NonstCateAction = action;
        }
    }
}
