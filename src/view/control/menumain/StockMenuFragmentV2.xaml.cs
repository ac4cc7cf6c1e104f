/*
 * Hosts the stock section, which has a single side-menu page, 库存查询. Each time that page is opened,
 * the staff's stock-query permission is checked; without it a warning toast is shown and the
 * container stays empty. In that case mCurFragment stays null and HandleKeyDown ignores every key.
 * When the page is shown, typed keys are forwarded to its search box.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.module.listdata;
using lorverel.module.shop;
using lorverel.util;
using lorverel.view.control.menumain.stockmenu;

namespace lorverel.view.control.menumain
{
    /// <summary>
    /// 库存：库存查询
    /// </summary>
    public partial class StockMenuFragmentV2 : BaseUserControl
    {
        /// <summary>
        /// Null whenever no page is shown, including after a refused permission check.
        /// </summary>
        private UIElement mCurFragment;

        public StockMenuFragmentV2()
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            lvSideMenuItem.ItemsSource = new List<SideMenuDataSoure>
            {
                new SideMenuDataSoure("库存查询"),
            };
        }

        protected override void InitView()
        {
            lvSideMenuItem.SelectedIndex = 0;
            ReplaceFragment("库存查询");
        }

        private void ReplaceFragment(string tag)
        {
            crlContainer.Children.Clear();
            // Cleared before the permission check, so a refusal leaves no stale page for
            // HandleKeyDown to forward to.
            mCurFragment = null;
            if (tag.Equals("库存查询"))
            {
                if (!ShopConfigUtils.Get().GetStaffAuth(@global.Constant.AUTH_STOCK_QUERY))
                {
                    Toast.WaringGlobal("没有库存查询的权限", 2);
                    return;
                }
                mCurFragment = new StockInquiryFragment();
            }
            if (mCurFragment != null)
                crlContainer.Children.Add(mCurFragment);
        }

        /// <summary>
        /// Typed keys fill the stock search box; Enter searches.
        /// </summary>
        public void HandleKeyDown(Key key)
        {
            // Keys reach only a StockInquiryFragment: text is appended, Back deletes, Enter
            // searches, and any other key is ignored.
            if (mCurFragment is not StockInquiryFragment fragment) return;
            var text = CashierFragment.KeyToText(key);
            if (text != null)
            {
                fragment.Append(text);
                return;
            }
            switch (key)
            {
                case Key.Back:
                    fragment.BackSpace();
                    break;
                case Key.Enter:
                    fragment.OnEnter();
                    break;
            }
        }

        private void OnClickSelectMenu(object sender, MouseButtonEventArgs e)
        {
            // A click outside any list item switches nothing, but the event is still marked
            // handled.
            var item = ItemsControl.ContainerFromElement(lvSideMenuItem, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item?.DataContext is SideMenuDataSoure data)
                ReplaceFragment(data.name);
            e.Handled = true;
        }
    }
}
