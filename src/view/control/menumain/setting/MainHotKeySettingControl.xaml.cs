/*
 * Lets the user view and change keyboard shortcuts kept in two stores, MainShotCut and PayShotCut,
 * with one BindKeyControl per shortcut. InitData gathers the controls into two lists, one per
 * store. InitView shows the stored keys through RefreshKey, hooks up the two reset buttons, and
 * then BindListener attaches focus handlers and a KeyBindListener to each control. Each listener
 * runs the check for its own group, CheckMainAlreadyExits or CheckPayAlreadyExits, and only when
 * that returns false does it write the new key into the matching store property and save that
 * store. CheckKeyEnable rejects Return before deferring to the base rules, and both reset actions
 * change the stores and then run RefreshKey again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using lorverel.hotkey;
using lorverel.util;

namespace lorverel.view.control.menumain.setting
{
    /// <summary>
    /// MainHotKeySettingControl.xaml 的交互逻辑
    /// </summary>
    public partial class MainHotKeySettingControl : BaseHotKeySettingControl
    {
        /// <summary>
        /// The named controls used below are generated fields, and they are only set while
        /// InitializeComponent runs. Every later step that touches bkPay, lockScreen and the rest
        /// (InitData, RefreshKey, BindListener) therefore needs this call to have finished first.
        /// </summary>
        public MainHotKeySettingControl()
        {
            InitializeComponent();

            
        }
        /// <summary>
        /// Splits the shortcut controls into two lists by the store they write to. Controls in
        /// mListMainAllBindControl get listeners that use CheckMainAlreadyExits and MainShotCut,
        /// and controls in mListPayAllBindControl get listeners that use CheckPayAlreadyExits and
        /// PayShotCut. BindListener loops over both lists, so this method must have run before
        /// BindListener, or the foreach meets a null list and throws. A new shortcut control needs
        /// an entry in the right list, a line in RefreshKey and a listener in BindListener.
        /// </summary>
        protected override void InitData()
        {
            // Main-store group. WriteOffInMain sits here, while the pay-store write-off control is
            // WriteOff in the other list. Each control is placed in exactly one list, matching the
            // store its listener saves to.
            mListMainAllBindControl = new List<BindKeyControl>()
            { 
                bkPay,
                bkDeletePro,
                bkModifyNum,
                bkEditNum,
                bkHangup,
                bkClearOrder,
                bkLoginMember,
                bkMemberInfo,
                bkShoppingCard,
                bkUpdateProData,
                bkPrintLastOrder,
                bkOrderList,
                bkHandover,
                bkSettingCenter,
                bkOpenCashBox,
                bkRefund,
                shortcutKeyTable,
                checkProPrice,
                lockScreen,
                AddVip,
                EditProDuct,
                UpgradeVersion,
                SetProIsGift, 
                SetStaffPsw, 
                WriteOffSencondCard,
                BuySencondCard,
                ThirdPartyLogistics,
                WriteOffInMain,
                ExchangePro,
                QuickRefun,
                ConfirmPayOrder,
                ProStockNum,
                TemporaryPro
            };

            // Pay-store group. bkLoginMemberT, bkHangupOrder and bcPay are separate controls from
            // bkLoginMember, bkHangup and bkPay in the main list. Each of them reads and writes
            // its own store, so the same action can hold a different key in each store.
            mListPayAllBindControl = new List<BindKeyControl>()
            {
                bkCashPay,
                bkBankCardPay,
                bkMicroPay,
                bkWalletPay,
                bkShoppingCardPay,
                bkPaymentCodePay,
                bkCustomPay1,
                bkCustomPay2,
                bkMoreMicroPay,
                WechatAccounting,
                AlipayAccounting,
                bkMorePay,
                bkSelectSaleStaff,
                bkLoginMemberT,
                bkHangupOrder,
                bcPay,
                bkDiscount,
                bkErase,
                bkCoupon,
                WriteOff,
                bkBargain,
                bkMemberSaveChangPrice,
                bkPrintReceipt,
                bkAddVipPay, 
                DYCoupon, 
                MTCoupon, 
                SelectedScales,
                EraseDime
            };
        }

        /// <summary>
        /// Runs three steps in order: show the stored keys, wire the two reset buttons, then attach
        /// the per-control listeners. It ends by deciding whether the sale-staff row is shown.
        /// </summary>
        protected override void InitView()
        {
            // The controls receive their stored keys here, before BindListener has set any
            // KeyBindListener on them.
            RefreshKey();

            // The sender and event arguments are ignored. Both buttons end in RefreshKey, so the
            // controls are repainted from the stores after either reset.
            bgnReset.Click += (o, e) => Reset();
            clearReset.Click += (o, e) => ClearReset();
            BindListener();

            // Equals is an ordinal, case-sensitive comparison, so only the exact string "true"
            // passes; a missing entry yields the default "" and fails. Because && short-circuits,
            // GetIsSignSuccess is only called when the local flag already matches.
            if (LocalData.Get("IS_TQ_PAY","").Equals("true") && DirectPayChannelUtils.Get().GetIsSignSuccess())
            {
                // There is no else branch. When the condition fails, the row keeps whatever
                // Visibility the markup gave it.
                gSelectSaleStaff.Visibility = Visibility.Visible;
            }
            
        }

        /// <summary>
        /// 自动滚动
        /// </summary>
        /// <param name="listBox">要滚动的listBox</param>
        public static void OnAutoScrollToCurrentItem(ListBox listBox, int index)
        {
            // The null-conditional on Items, together with the two bounds tests, turns a null list
            // box or an out-of-range index into a no-op instead of an exception. For example, with
            // 5 items, index 4 scrolls to the last item, while 5 or -1 do nothing.
            if (listBox?.Items != null && listBox.Items.Count > index && index >= 0)
            {
                listBox.ScrollIntoView(listBox.Items[index]);
            }
        }
        /// <summary>
        /// Copies each stored key from the two stores into its control through ReplaceKey; it does
        /// not write anything back. The control-to-property pairs here must match the ones in
        /// BindListener, or a key saved by a listener would show up on a different control the next
        /// time this runs. Several pairs do not share a name, for example bkHangup with HangupOrder
        /// and WriteOffInMain with WriteOff.
        /// </summary>
        private void RefreshKey()
        {
            // The main-store instance is fetched once and read for every main-group control below.
            MainShotCut mainShotCut = MainShotCut.Get();
            bkPay.ReplaceKey(mainShotCut.Pay);
            bkHangup.ReplaceKey(mainShotCut.HangupOrder);
            bkDeletePro.ReplaceKey(mainShotCut.DeletePro);
            bkModifyNum.ReplaceKey(mainShotCut.ModifyNum);
            bkEditNum.ReplaceKey(mainShotCut.EditNum);
            bkClearOrder.ReplaceKey(mainShotCut.ClearOrder);
            bkLoginMember.ReplaceKey(mainShotCut.LoginMember);
            bkMemberInfo.ReplaceKey(mainShotCut.MemberInfo);
            bkShoppingCard.ReplaceKey(mainShotCut.ShoppingCard);
            bkUpdateProData.ReplaceKey(mainShotCut.UpdateProData);
            bkOrderList.ReplaceKey(mainShotCut.OrderList);
            bkPrintLastOrder.ReplaceKey(mainShotCut.PrintLastOrder);
            bkHandover.ReplaceKey(mainShotCut.Handover);
            bkSettingCenter.ReplaceKey(mainShotCut.SettingCenter);
            bkOpenCashBox.ReplaceKey(mainShotCut.OpenCashBox);
            bkRefund.ReplaceKey(mainShotCut.Refund);
            shortcutKeyTable.ReplaceKey(mainShotCut.ShortcutKeyTable);
            checkProPrice.ReplaceKey(mainShotCut.CheckProPrice);
            lockScreen.ReplaceKey(mainShotCut.LockScreen);
            AddVip.ReplaceKey(mainShotCut.AddVip);
            EditProDuct.ReplaceKey(mainShotCut.EditProDuct);
            UpgradeVersion.ReplaceKey(mainShotCut.UpgradeVersion);
            SetProIsGift.ReplaceKey(mainShotCut.SetProIsGift);
            SetStaffPsw.ReplaceKey(mainShotCut.SetStaffPsw);
            WriteOffSencondCard.ReplaceKey(mainShotCut.WriteOffSencondCard);
            BuySencondCard.ReplaceKey(mainShotCut.BuySencondCard);
            ThirdPartyLogistics.ReplaceKey(mainShotCut.ThirdPartyLogistics);
            // WriteOffInMain reads MainShotCut.WriteOff, which is the same property its listener
            // writes.
            WriteOffInMain.ReplaceKey(mainShotCut.WriteOff);
            ConfirmPayOrder.ReplaceKey(mainShotCut.ConfirmPayOrder);
            ProStockNum.ReplaceKey(mainShotCut.ProStockNum);
            TemporaryPro.ReplaceKey(mainShotCut.TemporaryPro);
            ExchangePro.ReplaceKey(mainShotCut.ExchangePro);
            QuickRefun.ReplaceKey(mainShotCut.QuickRefun);

            // The pay-store instance is fetched once for the pay-group controls.
            PayShotCut payShotCut = PayShotCut.Get();
            bkCashPay.ReplaceKey(payShotCut.CashPay);
            bkBankCardPay.ReplaceKey(payShotCut.BankCardPay);
            bkMicroPay.ReplaceKey(payShotCut.MicroPay);
            bkMoreMicroPay.ReplaceKey(payShotCut.MoreMicroPay);
            bkWalletPay.ReplaceKey(payShotCut.WalletPay);
            bkShoppingCardPay.ReplaceKey(payShotCut.ShoppingCardPay);
            bkPaymentCodePay.ReplaceKey(payShotCut.PaymentCodePay);
            WechatAccounting.ReplaceKey(payShotCut.WechatAccounting);
            AlipayAccounting.ReplaceKey(payShotCut.AlipayAccounting);
            bkCustomPay1.ReplaceKey(payShotCut.CustomPay1);
            bkCustomPay2.ReplaceKey(payShotCut.CustomPay2);
            bkMorePay.ReplaceKey(payShotCut.MorePay);
            // bcPay reads PayShotCut.Pay, while bkPay above reads MainShotCut.Pay. The property
            // name is the same, but it lives in two stores with separate values.
            bcPay.ReplaceKey(payShotCut.Pay);
            bkSelectSaleStaff.ReplaceKey(payShotCut.SelectSaleStaff);
            SelectedScales.ReplaceKey(payShotCut.SelectedScales);

            // bkLoginMemberT and bkHangupOrder read the pay store's LoginMember and HangupOrder,
            // not the main store's.
            bkLoginMemberT.ReplaceKey(payShotCut.LoginMember);
            bkHangupOrder.ReplaceKey(payShotCut.HangupOrder);
            bkDiscount.ReplaceKey(payShotCut.Discount);
            bkErase.ReplaceKey(payShotCut.Erase);
            bkCoupon.ReplaceKey(payShotCut.Coupon);
            MTCoupon.ReplaceKey(payShotCut.MTCoupon);
            DYCoupon.ReplaceKey(payShotCut.DYCoupon);
            WriteOff.ReplaceKey(payShotCut.WriteOff);
            bkBargain.ReplaceKey(payShotCut.Bargain);
            bkMemberSaveChangPrice.ReplaceKey(payShotCut.SaveChangePrice);
            // The pay-store properties for these two controls carry the same names as the
            // controls, bkPrintReceipt and bkAddVipPay.
            bkPrintReceipt.ReplaceKey(payShotCut.bkPrintReceipt);
            bkAddVipPay.ReplaceKey(payShotCut.bkAddVipPay);
            EraseDime.ReplaceKey(payShotCut.EraseDime);
        }

        /// <summary>
        /// Runs once from InitView. Events are attached with +=, so a second call would add every
        /// focus handler again and each would then fire twice. KeyBindListener is assigned with =,
        /// so a later assignment to the same control replaces the earlier one.
        /// </summary>
        private void BindListener()
        {
            // Every main-group control gets the same base focus handlers; this is the only use of
            // the list in the shown code.
            foreach (var bindKeyControl in mListMainAllBindControl)
            {
                bindKeyControl.GotFocus += OnGotFocus;
                bindKeyControl.LostFocus += OnLostFocus;
            }

            // Each listener below follows this pattern. The control, the previous key (originKey)
            // and the new key are passed to the group check; the store property is set and the
            // store saved only when the check returns false.
            bkPay.KeyBindListener = (originKey, key) =>
            {
                // When the check returns true the method returns early, so the store property
                // stays unchanged and Save is not called.
                if (CheckMainAlreadyExits(originKey, key, bkPay))
                {
                    return;
                }

                // The value is set on one Get() result and Save is called on another Get() result.
                // The new key is only saved if both calls return the same store instance.
                MainShotCut.Get().Pay = key;
                MainShotCut.Get().Save();
            };

            // bkHangup writes MainShotCut.HangupOrder, the property RefreshKey reads for it.
            bkHangup.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, bkHangup))
                {
                    return;
                }

                MainShotCut.Get().HangupOrder = key;
                MainShotCut.Get().Save();
            };

            bkModifyNum.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, bkModifyNum))
                {
                    return;
                }

                MainShotCut.Get().ModifyNum = key;
                MainShotCut.Get().Save();
            };

            bkEditNum.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, bkEditNum))
                {
                    return;
                }

                MainShotCut.Get().EditNum = key;
                MainShotCut.Get().Save();
            };

            bkDeletePro.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, bkDeletePro))
                {
                    return;
                }

                MainShotCut.Get().DeletePro = key;
                MainShotCut.Get().Save();
            };

            bkHangup.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, bkHangup))
                {
                    return;
                }

                MainShotCut.Get().HangupOrder = key;
                MainShotCut.Get().Save();
            };
            bkClearOrder.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, bkClearOrder))
                {
                    return;
                }

                MainShotCut.Get().ClearOrder = key;
                MainShotCut.Get().Save();
            };
            bkLoginMember.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, bkLoginMember))
                {
                    return;
                }

                MainShotCut.Get().LoginMember = key;
                MainShotCut.Get().Save();
            };
            bkMemberInfo.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, bkMemberInfo))
                {
                    return;
                }

                MainShotCut.Get().MemberInfo = key;
                MainShotCut.Get().Save();
            };
            bkShoppingCard.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, bkShoppingCard))
                {
                    return;
                }

                MainShotCut.Get().ShoppingCard = key;
                MainShotCut.Get().Save();
            };
            bkUpdateProData.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, bkUpdateProData))
                {
                    return;
                }

                MainShotCut.Get().UpdateProData = key;
                MainShotCut.Get().Save();
            };
            bkPrintLastOrder.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, bkPrintLastOrder))
                {
                    return;
                }

                MainShotCut.Get().PrintLastOrder = key;
                MainShotCut.Get().Save();
            };
            bkOrderList.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, bkOrderList))
                {
                    return;
                }

                MainShotCut.Get().OrderList = key;
                MainShotCut.Get().Save();
            };
            bkHandover.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, bkHandover))
                {
                    return;
                }

                MainShotCut.Get().Handover = key;
                MainShotCut.Get().Save();
            };
            bkSettingCenter.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, bkSettingCenter))
                {
                    return;
                }

                MainShotCut.Get().SettingCenter = key;
                MainShotCut.Get().Save();
            };
            bkOpenCashBox.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, bkOpenCashBox))
                {
                    return;
                }

                MainShotCut.Get().OpenCashBox = key;
                MainShotCut.Get().Save();
            };
            bkRefund.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, bkRefund))
                {
                    return;
                }

                MainShotCut.Get().Refund = key;
                MainShotCut.Get().Save();
            };
            // From here on, the names of main-group controls match their store properties, except
            // WriteOffInMain.
            checkProPrice.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, checkProPrice))
                {
                    return;
                }

                MainShotCut.Get().CheckProPrice = key;
                MainShotCut.Get().Save();
            };
            lockScreen.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, lockScreen))
                {
                    return;
                }

                MainShotCut.Get().LockScreen = key;
                MainShotCut.Get().Save();
            };
            AddVip.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, AddVip))
                {
                    return;
                }

                MainShotCut.Get().AddVip = key;
                MainShotCut.Get().Save();
            };

            EditProDuct.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, EditProDuct))
                {
                    return;
                }

                MainShotCut.Get().EditProDuct = key;
                MainShotCut.Get().Save();
            };

            UpgradeVersion.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, UpgradeVersion))
                {
                    return;
                }

                MainShotCut.Get().UpgradeVersion = key;
                MainShotCut.Get().Save();
            };
            SetProIsGift.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, SetProIsGift))
                {
                    return;
                }

                MainShotCut.Get().SetProIsGift = key;
                MainShotCut.Get().Save();
            };
            SetStaffPsw.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, SetStaffPsw))
                {
                    return;
                }

                MainShotCut.Get().SetStaffPsw = key;
                MainShotCut.Get().Save();
            };
            WriteOffSencondCard.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, WriteOffSencondCard))
                {
                    return;
                }

                MainShotCut.Get().WriteOffSencondCard = key;
                MainShotCut.Get().Save();
            };
            BuySencondCard.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, BuySencondCard))
                {
                    return;
                }

                MainShotCut.Get().BuySencondCard = key;
                MainShotCut.Get().Save();
            };
            // shortcutKeyTable is listed early in InitData but gets its listener here; order
            // within BindListener does not matter, because each assignment only touches its own
            // control.
            shortcutKeyTable.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, shortcutKeyTable))
                {
                    return;
                }

                MainShotCut.Get().ShortcutKeyTable = key;
                MainShotCut.Get().Save();
            };
            ThirdPartyLogistics.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, ThirdPartyLogistics))
                {
                    return;
                }

                MainShotCut.Get().ThirdPartyLogistics = key;
                MainShotCut.Get().Save();
            };
            WriteOffInMain.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, WriteOffInMain))
                {
                    return;
                }

                // WriteOffInMain saves to MainShotCut.WriteOff, not to a property named after the
                // control.
                MainShotCut.Get().WriteOff = key;
                MainShotCut.Get().Save();
            };
            ConfirmPayOrder.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, ConfirmPayOrder))
                {
                    return;
                }

                MainShotCut.Get().ConfirmPayOrder = key;
                MainShotCut.Get().Save();
            };

            ProStockNum.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, ProStockNum))
                {
                    return;
                }

                MainShotCut.Get().ProStockNum = key;
                MainShotCut.Get().Save();
            };


            TemporaryPro.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, TemporaryPro))
                {
                    return;
                }

                MainShotCut.Get().TemporaryPro = key;
                MainShotCut.Get().Save();
            };


            ExchangePro.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, ExchangePro))
                {
                    return;
                }

                MainShotCut.Get().ExchangePro = key;
                MainShotCut.Get().Save();
            };


            QuickRefun.KeyBindListener = (originKey, key) =>
            {
                if (CheckMainAlreadyExits(originKey, key, QuickRefun))
                {
                    return;
                }

                MainShotCut.Get().QuickRefun = key;
                MainShotCut.Get().Save();
            };


            // Pay-group controls get the same base focus handlers as the main group.
            foreach (var bindKeyControl in mListPayAllBindControl)
            {
                bindKeyControl.GotFocus += OnGotFocus;
                bindKeyControl.LostFocus += OnLostFocus;
            }

            // Pay-group listeners use CheckPayAlreadyExits and PayShotCut in place of the
            // main-group pair. A key chosen here is only passed to the pay check, never to
            // CheckMainAlreadyExits.
            bkCashPay.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkCashPay))
                {
                    return;
                }

                PayShotCut.Get().CashPay = key;
                PayShotCut.Get().Save();
            };

            bkBankCardPay.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkBankCardPay))
                {
                    return;
                }

                PayShotCut.Get().BankCardPay = key;
                PayShotCut.Get().Save();
            };

            bkMicroPay.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkMicroPay))
                {
                    return;
                }

                PayShotCut.Get().MicroPay = key;
                PayShotCut.Get().Save();
            };

            bkMoreMicroPay.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkMoreMicroPay))
                {
                    return;
                }

                PayShotCut.Get().MoreMicroPay = key;
                PayShotCut.Get().Save();
            };

            bkWalletPay.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkWalletPay))
                {
                    return;
                }

                PayShotCut.Get().WalletPay = key;
                PayShotCut.Get().Save();
            };

            bkShoppingCardPay.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkShoppingCardPay))
                {
                    return;
                }

                PayShotCut.Get().ShoppingCardPay = key;
                PayShotCut.Get().Save();
            };
            bkPaymentCodePay.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkPaymentCodePay))
                {
                    return;
                }

                PayShotCut.Get().PaymentCodePay = key;
                PayShotCut.Get().Save();
            };
            WechatAccounting.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, WechatAccounting))
                {
                    return;
                }

                PayShotCut.Get().WechatAccounting = key;
                PayShotCut.Get().Save();
            };
            AlipayAccounting.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, AlipayAccounting))
                {
                    return;
                }

                PayShotCut.Get().AlipayAccounting = key;
                PayShotCut.Get().Save();
            };
            bkCustomPay1.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkCustomPay1))
                {
                    return;
                }

                PayShotCut.Get().CustomPay1 = key;
                PayShotCut.Get().Save();
            };
            bkCustomPay2.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkCustomPay2))
                {
                    return;
                }

                PayShotCut.Get().CustomPay2 = key;
                PayShotCut.Get().Save();
            };
            bkMorePay.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkMorePay))
                {
                    return;
                }

                PayShotCut.Get().MorePay = key;
                PayShotCut.Get().Save();
            };
            // bkSelectSaleStaff gets a listener whether or not InitView made its row visible.
            bkSelectSaleStaff.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkSelectSaleStaff))
                {
                    return;
                }

                PayShotCut.Get().SelectSaleStaff = key;
                PayShotCut.Get().Save();
            };

            SelectedScales.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, SelectedScales))
                {
                    return;
                }

                PayShotCut.Get().SelectedScales = key;
                PayShotCut.Get().Save();
            };
            bkLoginMemberT.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkLoginMemberT))
                {
                    return;
                }

                // bkLoginMemberT writes PayShotCut.LoginMember, the property RefreshKey reads for
                // it.
                PayShotCut.Get().LoginMember = key;
                PayShotCut.Get().Save();
            };
            bcPay.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bcPay))
                {
                    return;
                }

                // bcPay writes PayShotCut.Pay; the main-group bkPay writes MainShotCut.Pay.
                PayShotCut.Get().Pay = key;
                PayShotCut.Get().Save();
            };
            bkHangupOrder.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkHangupOrder))
                {
                    return;
                }

                // bkHangupOrder writes PayShotCut.HangupOrder, which is separate from
                // MainShotCut.HangupOrder used by bkHangup.
                PayShotCut.Get().HangupOrder = key;
                PayShotCut.Get().Save();
            };
            bkDiscount.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkDiscount))
                {
                    return;
                }

                PayShotCut.Get().Discount = key;
                PayShotCut.Get().Save();
            };
            bkErase.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkErase))
                {
                    return;
                }

                PayShotCut.Get().Erase = key;
                PayShotCut.Get().Save();
            };
            bkCoupon.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkCoupon))
                {
                    return;
                }

                PayShotCut.Get().Coupon = key;
                PayShotCut.Get().Save();
            };
            MTCoupon.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, MTCoupon))
                {
                    return;
                }

                PayShotCut.Get().MTCoupon = key;
                PayShotCut.Get().Save();
            };

            DYCoupon.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, DYCoupon))
                {
                    return;
                }

                PayShotCut.Get().DYCoupon = key;
                PayShotCut.Get().Save();
            };
            WriteOff.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, WriteOff))
                {
                    return;
                }

                PayShotCut.Get().WriteOff = key;
                PayShotCut.Get().Save();
            };
            bkBargain.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkBargain))
                {
                    return;
                }

                PayShotCut.Get().Bargain = key;
                PayShotCut.Get().Save();
            };
            bkMemberSaveChangPrice.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkMemberSaveChangPrice))
                {
                    return;
                }

                // bkMemberSaveChangPrice maps to SaveChangePrice, a name that differs from the
                // control's.
                PayShotCut.Get().SaveChangePrice = key;
                PayShotCut.Get().Save();
            };
            bkPrintReceipt.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkPrintReceipt))
                {
                    return;
                }

                // The pay store's property is named bkPrintReceipt, like the control.
                PayShotCut.Get().bkPrintReceipt = key;
                PayShotCut.Get().Save();
            };
            bkAddVipPay.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, bkAddVipPay))
                {
                    return;
                }

                PayShotCut.Get().bkAddVipPay = key;
                PayShotCut.Get().Save();
            };

            EraseDime.KeyBindListener = (originKey, key) =>
            {
                if (CheckPayAlreadyExits(originKey, key, EraseDime))
                {
                    return;
                }

                // EraseDime is the last pay control in both InitData and RefreshKey, and its
                // pairing matches here.
                PayShotCut.Get().EraseDime = key;
                PayShotCut.Get().Save();
            };
        }

        /// <summary>
        /// Adds one rule on top of the base key rules. In WPF, Key.Return and Key.Enter are the
        /// same enum value, so Enter is caught by this case too. For that key the method returns
        /// false after a warning toast; every other key gets whatever the base method returns.
        /// </summary>
        protected override bool CheckKeyEnable(KeyEventArgs e)
        {
            var key = e.Key;
            switch (key)
            {
                case Key.Return:
                    // The {0} placeholder is filled with the key's enum name, so the message shows
                    // the rejected key.
                    Toast.Waring(string.Format("不能将{0}作为快捷键", key), 2);
                    return false;
                default:
                    return base.CheckKeyEnable(e);
            }
        }

        /// <summary>
        /// Runs from the bgnReset button. It calls the static Reset on both stores and then reads
        /// them back into the controls, so each control shows the key its store holds after the
        /// reset.
        /// </summary>
        protected override void Reset()
        {
            MainShotCut.Reset();
            PayShotCut.Reset();
            // RefreshKey calls Get() again for each store, so it picks up whatever state the two
            // Reset calls left.
            RefreshKey();
        }

        /// <summary>
        /// Runs from the clearReset button. It is not an override, and in the code shown here it
        /// has no other caller. It follows the same steps as Reset: both stores first, then
        /// RefreshKey.
        /// </summary>
        protected void ClearReset()
        {
            MainShotCut.ClearReset();
            PayShotCut.ClearReset();
            RefreshKey();
        }
    }
}
