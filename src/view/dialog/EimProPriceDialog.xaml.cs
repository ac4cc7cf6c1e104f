/*
 * Shows a product's name, barcode, image and a list of reference prices, with an editable
 * suggested retail price that clicking a list row fills in. Confirming checks the price and hands
 * the entered text to the listener set through SetListener.
 */
using RestSharp;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using lorverel.net;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.view.dialog
{
    /// <summary>
    /// EimProPriceDialog.xaml 的交互逻辑
    /// </summary>
    public partial class EimProPriceDialog : BaseDialog
    {

        private RimProPriceResult mRimProPriceResult;
        private Action<String> mAction;

        public EimProPriceDialog(RimProPriceResult result,Window window) : base(window)
        {
            this.mRimProPriceResult = result;
            InitializeComponent();
        }

        protected override void InitData()
        {
            
        }

        protected override void InitView()
        {
            tbClose.OnClickDown((sender, args) =>
            {
                Close();
                args.Handled = true;
            });
            bdClose.OnClickDown((sender, args) =>
            {
                Close();
                args.Handled = true;
            });
            bdEnter.OnClickDown((sender, args) =>
            {
                // Rejects a value of zero or less from DecimalUtils.Trim. The listener receives
                // the raw box text, not the trimmed value.
                var Price = DecimalUtils.Trim((tbSuggestPrice.Text), 2);
                if(Price <= 0f)
                {
                    Toast.WaringGlobal("建议零售价有误，请重新填写");
                    args.Handled = true;
                    return;
                }
                mAction?.Invoke(tbSuggestPrice.Text);
                Close();
                args.Handled = true;
            });

            tbProName.Text = mRimProPriceResult?.name;
            tbProBarcode.Text = "条码：" + mRimProPriceResult?.bar_code;
            // A missing result leaves the box empty.
            tbSuggestPrice.Text = mRimProPriceResult?.suggest_price.Format2() ?? "";
            imgPro.Source = GetPicUrl(mRimProPriceResult?.pic_url);
            lvRimProPrice.ItemsSource = mRimProPriceResult?.price_list;

        }

        private BitmapImage GetPicUrl(string pic_url)
        {
            // An empty picture address falls back to a fixed default image address.
            if (pic_url.IsEmpty()) pic_url = "https://images.example/uploads/images/default.jpg";
            return new BitmapImage(new Uri(pic_url));
        }

        public void SetListener(Action<string> action)
        {
            this.mAction = action;
        }

        private void OnClickSellingPrice(object sender, MouseButtonEventArgs e)
        {
            // Finds the clicked row, selects it and copies its UIPrice into the suggested price
            // box.
            var lbi = ItemsControl.ContainerFromElement(lvRimProPrice, e.OriginalSource as DependencyObject) as ListBoxItem;
            if (lbi == null) return;
            lbi.IsSelected = true;

            var item = lbi.DataContext as RimProPrice;
            if (item != null) tbSuggestPrice.Text = item.UIPrice;

            e.Handled = true;
        }


    }
}
