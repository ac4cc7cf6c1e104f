/*
 * Shows non-barcode products in a WPF control: a left list of categories and a right list of
 * products, paged by a fixed page size, with a search box, an on-screen keyboard and dialogs for
 * creating products and managing categories. InitData builds the category list and InitView wires
 * every handler and shows the first page of category "-1". Category clicks, the page buttons and
 * the page-number calculator all rebuild the page through GetProListByCateId, GetPageProList and
 * ReplaceProductList, sharing mCateId, NewCatePage and NewCateMaxPage. Search filters a product
 * snapshot taken at construction and swaps the list's source directly. Chosen products and
 * keyboard actions go out through callbacks set with SetListerent and SetOperaListerent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.module.product;
using lorverel.module.product.model;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.view.control.keyboard;
using lorverel.view.dialog;
using lorverel.view.window;
using lorverel.util;
namespace lorverel.view.control.menumain.mainwindow
{
    /// <summary>
    /// ProductCateInfoFragment.xaml 的交互逻辑
    /// </summary>
    public partial class ProductCateInfoFragment : BaseUserControl,IKeyboardEventListener
    {
        /// <summary>
        /// Total pages of the current category; every path that sets it clamps it to at least 1, so
        /// an empty category still shows one page.
        /// </summary>
        private int NewCateMaxPage = 0;
        /// <summary>
        /// Page on view, counted from 1, shown in tbNowPage.
        /// </summary>
        private int NewCatePage = 0;
        /// <summary>
        /// Items bound to the left category list: the two fixed entries followed by the stored
        /// categories.
        /// </summary>
        private List<NonstCate> _proGeneralitiesList;

        //对键盘点击的处理
        private bool IsFirstInput = true;
        /// <summary>
        /// Overwritten in InitData: 30 items per page in fresh mode, 20 otherwise.
        /// </summary>
        private int PageSize = 20;
        /*是否刷新当前页数*/
        private bool IsRefreshNowPage = true;
        /// <summary>
        /// Last list fetched from ProPool by GetProListByCateId.
        /// </summary>
        private List<NoCodePro> _listByCateId;
        /// <summary>
        /// Snapshot of all products read once in the constructor; SearchProducts filters this list
        /// and LoadNocodeProList does not reload it.
        /// </summary>
        private List<NoCodePro> allNoCodePros;

        /// <summary>
        /// Single list object that ReplaceProductList clears and refills for every page shown.
        /// </summary>
        private List<NoCodePro> mListProduct = null;
        /// <summary>
        /// Category whose products are paged; starts as "-1" and changes only in ClickCate.
        /// </summary>
        private string mCateId;
        private bool IsFreshVersions;

        public ProductCateInfoFragment()
        {
            // Loading reads the fresh-mode flag from the device settings; the search-only flag
            // comes from the cashier settings.
            Loading();
            FreshVersionsOnlySearch = GlobalSetting.Get().CashierSetting.FreshVersionsOnlySearch;
            allNoCodePros = ProPool.Get().GetAllNoCodePros();
            InitializeComponent();
            
        }

        public void Loading()
        {
            IsFreshVersions = GlobalSetting.Get().DeviceSetting.IsFreshVersions;
        }

        protected override void InitData()
        {
            // With 45 products, 20 per page gives 3 pages and 30 per page gives 2.
            PageSize = IsFreshVersions ? 30 : 20;
            
            _proGeneralitiesList?.Clear();
            // The fixed "常用" ("-1") and "未分组" ("0") entries come first, so index 0 is "-1",
            // matching the selection and mCateId set in InitView.
            _proGeneralitiesList = new List<NonstCate>() { new NonstCate() { name = "常用",id = "-1"}, new NonstCate() { name = "未分组", id = "0" } };
            List<NonstCate> _cateListByNet = LocalData.Get<List<NonstCate>>("NOT_CODE_CATE_LIST");
            _proGeneralitiesList.AddRange(_cateListByNet);
        }

        protected override void InitView()
        {
            crlKeyboard.SetListener(this);
            // First screen shows category "-1", the same group the selected first entry stands
            // for.
            List<NoCodePro> datasource = ProPool.Get().GetProListByGroupId("-1") ;
            mCateId = "-1";
            // Shows at most PageSize items; a shorter list is shown whole.
            lbProductList.ItemsSource = datasource.Count > PageSize ? datasource.GetRange(0, PageSize) : datasource;//右边产品
            NewCatePage = 1;
            // 45 items at 20 per page: 45 / 20 = 2.25, rounded up to 3; zero items give 0, which
            // the next line raises to 1.
            NewCateMaxPage = (int)Math.Ceiling((double)datasource.Count / PageSize);
            if (NewCateMaxPage < 1) NewCateMaxPage = 1;
            tbTotalPage.Text = NewCateMaxPage.ToString();
            lvCateList.ItemsSource = _proGeneralitiesList;//左边分类
            lvCateList.SelectedIndex = 0;
            // Confirms the typed page number the same way the calculator's confirm key does.
            rbEnterNewPage.Click += (sender, args) =>
            {
                OnClickConfirm();
                args.Handled = true;
            };

            //点击上一页
            bdPreviousPage.OnClickDown( (sender, args) =>
            {
                LastPage();
                args.Handled = true;
            });

            //点击下一页
            bdNextPage.OnClickDown( (sender, args) =>
            {
                NextPage();
                args.Handled = true;
            });

            //新建非标产品
            tbCreatNotSamplePro.OnClickDown( (sender, args) =>
            {
                // Creating a product needs the local staff permission; without it a two-argument
                // warning toast is shown instead.
                if (ShopConfigUtils.Get().GetStaffAuth(@global.Constant.AUTH_CREAT_PRODUCT))//检查本地员工权限
                {
                    CreatNotSampleProDialog();
                }
                else
                {
                    Toast.WaringGlobal("没有新增商品的权限", 2);
                }
                args.Handled = true;
            });

            //管理非标产品
            spManageGroup.PreviewMouseLeftButtonUp += (sender, args) =>
            {
                ManageGroupDialog();
                args.Handled = true;

            };

            // If the calculator closes without a confirmed jump, the page box goes back to the
            // current page so an unconfirmed number is not left showing.
            popCalculator.Closed += (sender, args) =>
            {
                if (IsRefreshNowPage)
                {
                    tbNowPage.Text = NewCatePage.ToString();
                }
            };
            bdShowKeyBoard.OnClickDown( (sender, args) =>
            {
                // In fresh mode the full keyboard is shown; with search-only also set, typing
                // searches live through SearchTextChange, otherwise the "键盘" action goes to the
                // owner.
                if(IsFreshVersions) FullKeyboard.Visibility = Visibility.Visible; 
                if (IsFreshVersions && FreshVersionsOnlySearch)
                {
                    crlSearch.TextChanged += SearchTextChange;
                }
                else
                {
                    OperaAction?.Invoke("键盘");
                }
                args.Handled = true;
            });

            bdSearch.OnClickDown((sender, args) =>
            {
                OperaAction?.Invoke("搜索");
                args.Handled = true;
            });
            
           // Keeps the full keyboard as wide as its parent panel whenever that panel is resized.
           var fatherEle =  FullKeyboard.Parent;
           if (fatherEle is Panel panel)
           {
               panel.SizeChanged +=(sender, args) =>
               {
                  var size = args.NewSize;
                  FullKeyboard.Width = size.Width;
               };
           }
           // Handles function keys of the full keyboard; the keys that switch letters and digits
           // need no work here, and focus returns to the product list after every key.
           FullKeyboard.ActionFun = s =>
           {
               switch (s)
               {
                   case "字母":
                   case "数字":
                   case "123":
                   case "数":
                       break;
                   case "退格":
                   case "退":
                       // In search-only mode backspace is applied locally to the search box;
                       // otherwise the owner gets "退格" and does it.
                       if (!FreshVersionsOnlySearch)
                       {
                           OperaAction?.Invoke("退格");
                       }
                       else
                       {
                           BackSpace();
                       }
                       break;
                   // Confirm key triggers the owner's search action, not the local SearchProducts.
                   case "确定":
                       OperaAction?.Invoke("搜索");
                       break;
                   case "清空":
                   case "清":
                       crlSearch?.Clear();
                       break;
                   case "关闭":
                   case "关":
                       // Closing hides the keyboard; in search-only mode it also detaches live
                       // search, otherwise the owner is told "关闭".
                       FullKeyboard.Visibility = Visibility.Collapsed;
                       if (!FreshVersionsOnlySearch)
                       {
                           OperaAction?.Invoke("关闭");
                       }
                       else
                       {
                           crlSearch.TextChanged -= SearchTextChange;

                       }
                       break;
               }
               lbProductList.Focus();
           };
           // Appends typed characters to the search box and puts the caret at the end so the next
           // character follows them.
           FullKeyboard.ActionInput = (s) =>
           {
               crlSearch.AppendText(s);
               crlSearch.ScrollToEnd();
               crlSearch.SelectionStart = crlSearch.Text.Length;
               crlSearch.Focus();
           };
        }

        private void BackSpace()
        {
            if (crlSearch == null)  return;
            string text = crlSearch.Text;
            int length = text.Length;
            // Empty text is left alone, one character clears the box, longer text loses its last
            // character: "abc" becomes "ab".
            switch (length)
            {
                case 0:
                    break;
                case <= 1  and > 0:
                    crlSearch.Clear();
                    break;
                default:
                    crlSearch.Text = text.Substring(0, length - 1);
                    break;
            }

            // Caret is moved to the end after the edit so further input continues there.
            crlSearch.ScrollToEnd();
            crlSearch.SelectionStart = crlSearch.Text.Length;
        }
        private void SearchTextChange(object sender, TextChangedEventArgs e)
        {
            // Runs a fresh search for every change of the search text while live search is
            // attached.
            SearchProducts();
        }

        /**
         * 新建非标商品
         */
        private void CreatNotSampleProDialog()
        {
            // The dialog reports "更新" or "更新并新建"; the second reopens this dialog so another
            // product can be created straight away.
            CreatProductWindow window = new CreatProductWindow(s =>{ 
                if (s.IsEmpty())    return;
                switch (s)
                {
                    case "更新":
                        break;
                    case "更新并新建":
                        CreatNotSampleProDialog();
                        break;
                }
            }, "非标");
            window.ShowDialog();
        }

        /**
         * 管理商品分类
         */
        private void ManageGroupDialog()
        {
            MultifunctionDialog dialog = new MultifunctionDialog("https://iot.example/#/productGroup?H5Types=1", s =>
            {
                // Only the "更新" result reloads products and categories; any other result leaves
                // the view as it is.
                if (StringExtensions.NotEmpty(s) && s.Equals("更新"))
                {
                    LoadNocodeProList();
                }
            });
            dialog.ShowDialog();
        }

        /*点击分类刷新产品*/
        private List<NoCodePro> GetProListByCateId(string cateId)
        {
            // An empty category id yields an empty list without calling ProPool.
            if (cateId.IsEmpty())   return new List<NoCodePro>();
            
            _listByCateId = ProPool.Get().GetProListByGroupId(cateId);
            return _listByCateId;
        }

        private void TbNowPage_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Opens the number pad; the first digit typed will replace the shown page number.
            popCalculator.IsOpen = true;
            IsRefreshNowPage = IsFirstInput = true;
            e.Handled = true;
        }

       
        //获取搜索框
        public TextBox GetSearchTextBox()
        {
            // Gives the owner direct access to the search box.
            return crlSearch;
        }

        //设置产品点击事件，把产品返回给MainWindow
        private Action<NoCodePro> OkAction;
        private Action<string> OperaAction;
        private bool FreshVersionsOnlySearch;

        /// <summary>
        /// Stores the callback that receives a product when the user taps or clicks it.
        /// </summary>
        public void SetListerent(Action<NoCodePro> action)
        {
            OkAction = action;
        }

        /// <summary>
        /// Stores the callback that receives action names such as "键盘", "搜索", "退格" and "关闭".
        /// </summary>
        public void SetOperaListerent(Action<string> action)
        {
            OperaAction = action;
        }

        /// <summary>
        /// Digits from the on-screen number pad edit the page box, not the search box.
        /// </summary>
        public void OnClickNum(string num)
        {
            Append(num);
        }

        //输入数字
        private void Append(string num)
        {
            // First digit after the pad opens overwrites the box; later digits are appended, so
            // typing 1 then 2 over "3" gives "12".
            if (IsFirstInput)
            {
                IsFirstInput = false;
                tbNowPage.Text = num;
            }
            else
            {
                tbNowPage.AppendText(num);
            }
        }

        /// <summary>
        /// The page number has no fraction part, so the dot key does nothing.
        /// </summary>
        public void OnClickDot()
        {

        }

        //退格
        public void OnClickBackspace()
        {
            // Removes the last digit of the page box; an empty box stays empty.
            string text = tbNowPage.Text;
            int length = text.Length;
            if (length > 0)
                tbNowPage.Text = text.Substring(0, length - 1);
        }

        public void OnClickFunctionButton()
        {
            
        }

        //确定的时候刷新产品
        public void OnClickConfirm()
        {
            string text = tbNowPage.Text;
            // A number out of range, from 1 to NewCateMaxPage, only restores the current page in
            // the box; with 3 pages, entering 5 or 0 keeps the current page.
            int inputPage = DecimalUtils.ParseInt(text);
            if (inputPage <= 0 || inputPage > NewCateMaxPage)
            {
                tbNowPage.Text = NewCatePage.ToString();
            }
            else
            {
                NewCatePage = inputPage;
                // The category list is fetched again from ProPool and sliced for the chosen page.
                List<NoCodePro> pageProList = GetPageProList(GetProListByCateId(mCateId), NewCatePage);
                ReplaceProductList(pageProList);
                popCalculator.IsOpen = false;
                // Cleared so the Closed handler does not overwrite the number just confirmed.
                IsRefreshNowPage = false;
            }

        }

        private void LastPage()
        {
            // Does nothing on page 1; otherwise shows the page before and reloads its products.
            if (NewCatePage > 1)
            {
                NewCatePage--;
                if (NewCatePage + 1 > NewCateMaxPage) NewCatePage = NewCateMaxPage;
                tbNowPage.Text = NewCatePage.ToString();
                List<NoCodePro> pageProList = GetPageProList(GetProListByCateId(mCateId), NewCatePage);
                ReplaceProductList(pageProList);
            }
        }

        private void NextPage()
        {
            // Does nothing on the last page; otherwise shows the next page and reloads its
            // products.
            if (NewCatePage < NewCateMaxPage) { 
                NewCatePage++;
                if (NewCatePage + 1 > NewCateMaxPage) NewCatePage = NewCateMaxPage;
                tbNowPage.Text = NewCatePage.ToString();
                List<NoCodePro> pageProList = GetPageProList(GetProListByCateId(mCateId), NewCatePage);
                ReplaceProductList(pageProList);
            }
        }

        /*取当前页的产品*/
        private List<NoCodePro> GetPageProList(List<NoCodePro> list, int page = 1)
        {
            // A null or empty list gives an empty page.
            if (!(list != null && list.Count > 0)) return new List<NoCodePro>();
            // Full pages are taken by index: 45 items, 20 per page, page 2 covers 40 < 45, so
            // items 20 to 39 are returned.
            if (page * PageSize < list.Count)
            {
                return list.GetRange((page - 1) * PageSize, PageSize);
            }
            else
            {
                // Last, partial page: page 3 of 45 gives range 45 - 40 = 5, so 40 items are
                // skipped and 5 taken.
                int range = list.Count - (page - 1) * PageSize;
                var toList = list
                    .Skip(Math.Max(0, list.Count - range))
                    .Take(range)
                    .ToList();
                return toList;
            }
        }

        /*dataBinder更改产品*/
        private void ReplaceProductList(List<NoCodePro> getProListByCateId)
        {
            // A null list shows as an empty product list.
            if (getProListByCateId == null) getProListByCateId = new List<NoCodePro>();
            // The ItemsSource is set back to mListProduct (it may show the initial slice or search
            // results), which is cleared and refilled in place; Items.Refresh redraws it because a
            // List raises no change events.
            if (mListProduct == null)
            {
                mListProduct = new List<NoCodePro>();
            }
            lbProductList.ItemsSource = mListProduct;
            mListProduct.Clear();
            mListProduct.AddRange(getProListByCateId);
            lbProductList.Items.Refresh();
        }

        /*点击分类*/
        private void ClickCate(object sender, MouseButtonEventArgs e)
        {
            // Finds the category row under the click; clicks outside any row return without
            // marking the event handled.
            if ((ItemsControl.ContainerFromElement(lvCateList, e.OriginalSource as DependencyObject) is not ListBoxItem item)) return;
            NonstCate data = item.DataContext as NonstCate;
            if (data != null)
            {
                mCateId = data.id;
                var list = GetProListByCateId(data.id)??new List<NoCodePro>();
                NewCatePage = 1;
                // Selecting a category always starts again at page 1 and recomputes the page count
                // from the new list.
                NewCateMaxPage = (int)Math.Ceiling((double)list.Count / PageSize);
                if (NewCateMaxPage < 1) NewCateMaxPage = 1;
                tbTotalPage.Text = NewCateMaxPage.ToString();
                tbNowPage.Text = NewCatePage.ToString();
                var pList = GetPageProList(list, 1);
                ReplaceProductList(pList);
            }
            e.Handled = true;
        }

        // 点击产品加入购物车
        private bool touchUsed = false;
        private void OnClickProToAdd(object sender, TouchEventArgs e)
        {

            // The touch path adds the product at once and marks the touch as used.
            if ((ItemsControl.ContainerFromElement(lbProductList, e.OriginalSource as DependencyObject) is not ListBoxItem item)) return;
            touchUsed = true;
            NoCodePro data = item.DataContext as NoCodePro;
            if (data != null)
            {
                OkAction?.Invoke(data);
            }
            e.Handled = true;
        }
        private void OnClickProToAdd(object sender, MouseButtonEventArgs e)
        {
            if ((ItemsControl.ContainerFromElement(lbProductList, e.OriginalSource as DependencyObject) is not ListBoxItem item)) return;
            NoCodePro data = item.DataContext as NoCodePro;
            if (data != null)
            {
                // A mouse click that follows a touch only clears the flag; a plain mouse click
                // adds the product.
                if (touchUsed)
                {
                    touchUsed = false;
                }else
                {
                    OkAction?.Invoke(data);
                }
            }
            e.Handled = true;
        }

        /**
         * 加载商品列表
         */
        private void LoadNocodeProList()
        {
            try
            {
                // Reloads the products before the categories are fetched.
                LoadNocodeProListUtil.LoadNocodeProList();

                // Categories are fetched synchronously and stored only when the request succeeds;
                // otherwise the previously stored list is used by InitData.
                GetNonstCateListResult result = HttpRequester.PostSync<GetNonstCateListResult>(ApiClient.GET_NONST_AND_ARDGROUP_LIST);
                if (result.IsSucceed()) LocalData.PutObj("NOT_CODE_CATE_LIST", result.result);

                // The category list is rebuilt from the newly stored categories.
                InitData();
                // Rebinding and refreshing make the new category list show; the product list is
                // only redrawn, not re-paged.
                lvCateList.ItemsSource = _proGeneralitiesList;
                lvCateList.Items.Refresh();
                lbProductList.Items.Refresh();
            }
            catch (Exception e)
            {
            }
        }
        /*搜索*/
        private void SearchProducts()
        {
            // Runs the search on the UI thread because it reads and changes controls.
            RunOnUiThread(() =>
            {
                string input = crlSearch.Text ;
                // Empty search text leaves the shown products unchanged.
                if (input.IsEmpty()) return;
                //检查名称和助记码(拼音)
                List<NoCodePro> resultList = new List<NoCodePro>();
                var ex = resultList.Aggregate(",", (current, pro) => current + (pro.proid + ","));
                List<NoCodePro> pros = allNoCodePros ;
                // A product matches when its pinyin code or its bar code contains the input, e.g.
                // "ab" matches "abc"; matches are copies, not the pooled objects.
                resultList.AddRange((from product in pros where ! ex.Contains("," + product.proid + ",") && (product.cn_py.NotEmpty()&& product.cn_py.Contains(input) || product.bar_code.NotEmpty() && product.bar_code.Contains(input)) select product.Copy()));
                // No match leaves the current list on screen.
                if(! (resultList!= null && resultList.Count >0))    return;
                // Only the first PageSize matches are shown, and the page numbers are not updated
                // for search results.
                if (resultList != null && resultList.Count > PageSize) resultList = resultList.GetRange(0, PageSize);
                // Search results replace the ItemsSource with a separate list; the next
                // ReplaceProductList call puts mListProduct back.
                lbProductList.ItemsSource = resultList;
                lbProductList.Items.Refresh();

            });
        }
    }
}
