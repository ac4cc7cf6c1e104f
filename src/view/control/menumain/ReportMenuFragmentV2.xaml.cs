using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.module.listdata;
using lorverel.module.shop;
using lorverel.util;
using lorverel.view.control.menumain.reportmenu;

namespace lorverel.view.control.menumain
{
    /// <summary>
    /// 报表：流水、门店概况、对账
    /// </summary>
    public partial class ReportMenuFragmentV2 : BaseUserControl
    {
        /// <summary>
        /// Order number handed over from the till; the 流水 page opens on it.
        /// </summary>
        private readonly string mInfo;

        private UIElement mCurFragment;

        public ReportMenuFragmentV2(string info = "")
        {
            mInfo = info ?? "";
            InitializeComponent();
        }

        protected override void InitData()
        {
            var listDatas = new List<SideMenuDataSoure>
            {
                new SideMenuDataSoure("流水"),
            };
            if (ShopConfigUtils.Get().GetStaffAuth(@global.Constant.AUTH_SHOW_STORE_PROFILE))
                listDatas.Add(new SideMenuDataSoure("门店概况"));
            if (ShopConfigUtils.Get().GetStaffAuth(@global.Constant.AUTH_INCOME_CHECK))
                listDatas.Add(new SideMenuDataSoure("对账"));
            lvSideMenuItem.ItemsSource = listDatas;
        }

        protected override void InitView()
        {
            lvSideMenuItem.SelectedIndex = 0;
            ReplaceFragment("流水");
        }

        private void ReplaceFragment(string tag)
        {
            crlContainer.Children.Clear();
            mCurFragment = tag switch
            {
                "流水" => new PipeliningFragment(mInfo),
                "门店概况" => new ShopSurveyFragment(),
                "对账" => new ReconciliationFragment(),
                _ => null
            };
            if (mCurFragment != null)
                crlContainer.Children.Add(mCurFragment);
        }

        /// <summary>
        /// Typed keys fill the 流水 search box; Enter searches.
        /// </summary>
        public void HandleKeyDown(Key key)
        {
            if (mCurFragment is not PipeliningFragment fragment) return;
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
            var item = ItemsControl.ContainerFromElement(lvSideMenuItem, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (item?.DataContext is SideMenuDataSoure data)
                ReplaceFragment(data.name);
            e.Handled = true;
        }
    }
}
