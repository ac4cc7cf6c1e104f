/*
 * Shows live scale weight and, once per placement, asks the AI scale to recognise the goods, then
 * lists the matching catalogue products for the user to pick. Weight readings arrive through
 * OnGet: a reading above 10 triggers one AiMatch call, and a reading below 10 re-arms recognition
 * and clears the previous result list. Recognised codes are resolved through ProPool into
 * products, which are de-duplicated by bar code in mAIProMap and bound to lbProductList. User
 * choices and the close and zero buttons are passed to the owner as command strings ("关闭", "置零",
 * "添加") through the callback set by SetListerent.
 */
using HandyControl.Controls;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.hardware.scale.aiscale;
using lorverel.module.product;
using lorverel.module.product.model;
using lorverel.util;

namespace lorverel.view.control.menumain.mainwindow
{
    /// <summary>
    /// AIScaleDiscernFragment.xaml 的交互逻辑
    /// </summary>
    public partial class AIScaleDiscernFragment : BaseUserControl
    {
        /// <summary>
        /// Owner callback taking a command string and, for "添加" only, the chosen product.
        /// </summary>
        private Action<string, Product> OkAction;
        /// <summary>
        /// Recognised products keyed by bar code; it is emptied only when the weight drops below
        /// 10.
        /// </summary>
        private Map<string, Product> mAIProMap;

        /// <summary>
        /// True while the next reading above 10 may start a recognition; it is re-armed by a
        /// reading below 10.
        /// </summary>
        private bool _firstRecognize = true;

        public AIScaleDiscernFragment()
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            mAIProMap = new Map<string, Product>(); 
        }

        protected override void InitView()
        {
            ViewOnClick.OnClickDown(tbClose, (sender, args) =>
            {
                OkAction?.Invoke("关闭", null);
                args.Handled = true;
            });
            btSetZero.Click += (sender, args) =>
            {
                OkAction?.Invoke("置零", null);
                args.Handled = true;
            };
        }

        public void SetListerent(Action<string, Product> action)
        {
            this.OkAction = action;
        }

        private void OnClickProToAdd(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the clicked element to its ListBoxItem; clicks outside any item return
            // without marking the event handled.
            var target = ItemsControl.ContainerFromElement(lbProductList, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (target == null) return;
            var product = target.DataContext as Product;
            if (product != null)
            {
                OkAction?.Invoke("添加", product);
            }
            e.Handled = true;
        }

        public void OnGet(float weight)
        {
            // Shows the reading divided by 1000 with three decimals, e.g. 1500 becomes 1.500.
            tbWeight.Text = (weight / 1000f).Format3();
            // A reading of exactly 10 matches neither case, so it neither recognises nor resets.
            switch (weight)
            {
                case var n when n > 10:
                    {
                        if (!_firstRecognize) return;
                        var result = AiScaleManager.Get().AiMatch(false, weight);
                        // Cleared before the null check, so a failed or empty match is not retried
                        // until the weight falls below 10 again.
                        _firstRecognize = false;
                        if (result == null) return;
                        @global.Global.aiRequestId = result.requestId;
                        var data = result.data;
                        if (data != null && data.Count > 0)
                        {
                            AiRecognition(data);
                        }
                        else
                        {
                            Toast.WaringGlobal("未识别到商品，请点击商品添加学习", 2);
                        }
                        break;
                    }
                case var n when n < 10:
                    {
                        if (!_firstRecognize)
                            _firstRecognize = true;
                        if (mAIProMap.Count > 0)
                        {
                            mAIProMap.Clear();
                            // Restores the weight panel in place of the product list.
                            gScaleInfo.Visibility = Visibility.Visible;
                            lbProductList.Visibility = Visibility.Collapsed;
                        }
                        break;
                    }
            }
        }

        private void AiRecognition(List<ReturnPro> list)
        {
            if (list != null && list.Count > 0)
            {
                foreach (Product product in list.Select(p => ProPool.Get().GetProduct(p.code))
                            .Where(product => product != null))
                {
                    // Skips products whose bar code is already listed, so two codes resolving to
                    // the same product appear once.
                    if (mAIProMap.ContainsKey(product.bar_code))
                    {
                        continue;
                    }
                    else
                    {
                        mAIProMap.Put(product.bar_code, product, KeyAlreadyExistAction.REPLACE);
                    }
                }

                var products = mAIProMap.Values;
                if (products == null || products.Count <= 0)
                {
                    Toast.WaringGlobal("未识别到商品", 2);
                    // Nothing resolved to a known product, so the owner is told to close.
                    OkAction?.Invoke("关闭", null);
                }
                else
                    SetProFirstPaging(products.ToList());
            }
        }

        private void SetProFirstPaging(List<Product> products)
        {
            if (products == null)
                products = new List<Product>();
            if (products != null && products.Count > 0)
            {
                this.gScaleInfo.Visibility = Visibility.Collapsed;
                this.lbProductList.Visibility = Visibility.Visible;
            }
            this.lbProductList.ItemsSource = products;
            this.lbProductList.Items.Refresh();
        }
    }
}
