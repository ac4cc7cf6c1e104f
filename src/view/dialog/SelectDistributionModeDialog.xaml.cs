/*
 * Shows a fixed two-entry list of delivery modes and reports the chosen mode's name through the
 * callback set by SetListion. InitData builds modeList before InitView binds it, wires the
 * handlers and selects the first entry. A left-button release on a list row and a click on the
 * confirm element both end in OnEnter, which closes the dialog and passes the selected name on.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.module.product.model;
using lorverel.util;

namespace lorverel.view.dialog
{
    /// <summary>
    /// SelectDistributionModeDialog.xaml 的交互逻辑
    /// </summary>
    public partial class SelectDistributionModeDialog : BaseDialog
    {
        private Action<string> Action;//数据传递 回调接口
        private List<modeName> modeList;

        public SelectDistributionModeDialog(System.Windows.Window owner) : base(owner)
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            modeList = new List<modeName>(){new modeName(){name = "自配送"}, new modeName(){name = "达达"}};
        }


        protected override void InitView()
        {
            lvModeList.ItemsSource = modeList;

            // The event's original source is usually a child element inside a row, so
            // ContainerFromElement walks up to the owning ListBoxItem; a click on empty list space
            // yields null and is ignored.
            lvModeList.PreviewMouseLeftButtonUp += (object sender, MouseButtonEventArgs args) =>
            {
                ListBoxItem item = ItemsControl.ContainerFromElement(lvModeList, args.OriginalSource as System.Windows.DependencyObject) as ListBoxItem;
                if (item == null)
                {
                    return;
                }

                item.IsSelected = true;
                OnEnter();

                args.Handled = true;
            };

            ViewOnClick.OnClickDown(tbClose, (object sender, MouseButtonEventArgs args) =>{
                Close();
                args.Handled = true;
            });

            ViewOnClick.OnClickDown(gclose, (object sender, MouseButtonEventArgs args) =>{
                Close();
                args.Handled = true;
            });


            ViewOnClick.OnClickDown(gEnter, (object sender, MouseButtonEventArgs args) => {
                OnEnter();
                args.Handled = true;
            });

            lvModeList.Focus();
            lvModeList.SelectedIndex = 0;
        }

        /// <summary>
        /// Moves the selection one row up and stops at the top; for example, index 1 becomes 0, and
        /// at index 0 nothing changes.
        /// </summary>
        public void Up()
        {
            lvModeList.Focus(); //获取焦点

            int selectIndex = lvModeList.SelectedIndex;
            if (selectIndex == 0) return;
            if (selectIndex > 0)
            {
                selectIndex--;
            }
            lvModeList.SelectedIndex = selectIndex;
        }

        /// <summary>
        /// Moves the selection one row down by incrementing SelectedIndex, and returns early when
        /// the list has no items.
        /// </summary>
        private void Down()
        {
            if (!lvModeList.HasItems) return;

            lvModeList.Focus(); //获取焦点

            int selectIndex = lvModeList.SelectedIndex;
            int count = lvModeList.Items.Count;

            if (selectIndex == count) return;

            if (selectIndex < count)
            {
                selectIndex++;
            }
            lvModeList.SelectedIndex = selectIndex;
        }

        /// <summary>
        /// Returns without closing when the selection is not a modeName; otherwise it closes the
        /// dialog first and then calls the callback with the mode's name.
        /// </summary>
        private void OnEnter()
        {

            object selectedItem = lvModeList.SelectedItem;
            if (!(selectedItem is modeName modeName))
            {
                return;
            }

            Close();
            Action(modeName.name);
        }

        public void SetListion(Action<string> action)
        {
            Action = action;
        }
    }
}
