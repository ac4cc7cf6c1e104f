/*
 * Lets the user pick products from the current order, give each a quantity and hand the picked
 * ones back as MTAndDyPro entries. InitData fills proList with the results of Copy() on each order
 * product, and the list view binds to proList, so checking a row and editing its quantity act on
 * those returned objects. A row click (OnClickVoucher) or SelectedVoucher goes through
 * EditNeedNum, which either unchecks a checked row or opens an InputPriceDialog whose callback
 * stores a positive quantity and checks the row. OnEnter gathers the checked rows, passes them to
 * the callback given to SetListener and closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using lorverel.hotkey;
using lorverel.module.order;
using lorverel.net.result;
using lorverel.util;
using lorverel.view.dialog.InputDialog;

namespace lorverel.view.dialog
{
    /// <summary>
    /// MTAndDYSelectedProDialog.xaml 的交互逻辑
    /// </summary>
    public partial class MTAndDYSelectedProDialog : BaseDialog
    {
        public Action<List<MTAndDyPro>> _mAction { get; set; }
        public List<lorverel.module.order.model.OrderPro> proList;

        public MTAndDYSelectedProDialog(Window window) : base(window)
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            proList = new List<lorverel.module.order.model.OrderPro>();

            var tList = new List<lorverel.module.order.model.OrderPro>(OrderManager.Get().GetPros());
            if (tList != null && tList.Count > 0)
            {
                foreach (var item in tList)
                {
                    // proList holds what Copy() returns, not the order's own product objects.
                    proList.Add(item.Copy());
                }
            }
            lvOrderPro.ItemsSource = proList;

        }

        protected override void InitView()
        {
            ViewOnClick.OnClickDown(crlBack, (sender, args) =>
            {
                Close();

                args.Handled = true;
            });
            btCancle.Click += (sender, args) =>
            {
                Close();
                args.Handled = true;
            };
            btEnter.Click += (sender, args) =>
            {
                OnEnter();
                args.Handled = true;
            };

            lvOrderPro.PreviewKeyDown += EditOnPreviewKeyDown;
            // The first row is selected so Up and Down navigation has a starting point.
            if (lvOrderPro.HasItems) lvOrderPro.SelectedIndex = 0;
        }

        private void EditOnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Key presses go to HotKeyManager along with this dialog.
            HotKeyManager.Get().Handle(this, e, true);
        }

        public void SetListener(Action<List<MTAndDyPro>> action)
        {
            _mAction = action;
        }

        private void Down()
        {
            if (!lvOrderPro.HasItems) return;
            lvOrderPro.Focus();
            var i = lvOrderPro.SelectedIndex;
            // Down stops at the last row: with 5 rows, index 4 stays at 4.
            if (i >= lvOrderPro.Items.Count - 1) return;
            lvOrderPro.SelectedIndex = i + 1;
            OnAutoScrollToCurrentItem(lvOrderPro, i + 1);
        }

        private void Up()
        {
            if (!lvOrderPro.HasItems) return;
            lvOrderPro.Focus();
            var i = lvOrderPro.SelectedIndex;
            // Up stops at the first row, so index 0 stays at 0.
            if (i == 0) return;
            lvOrderPro.SelectedIndex = i - 1;
            OnAutoScrollToCurrentItem(lvOrderPro, i - 1);
        }

        /// <summary>
        /// 列表滚动自动滑动到当前显示项
        /// </summary>
        public static void OnAutoScrollToCurrentItem(ListBox listBox, int index)
        {
            // The index must lie in 0..Count-1 before ScrollIntoView is given the item at that
            // index.
            if (listBox?.Items != null && listBox.Items.Count > index && index >= 0)
                listBox.ScrollIntoView(listBox.Items[index]);
        }

        private void OnEnter()
        {
            // Only checked rows are kept, each becoming an entry with its ProId, its Num formatted
            // by Format3 and an empty sku_no.
            var result = proList.Where(pro => pro.isCheck).ToList().Select(pro => new MTAndDyPro()
            {
                proid = pro.ProId,
                num = pro.Num.Format3(),
                sku_no = "",
            }).ToList();
            // The listener may be unset, and the dialog closes in either case.
            _mAction?.Invoke(result);
            Close();
        }

        private void OnClickVoucher(object sender, MouseButtonEventArgs e)
        {
            // ContainerFromElement walks up from the clicked element to its ListBoxItem; a click
            // outside any row yields null and is ignored.
            var tListBoxItem = ItemsControl.ContainerFromElement(lvOrderPro, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (tListBoxItem == null) return;
            var pro = tListBoxItem.DataContext as lorverel.module.order.model.OrderPro;
            if (pro != null) EditNeedNum(pro);
            e.Handled = true;
        }

        private void SelectedVoucher()
        {
            var selectedItem = lvOrderPro.SelectedItem;
            var pro = selectedItem as lorverel.module.order.model.OrderPro;
            if (pro == null) return;
            EditNeedNum(pro);
            // Items.Refresh makes the list show the changed check state and quantity.
            lvOrderPro.Items.Refresh();
        }

        private void EditNeedNum(lorverel.module.order.model.OrderPro pro)
        {
            // Activating a checked row unchecks it without a prompt, so each row toggles between
            // the two states.
            if (pro.isCheck)
            {
                pro.isCheck = false;
                lvOrderPro.Items.Refresh();
                return;
            }
            var dialog = new InputPriceDialog(this)
            {
                tvHint = { Text = $"输入商品数量:{pro.Name}" }
            };
            // The input is prefilled with the row's current quantity.
            dialog.tvInput.Text = pro.Num.Format();
            dialog.SetAction(s =>
            {
                var num = DecimalUtils.Trim(s, 2);
                // A quantity of zero or below shows a warning and returns false, leaving pro
                // unchanged and unchecked.
                if (num <= 0)
                {
                    ToastWaring("数量错误,请重新输入");
                    return false;
                }

                pro.Num = num;
                pro.isCheck = true;
                lvOrderPro.Items.Refresh();
                return true;
            });
            dialog.ShowDialog();
        }
    }
}
