/*
 * Hosts the takeaway section: five side-menu pages, each built fresh by name into the container
 * when picked, with 外卖订单 opened first. Keyboard handling here takes the whole key event rather
 * than a bare key. It does nothing while a text box has focus, and it resolves keys that passed
 * through an input method to their real key. Every key it acts on is marked handled, and all other
 * keys are left for other handlers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.module.listdata;
using lorverel.util;
using lorverel.view.control.menumain.takeoutmenu;

namespace lorverel.view.control.menumain
{
    /// <summary>
    /// 外卖：外卖订单、闪购服务、绑定美团、绑定饿了么、外卖设置
    /// </summary>
    public partial class TakeOutMenuFragment : BaseUserControl
    {
        /// <summary>
        /// Only a ThirdPartyLogisticsFragment in this field receives forwarded keys.
        /// </summary>
        private UIElement mCurFragment;

        public TakeOutMenuFragment()
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            lvSideMenuItem.ItemsSource = new List<SideMenuDataSoure>
            {
                new SideMenuDataSoure("外卖订单"),
                new SideMenuDataSoure("闪购服务"),
                new SideMenuDataSoure("绑定美团"),
                new SideMenuDataSoure("绑定饿了么"),
                new SideMenuDataSoure("外卖设置"),
            };
        }

        protected override void InitView()
        {
            lvSideMenuItem.SelectedIndex = 0;
            ReplaceFragment("外卖订单");
        }

        private void ReplaceFragment(string tag)
        {
            crlContainer.Children.Clear();
            // An unknown tag yields null and leaves the container empty.
            mCurFragment = tag switch
            {
                "外卖订单" => new ThirdPartyLogisticsFragment(),
                "闪购服务" => new IflashbuyFragment(),
                "绑定美团" => new BindingMeiTuanFragment(),
                "绑定饿了么" => new BindingELeMoFragment(),
                "外卖设置" => new ThirdPartyConfigFragment(),
                _ => null
            };
            if (mCurFragment != null)
                crlContainer.Children.Add(mCurFragment);
        }

        /// <summary>
        /// Typed keys fill the order search box of 外卖订单 (order number, pick-up code or day
        /// number); Enter searches.
        /// </summary>
        public void HandleKeyDown(KeyEventArgs e)
        {
            if (mCurFragment is not ThirdPartyLogisticsFragment fragment) return;
            // A focused text box takes the typing itself.
            if (System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase) return;
            // While an input method is active, the event's Key is ImeProcessed and the real key is
            // in ImeProcessedKey, so the real key is what gets looked up.
            var key = e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key;
            var text = CashierFragment.KeyToText(key);
            if (text != null)
            {
                fragment.Append(text);
                // Marked handled only when the key was used; unmatched keys stay unhandled for
                // other handlers.
                e.Handled = true;
                return;
            }
            switch (key)
            {
                case Key.Back:
                    fragment.BackSpace();
                    e.Handled = true;
                    break;
                case Key.Enter:
                    fragment.OnEnter();
                    e.Handled = true;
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
