/*
 * Shows the product categories as a list of top-level entries, each able to expand into child
 * categories, and lets the user create, edit or delete entries at either level. Create and edit
 * open CreatOrEditProClassDialog. Deletes are posted straight to the server after a confirmation
 * prompt. Each successful change calls LoadProClass, which re-fetches the category list, stores it
 * locally and, except after deletes, rebuilds the list through InitData. Clicks on child rows set
 * the shared IsHandled flag so that the same click reaching a row-level handler is ignored once.
 * On close, the listener learns whether any reload happened.
 */
using lorverel.Annotations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.Result;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.view.dialog
{
    /// <summary>
    /// EditProClassDialog.xaml 的交互逻辑
    /// </summary>
    public partial class EditProClassDialog : BaseDialog, INotifyPropertyChanged
    {


        /// <summary>
        /// Bound collection of top-level categories; replacing it raises PropertyChanged, but
        /// InitData also assigns it to the list's ItemsSource directly.
        /// </summary>
        public ObservableCollection<lorverel.module.product.model.ProGeneralities> mProGeneralities
        {
            get => _MProGeneralities;
            set
            {
                _MProGeneralities = value;
                OnPropertyChanged(nameof(mProGeneralities));
            }
        }
        private string _mCateId;
        public ObservableCollection<lorverel.module.product.model.Cate> mCates
        {
            get => _mCates;
            set
            {
                _mCates = value;
                OnPropertyChanged(nameof(mCates));
            }
        }


        /// <summary>
        /// Set by LoadProClass and never cleared, so it records whether any reload happened while
        /// the dialog was open.
        /// </summary>
        bool IsRefresh = false;
        /// <summary>
        /// Listener registered through SetListen; OnClosed invokes it with IsRefresh.
        /// </summary>
        Action<bool> Action;
        public EditProClassDialog(Window window) : base(window)
        {
            InitializeComponent();
        }
        /// <summary>
        /// 初始化数据
        /// </summary>
        protected override void InitData()
        {
            // Takes a fresh copy of the configured category list, then binds it and forces the
            // rows to redraw.
            mProGeneralities = new ObservableCollection<module.product.model.ProGeneralities>(module.shop.ShopConfigUtils.Get().GetProGeneralitiesList());
            lvProGeneralitiesList.ItemsSource = mProGeneralities;
            lvProGeneralitiesList.Items.Refresh();
        }

        protected override void InitView()
        {
            FullScreen(false);

            //退出
            bdClose.OnClickDown((sender, args) =>
            {
                Close();
                args.Handled = true;
            });
            // Creating a top-level category: the new dialog gets no parent entry and no child
            // category, and its flag is true.
            bdCreatProClass.OnClickDown((sender, args) =>
           {
               CreatProClass();
               args.Handled = true;
           });
        }

        public void SetListen(Action<bool> action)
        {
            this.Action = action;
        }
        
        private void CreatProClass()
        {
            CreatOrEditProClassDialog dialog = new CreatOrEditProClassDialog(this, null, null,true);
            dialog.SetListen(b =>
            {
                // Reloads only when the child dialog reports a saved change.
                if (b) LoadProClass();
            });
            dialog.ShowDialog();
        }

        /// <summary>
        /// One-shot flag shared by every handler. Child-row handlers set it, and the next row-level
        /// handler to run clears it and does nothing, so one click on a child row does not also
        /// trigger the parent row's action.
        /// </summary>
        private bool IsHandled = false;

        private void OnClickGeneralities(object sender, MouseButtonEventArgs e)
        {
            // Consumes the flag left by a child-row click and swallows this event instead of
            // acting on the parent row.
            if (IsHandled)
            {
                IsHandled = false;
                e.Handled = true;
                return;
            }
            // Walks up from the clicked element to its ListBoxItem; clicks outside any row return
            // without marking the event handled.
            var lbi = ItemsControl.ContainerFromElement(lvProGeneralitiesList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (lbi == null) return;
            var item = lbi.DataContext as lorverel.module.product.model.ProGeneralities;
            if (item != null)
            {
                // Toggles expansion and copies that entry's children into mCates for display.
                item.IsShowChild = !item.IsShowChild;
                mCates = new ObservableCollection<module.product.model.Cate>(item.child);
                _mCateId = item.id;

                // Items.Refresh redraws the rows so the toggled IsShowChild state becomes visible.
                lvProGeneralitiesList.Items.Refresh();
            }
            e.Handled = true;
        }

        private void OnClickCateList(object sender, MouseButtonEventArgs e)
        {
            // Clears the list selection so selecting a child row does not leave its parent row
            // highlighted.
            lvProGeneralitiesList.SelectedIndex = -1;
            Border item = (Border)sender;
            var cate = (module.product.model.Cate)item.DataContext;
            _mCateId = cate?.id;
            // Tells the row-level handler that runs next for this click to skip its action.
            IsHandled = true;
        }

        private void OnClickEditProClass(object sender, MouseButtonEventArgs e)
        {
            if (IsHandled)
            {
                IsHandled = false;
                e.Handled = true;
                return;
            }
            var lbi = ItemsControl.ContainerFromElement(lvProGeneralitiesList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (lbi == null) return;
            var item = lbi.DataContext as lorverel.module.product.model.ProGeneralities;
            if (item != null)
            {
                // Edits the top-level entry itself: the entry is passed as the parent, with no
                // child category and the flag false.
                CreatOrEditProClassDialog dialog = new CreatOrEditProClassDialog(this, item, null,false);
                dialog.SetListen(b =>
                {
                    if (b) LoadProClass();
                });
                dialog.ShowDialog();
            }
            e.Handled = true;
        }

        private void OnClickEditProClassV2(object sender, MouseButtonEventArgs e)
        {
            Border item = (Border)sender;
            var cate = (module.product.model.Cate)item.DataContext;
            _mCateId = cate?.id;
            IsHandled = true;
            // Edits a child category: it is passed in the child slot with no parent and the flag
            // false.
            CreatOrEditProClassDialog dialog = new CreatOrEditProClassDialog(this, null, cate, false);
            dialog.SetListen(b =>
            {
                if (b) LoadProClass();
            });
            dialog.ShowDialog();
        }

        private void OnClickCreatPro(object sender, MouseButtonEventArgs e)
        {
            if (IsHandled)
            {
                IsHandled = false;
                e.Handled = true;
                return;
            }
            var lbi = ItemsControl.ContainerFromElement(lvProGeneralitiesList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (lbi == null) return;
            var item = lbi.DataContext as lorverel.module.product.model.ProGeneralities;
            if (item != null)
            {
                // Same parent argument as editing, but with the flag true, so this opens creation
                // under the clicked entry.
                CreatOrEditProClassDialog dialog = new CreatOrEditProClassDialog(this, item, null, true);
                dialog.SetListen(b =>
                {
                    if (b) LoadProClass();
                });
                dialog.ShowDialog();
            }
            e.Handled = true;
        }

        private void OnClickDeletePro(object sender, MouseButtonEventArgs e)
        {
            if (IsHandled)
            {
                IsHandled = false;
                e.Handled = true;
                return;
            }
            var lbi = ItemsControl.ContainerFromElement(lvProGeneralitiesList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (lbi == null) return;
            var item = lbi.DataContext as lorverel.module.product.model.ProGeneralities;
            if (item != null)
            {
                //根据id删除分类
                this.AlertDialog($"确定删除分类{item.category_name}吗", () =>
                {
                    // The server receives the ids as a JSON array, here holding a single id.
                    var map = Map("data", JsonUtils.ToJson(new List<string>(){ item.id}));
                    var result = HttpRequester.PostSync<BaseResult>(ApiClient.DELETE_CATEGORY, map);
                    if (result.IsSucceed())
                    {
                        // Passing true re-fetches and caches the list without rebuilding it, so
                        // the entry is then removed from the bound collection locally instead.
                        LoadProClass(true);
                        Toast.SuccessGlobal("删除成功");
                        mProGeneralities.Remove(item);
                        lvProGeneralitiesList.Items.Refresh();
                    }
                    else
                    {
                        Toast.WaringGlobal("删除失败：" + result.getErrMsg());
                    }
                }, null, "确定", "取消");
            }
            e.Handled = true;
        }


        private void OnClickDeleteProV2(object sender, MouseButtonEventArgs e)
        {        
            Border item = (Border)sender;
            var cate = (module.product.model.Cate)item.DataContext;
            _mCateId = cate?.id;
            IsHandled = true;
            this.AlertDialog($"确定删除分类{cate?.category_name}吗", () =>
            {
                var map = Map("data", JsonUtils.ToJson(new List<string>() { cate?.id }));
                var result = HttpRequester.PostSync<BaseResult>(ApiClient.DELETE_CATEGORY, map);
                if (result.IsSucceed())
                {
                    LoadProClass(true);
                    Toast.SuccessGlobal("删除成功");

                    // Inside the confirmation callback, the original click source is used again to
                    // find the parent row whose child list holds the deleted category; if no row
                    // is found, the method returns before Items.Refresh.
                    var lbi = ItemsControl.ContainerFromElement(lvProGeneralitiesList, e.OriginalSource as DependencyObject) as ListBoxItem;
                    if (lbi == null) return;
                    var item_v2 = lbi.DataContext as lorverel.module.product.model.ProGeneralities;
                    if (item_v2 != null)
                    {
                        item_v2.child.Remove(cate);
                    }
                    lvProGeneralitiesList.Items.Refresh();
                }
                else
                {
                    Toast.WaringGlobal("删除失败：" + result.getErrMsg());
                }
            }, null, "确定", "取消");
           
        }

        /// <summary>
        /// Posts the category request with no parameters and caches the result under the same key
        /// name only on success. The refresh flag is set even when the request fails.
        /// </summary>
        private void LoadProClass(bool isDelete = false)
        {
            IsRefresh = true;
            GetCateListResult result = HttpRequester.PostSync<GetCateListResult>(ApiClient.GET_CATELIST_V2, null);
            //获取商品分类本地存储
            if (result.IsSucceed()) LocalData.PutObj("GET_CATELIST_V2", result.result);
            // Deletes skip the rebuild because the caller updates the collections itself.
            if (!isDelete) InitData();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // Reports to the listener before the base close handling runs.
            var  isRefresh = IsRefresh;
            Action?.Invoke(isRefresh);
            base.OnClosed(e);
        }

        #region Implementation of INotifyPropertyChanged

        /// <inheritdoc />
        public event PropertyChangedEventHandler PropertyChanged;

        private ObservableCollection<lorverel.module.product.model.ProGeneralities> _MProGeneralities;
        private ObservableCollection<module.product.model.Cate> _mCates;

        /// <summary>
        /// The caller's member name fills propertyName when no name is passed.
        /// </summary>
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
