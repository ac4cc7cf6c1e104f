/*
 * Runs the product page, where a side menu switches between a product grid filtered by top
 * category and search text, and a non-standard product fragment that is built on first use. Both
 * views read from the shared ProPool. The create, edit, price, stock and category dialogs save
 * their changes, then either call Loading or refresh the grid so the grid matches the pool. Staff
 * rights from ShopConfigUtils gate each edit, mostly after a product has been picked. Key presses
 * and scale readings come in from outside through HandleKeyDown and OnGet, and mNowTag decides
 * which search box receives the keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.@global;
using lorverel.module.listdata;
using lorverel.module.product;
using lorverel.module.product.model;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.Result;
using lorverel.net.result;
using lorverel.util;
using lorverel.view.control.menumain.mainwindow;
using lorverel.view.dialog;
using lorverel.view.window;

namespace lorverel.view.control.menumain
{
    /// <summary>
    /// 商品：商品管理（按分类或搜索找商品，新建、编辑、改价、改库存、周边价格、分类管理）与非标商品
    /// </summary>
    public partial class ProductMenuFragmentV2 : BaseUserControl
    {
        /// <summary>
        /// Sentinel category that turns the category filter off; Loading always puts it first in
        /// the category list.
        /// </summary>
        private const string CATE_ALL = "全部";
        /// <summary>
        /// The search shows at most this many products.
        /// </summary>
        private const int MAX_SHOW = 200;

        /// <summary>
        /// Trimmed search text; while it is empty, RefreshProList applies no text filter.
        /// </summary>
        private string mSearch = "";
        private string mCurCate = CATE_ALL;
        /// <summary>
        /// Records which side-menu page is shown, so HandleKeyDown can send typed keys to that
        /// page's search box.
        /// </summary>
        private string mNowTag = "商品管理";
        /// <summary>
        /// Stays null until the non-standard page is first opened; after that the same instance is
        /// reused.
        /// </summary>
        private ProductCateInfoFragment mFragNoCodePro;

        public ProductMenuFragmentV2()
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            // These names are also the tags that ReplaceFragment compares against, so they must
            // match its strings exactly.
            lvSideMenuItem.ItemsSource = new List<SideMenuDataSoure>
            {
                new SideMenuDataSoure("商品管理"),
                new SideMenuDataSoure("非标商品"),
            };
        }

        protected override void InitView()
        {
            // This only highlights the first entry; the page itself switches only through
            // OnClickSelectMenu.
            lvSideMenuItem.SelectedIndex = 0;
            // Cost prices show only to staff with that right.
            if (!ShopConfigUtils.Get().GetStaffAuth(Constant.AUTH_SHOW_COST_PRICE))
                gvcCostPrice.Width = 0;

            // Each handler marks its event handled, so the click or double-click goes no further
            // up the element tree.
            bdSearch.OnClickDown((sender, args) =>
            {
                Search();
                args.Handled = true;
            });
            lvProduct.MouseDoubleClick += (sender, args) =>
            {
                EditPro();
                args.Handled = true;
            };
            btCreatPro.Click += (sender, args) => { CreatPro(); args.Handled = true; };
            btEditPro.Click += (sender, args) => { EditPro(); args.Handled = true; };
            btEditPrice.Click += (sender, args) => { EditGoods("售价", Constant.AUTH_EDIT_CELL_PRICE); args.Handled = true; };
            btEditCostPrice.Click += (sender, args) => { EditGoods("进价", Constant.AUTH_EDIT_COST_PRICE); args.Handled = true; };
            btEditStock.Click += (sender, args) => { EditGoods("库存", Constant.AUTH_EDIT_STOCK); args.Handled = true; };
            btRimPrice.Click += (sender, args) => { ShowRimProPrice(); args.Handled = true; };
            btEditClass.Click += (sender, args) => { EditProClass(); args.Handled = true; };

            Loading();
        }

        /// <summary>
        /// Reloads categories and products from the product pool; MainWindow calls it when the
        /// cached page is shown again.
        /// </summary>
        public void Loading()
        {
            // Sub-categories carry their top category's "code name" label, so one entry per label
            // lists the top categories.
            var cates = new List<string> { CATE_ALL };
            var mapCate = ProPool.Get().MapCate;
            if (mapCate != null)
                cates.AddRange(mapCate.Values.Where(v => v.NotEmpty()).Distinct().OrderBy(v => v));
            lvCateList.ItemsSource = cates;
            // The chosen category survives a reload unless it has disappeared, for example after a
            // category edit; in that case the view falls back to all products.
            if (!cates.Contains(mCurCate)) mCurCate = CATE_ALL;
            lvCateList.SelectedItem = mCurCate;
            RefreshProList();
            // The non-standard list is reloaded too, but only once that fragment has been built.
            mFragNoCodePro?.Loading();
        }

        private void RefreshProList()
        {
            // If the pool map is missing, the grid gets an empty list instead of a null.
            IEnumerable<Product> products = ProPool.Get().MapProIdPro?.Values ?? (IEnumerable<Product>) new List<Product>();
            if (!mCurCate.Equals(CATE_ALL))
            {
                var mapCate = ProPool.Get().MapCate;
                // A product with no cate_id, or any product while MapCate is null, drops out of
                // every named category.
                products = products.Where(p => p.cate_id.NotEmpty() && mapCate != null &&
                                               mCurCate.Equals(mapCate.Get(p.cate_id)));
            }
            if (mSearch.NotEmpty())
                products = products.Where(p => (p.bar_code + p.name + p.no + p.cn_py).Contains(mSearch));
            // The cap limits plain category listings as well as searches.
            lvProduct.ItemsSource = products.Take(MAX_SHOW).ToList();
        }

        private void Search()
        {
            mSearch = tbSearch.Text.Trim();
            RefreshProList();
            // A code the pool does not hold yet is looked up on the server.
            if (mSearch.NotEmpty() && lvProduct.Items.Count == 0)
            {
                // Items.Count reflects the list RefreshProList has just set, so the server lookup
                // runs only when the local filter found nothing. Server hits replace the grid
                // directly, bypassing both the category filter and MAX_SHOW.
                ProPool.Get().FindProByCode(mSearch, result =>
                {
                    RunOnUiThread(() =>
                    {
                        // Null entries are dropped. On failure, the server's message is shown, or
                        // a default not-found text if that message is empty.
                        if (result.IsSucceed && result.Data?.ProList?.Count > 0)
                            lvProduct.ItemsSource = result.Data.ProList.Where(p => p != null).ToList();
                        else
                            Toast.WaringGlobal(result.ErrMsg.NotEmpty() ? result.ErrMsg : "未找到商品", 2);
                    });
                });
            }
        }

        private void OnClickCate(object sender, MouseButtonEventArgs e)
        {
            // ContainerFromElement walks up from the clicked element to its ListBoxItem; a click
            // on empty space yields null and leaves the category unchanged.
            var item = ItemsControl.ContainerFromElement(lvCateList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item?.DataContext is string cate)
            {
                mCurCate = cate;
                RefreshProList();
            }
            e.Handled = true;
        }

        private Product GetSelectedPro()
        {
            // Returns null after the warning, and every caller stops when it gets null.
            if (lvProduct.SelectedItem is Product product) return product;
            Toast.WaringGlobal("请先选择商品", 2);
            return null;
        }

        private void CreatPro()
        {
            if (!ShopConfigUtils.Get().GetStaffAuth(Constant.AUTH_CREAT_PRODUCT))
            {
                Toast.WaringGlobal("没有新增商品的权限", 2);
                return;
            }
            var window = new CreatProductWindow(s =>
            {
                // The window reports a result string. An empty string does nothing, 更新 reloads,
                // and 更新并新建 reloads and then opens a fresh create window from inside this
                // callback.
                if (s.IsEmpty()) return;
                switch (s)
                {
                    case "更新":
                        Loading();
                        break;
                    case "更新并新建":
                        Loading();
                        CreatPro();
                        break;
                }
            });
            window.ShowDialog();
        }

        private void EditPro()
        {
            var product = GetSelectedPro();
            if (product == null) return;
            // The selection is checked before the staff right, so with nothing selected only the
            // selection warning appears.
            if (!ShopConfigUtils.Get().GetStaffAuth(Constant.AUTH_EDIT_PRODUCT))
            {
                Toast.WaringGlobal("没有编辑商品的权限", 2);
                return;
            }
            var window = new CreatProductWindow(s =>
            {
                // Any non-empty result triggers a reload.
                if (s.NotEmpty()) Loading();
            }, "", product);
            window.ShowDialog();
        }

        /// <summary>
        /// 改售价 / 改进价 / 改库存: the dialog saves to the server; the pool's product takes the
        /// saved values so the till sells at the new price.
        /// </summary>
        private void EditGoods(string type, string auth)
        {
            var product = GetSelectedPro();
            if (product == null) return;
            if (!ShopConfigUtils.Get().GetStaffAuth(auth))
            {
                Toast.WaringGlobal("没有修改" + type + "的权限", 2);
                return;
            }
            var dialog = new EditorialGoodsDialog(product, type, Window.GetWindow(this));
            dialog.SetLister((isSucceed, values) =>
            {
                if (!isSucceed) return;
                // Price, cost and stock are all copied back, whichever field the dialog edited,
                // and the product is then stored in the pool again.
                product.price = values.prosPrice;
                product.cost_price = values.CostPrice;
                product.stock_sum = values.currStock;
                ProPool.Get().Put(product);
                // Refresh re-reads the rows, so the changed fields appear without rebuilding
                // ItemsSource.
                lvProduct.Items.Refresh();
            });
            dialog.ShowDialog();
        }

        /// <summary>
        /// 周边价格: prices of the product in nearby shops; the price picked becomes its selling
        /// price through the 改售价 dialog.
        /// </summary>
        private void ShowRimProPrice()
        {
            var product = GetSelectedPro();
            if (product == null) return;
            var map = new ParamsMap
            {
                { "bar_code", product.bar_code }
            };
            HttpRequester.Post<GetRimProPriceResult>(ApiClient.GET_PRODUCT_PRICE_ANALYSIS, map, data =>
            {
                RunOnUiThread(() =>
                {
                    // A success with no result means no nearby prices, which gets its own message
                    // instead of the error text.
                    if (!data.IsSucceed() || data.result == null)
                    {
                        Toast.WaringGlobal(data.IsSucceed() ? "暂无周边价格" : data.getErrMsg(), 2);
                        return;
                    }
                    var dialog = new EimProPriceDialog(data.result, Window.GetWindow(this));
                    dialog.SetListener(price =>
                    {
                        // The price right is checked only after a price is picked, not before the
                        // price list is shown.
                        if (!ShopConfigUtils.Get().GetStaffAuth(Constant.AUTH_EDIT_CELL_PRICE))
                        {
                            Toast.WaringGlobal("没有修改售价的权限", 2);
                            return;
                        }
                        // The edit dialog works on a copy carrying the picked price, so the pooled
                        // product keeps its old price unless the save succeeds; only a successful
                        // save writes back to the original.
                        var copy = product.Copy();
                        copy.price = price;
                        var edit = new EditorialGoodsDialog(copy, "售价", Window.GetWindow(this));
                        edit.SetLister((isSucceed, values) =>
                        {
                            if (!isSucceed) return;
                            product.price = values.prosPrice;
                            product.cost_price = values.CostPrice;
                            product.stock_sum = values.currStock;
                            ProPool.Get().Put(product);
                            lvProduct.Items.Refresh();
                        });
                        // Opened once the price dialog has closed.
                        PostDelay(() => edit.ShowDialog(), 100);
                    });
                    dialog.ShowDialog();
                });
            }, null);
        }

        private void EditProClass()
        {
            var dialog = new EditProClassDialog(Window.GetWindow(this));
            dialog.SetListen(isRefresh =>
            {
                // Categories and products reload only when the dialog reports a change.
                if (isRefresh) Loading();
            });
            dialog.ShowDialog();
        }

        private void ReplaceFragment(string tag)
        {
            mNowTag = tag;
            if (tag.Equals("非标商品"))
            {
                if (mFragNoCodePro == null)
                {
                    // The listeners are attached and the child is added to crlContainer only here,
                    // once, so they are never doubled.
                    mFragNoCodePro = new ProductCateInfoFragment();
                    // A non-standard product opens for editing.
                    mFragNoCodePro.SetListerent(noCodePro =>
                    {
                        var product = ProPool.Get().GetProByProId(noCodePro.proid);
                        if (product == null)
                        {
                            Toast.WaringGlobal("未找到商品：" + noCodePro.name, 2);
                            return;
                        }
                        if (!ShopConfigUtils.Get().GetStaffAuth(Constant.AUTH_EDIT_PRODUCT))
                        {
                            Toast.WaringGlobal("没有编辑商品的权限", 2);
                            return;
                        }
                        // The non-standard list reloads whatever string the window returns, unlike
                        // EditPro, which needs a non-empty result.
                        new CreatProductWindow(s => { mFragNoCodePro.Loading(); }, "非标", product).ShowDialog();
                    });
                    mFragNoCodePro.SetOperaListerent(opera =>
                    {
                        var tb = mFragNoCodePro.GetSearchTextBox();
                        // Only the backspace operation is handled; any other operation string is
                        // ignored.
                        switch (opera)
                        {
                            case "退格":
                                if (tb.Text.Length > 0) tb.Text = tb.Text.Substring(0, tb.Text.Length - 1);
                                break;
                        }
                    });
                    crlContainer.Children.Add(mFragNoCodePro);
                }
                // Switching pages only toggles visibility, so each page keeps its own search text
                // and scroll state.
                gProductManage.Visibility = Visibility.Collapsed;
                crlContainer.Visibility = Visibility.Visible;
            }
            else
            {
                crlContainer.Visibility = Visibility.Collapsed;
                gProductManage.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Typed keys fill the search box of the page shown; Enter searches.
        /// </summary>
        public void HandleKeyDown(Key key)
        {
            TextBox tb = mNowTag.Equals("非标商品") ? mFragNoCodePro?.GetSearchTextBox() : tbSearch;
            if (tb == null) return;
            // A non-null text means the key types a character; a null text falls through to the
            // Back, Delete and Enter handling.
            var text = CashierFragment.KeyToText(key);
            if (text != null)
            {
                // The box grows to at most 64 characters: at 63 one more character is added, and
                // at 64 further keys are dropped.
                if (tb.Text.Length < 64) tb.AppendText(text);
            }
            else
            {
                switch (key)
                {
                    case Key.Back:
                        if (tb.Text.Length > 0) tb.Text = tb.Text.Substring(0, tb.Text.Length - 1);
                        break;
                    case Key.Delete:
                        tb.Clear();
                        break;
                    case Key.Enter:
                        // Enter searches only on the product management page; this method runs no
                        // search for the non-standard box.
                        if (tb == tbSearch) Search();
                        break;
                }
            }
            // The placeholder hint shows only while the product search box is empty; the
            // non-standard box's hint is not touched here.
            if (tb == tbSearch)
                tbSearchHint.Visibility = tbSearch.Text.Length > 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Shows the scale reading, so goods can be weighed while they are edited.
        /// </summary>
        public void OnGet(float weight)
        {
            // The reading is treated as grams: a reading of 1250 becomes 1.25 and is formatted by
            // Format3 before the kg suffix.
            tbWeight.Text = (weight / 1000f).Format3() + "kg";
        }

        private void OnClickSelectMenu(object sender, MouseButtonEventArgs e)
        {
            var item = ItemsControl.ContainerFromElement(lvSideMenuItem, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item?.DataContext is SideMenuDataSoure data)
                ReplaceFragment(data.name);
            e.Handled = true;
        }
    }
}
