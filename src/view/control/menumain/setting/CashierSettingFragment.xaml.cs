/*
 * Shows the cashier options and writes each change straight into the CashierSetting object read
 * from GlobalSetting as soon as it happens; there is no save button. Each checkbox is wired
 * through Bind, which sets its starting state and saves on every click. The default-payment list
 * is matched by payment name. The erase sub-options are enabled or disabled as a group by the
 * auto-erase checkbox.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using lorverel.@global;
using lorverel.module.order.model;
using lorverel.module.setting;

namespace lorverel.view.control.menumain.setting
{
    /// <summary>
    /// 收银设置：每一项改动立刻写入 CashierSetting
    /// </summary>
    public partial class CashierSettingFragment : BaseUserControl
    {
        /// <summary>
        /// The setting object read from GlobalSetting; every handler below assigns to it directly.
        /// </summary>
        private CashierSetting mSetting;
        private List<PayItemModel> mListPayItem;

        public CashierSettingFragment()
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            mSetting = GlobalSetting.Get().CashierSetting;
            mListPayItem = Global.getDefaultPayItemList();
        }

        protected override void InitView()
        {
            cbDefPay.ItemsSource = mListPayItem;
            // If no payment item's Name equals the stored DefPay, nothing is selected and DefPay
            // stays unchanged until the user picks an item.
            cbDefPay.SelectedItem = mListPayItem.FirstOrDefault(item => item.Name.Equals(mSetting.DefPay));
            cbDefPay.SelectionChanged += (sender, args) =>
            {
                // Stores the item's Name, the same key used to find the initial selection when the
                // page opens.
                if (cbDefPay.SelectedItem is PayItemModel item) mSetting.DefPay = item.Name;
                args.Handled = true;
            };

            Bind(cbWalletPayAfterLogin, mSetting.WalletPayAfterLogin, b => mSetting.WalletPayAfterLogin = b);
            Bind(cbWalletPayNoEnough, mSetting.WalletPayNoEnough, b => mSetting.WalletPayNoEnough = b);
            Bind(cbOpenNewProductFastCreat, mSetting.OpenNewProductFastCreat, b => mSetting.OpenNewProductFastCreat = b);
            Bind(cbFreshVersionsOnlySearch, mSetting.FreshVersionsOnlySearch, b => mSetting.FreshVersionsOnlySearch = b);
            Bind(cbWeightProIsAllowNoNumAdd, mSetting.WeightProIsAllowNoNumAdd, b => mSetting.WeightProIsAllowNoNumAdd = b);
            Bind(cbShoppingCardProIsOverlay, mSetting.ShoppingCardProIsOverlay, b => mSetting.ShoppingCardProIsOverlay = b);
            Bind(cbIsVoiceBoradcast, mSetting.IsVoiceBoradcast, b => mSetting.IsVoiceBoradcast = b);
            Bind(cbOrderFinishCloseDetial, mSetting.OrderFinishCloseDetial, b => mSetting.OrderFinishCloseDetial = b);
            Bind(cbIsShowMemberCardNo, mSetting.IsShowMemberCardNo, b => mSetting.IsShowMemberCardNo = b);
            Bind(cbNotCashPayOpenCashBox, mSetting.NotCashPayOpenCashBox, b => mSetting.NotCashPayOpenCashBox = b);
            Bind(cbDirectPayAfterCaughtCode, mSetting.DirectPayAfterCaughtCode, b => mSetting.DirectPayAfterCaughtCode = b);
            Bind(cbIsShoppingcartAutopay, mSetting.IsShoppingcartAutopay, b => mSetting.IsShoppingcartAutopay = b);
            Bind(cbAutoEraseEnable, mSetting.AutoEraseEnable, b =>
            {
                mSetting.AutoEraseEnable = b;
                // Turning auto-erase off disables the erase sub-options without changing their
                // saved values.
                spErase.IsEnabled = b;
            });
            // Sets the initial enabled state here, because the Bind callback runs only on clicks.
            spErase.IsEnabled = mSetting.AutoEraseEnable;
            Bind(cbEraseOnlyCash, mSetting.EraseOnlyCash, b => mSetting.EraseOnlyCash = b);
            Bind(cbEraseAfterDiscount, mSetting.EraseAfterDiscount, b => mSetting.EraseAfterDiscount = b);
            Bind(cbEraseRound, mSetting.EraseRound, b => mSetting.EraseRound = b);

            // PayBsProxy.AutoErase folds 2 into 0 and 3 into 1, so the list shows those the same way.
            var unit = mSetting.EraseUnit;
            // Stored units 2 and 3 show as items 0 and 1, and any other unknown value shows no
            // selection; e.g. a stored 3 selects item 1, and picking item 1 then saves 1, not 3.
            cbEraseUnit.SelectedIndex = unit switch
            {
                2 => 0,
                3 => 1,
                0 => 0,
                1 => 1,
                _ => -1
            };
            cbEraseUnit.SelectionChanged += (sender, args) =>
            {
                // The saved unit is the list index, so it becomes 0 or 1 after a pick; -1, meaning
                // no selection, is never saved.
                if (cbEraseUnit.SelectedIndex >= 0) mSetting.EraseUnit = cbEraseUnit.SelectedIndex;
                args.Handled = true;
            };
        }

        /// <summary>
        /// Sets the starting state, then on each click passes the new checked state to save; a null
        /// (indeterminate) state is saved as false.
        /// </summary>
        private static void Bind(CheckBox checkBox, bool value, Action<bool> save)
        {
            checkBox.IsChecked = value;
            checkBox.Click += (sender, args) =>
            {
                save(checkBox.IsChecked.GetValueOrDefault());
                args.Handled = true;
            };
        }
    }
}
