/*
 * Lets the user search pictures for a product by name and colour, one page at a time, and returns
 * the chosen picture's address. Changing the colour resets to page one, and the page buttons move
 * NowPage before reloading. Each load posts the search text, a colour code and an offset to the
 * picture endpoint, then fills the list from the reply. Clicking a list item passes its middleURL
 * to the listener set through SetListener and closes the dialog.
 */
using HandyControl.Controls;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;
using Window = System.Windows.Window;

namespace lorverel.view.dialog
{
#nullable enable

    public partial class ShowSelectedProImgDialog : BaseDialog
    {
        private string ProName;
        /// <summary>
        /// Page number starting at 1. The request offset is (NowPage - 1) * 30, so page 3 sends
        /// "60".
        /// </summary>
        private int NowPage = 1;
        private Action<string>? mAction;

        public ShowSelectedProImgDialog(string name, Window window) : base(window)
        {
            ProName = name;
            InitializeComponent();
        }

        protected override void InitData()
        {
            // These names must match the keys of the switch in LoadingProImg, or a colour falls
            // through to code "0".
            cbSelectedColour.ItemsSource = new List<string>() { "全部", "白色", "黑色", "粉色", "蓝色", "红色", "黄色", "紫色", "绿色", "青色", "橘色", "褐色" };
            cbSelectedColour.Text = "全部";
        }

        protected override void InitView()
        {
            cbSelectedColour.SelectionChanged += (sender, args) =>
            {
                NowPage = 1;
                LoadingProImg();
                args.Handled = true;
            };
            btPrePage.Click += (sender, args) =>
            {
                // Stops the page from going below one. The next button has no upper bound here.
                if (NowPage > 1) 
                {
                    NowPage--;
                    LoadingProImg();
                }
                args.Handled = true;
            };
            btNextPage.Click += (sender, args) =>
            {
                NowPage++;
                LoadingProImg();
                args.Handled = true;
            };
            ViewOnClick.OnClickDown(bdClose, (sender, args) =>
            {
                Close();
                args.Handled = true;
            });
            // The search box starts with the product name. LoadingProImg reads the box, so any
            // edits apply on the next load.
            tbInput.Text = ProName;

            LoadingProImg();
        }

        public void SetListener(Action<string> action)
        {
            mAction = action;
        }

        private void LoadingProImg()
        {
            string? input = tbInput.Text;
            // Empty input shows a warning and sends no request.
            if (input.IsEmpty()) { Toast.WaringGlobal("请填写商品名称"); return; }

            // Maps each colour name to a fixed code. An unknown selection falls through to "0",
            // the same code as "全部".
            string ic = (
                (string)cbSelectedColour.SelectedValue switch
                {
                    "全部" => "0",
                    "白色" => "1024",
                    "黑色" => "512",
                    "粉色" => "64",
                    "蓝色" => "16",
                    "红色" => "1",
                    "黄色" => "2",
                    "紫色" => "32",
                    "绿色" => "4",
                    "青色" => "8",
                    "橘色" => "256",
                    "褐色" => "128",
                    _ => "0"
                });

            ParamsMap map = Map().Put("ic", ic);
            string pn = ((NowPage - 1) * 30).ToString();
            map.Put("pn", pn);
            map.Put("searchVal", input);

            HttpRequester.Post<GetBaiduProImgResult>(ApiClient.GET_BAIDU_PICTYRE, map, (res) =>
            {
                if (res.IsSucceed())
                {
                    BaiduProImgResult d = JsonUtils.FromJson<BaiduProImgResult>(res.result);
                    lbProductImgList.ItemsSource = d.data;
                    // The page label is updated only after a successful reply.
                    tbNowPage.Text = NowPage.ToString();
                }
                else Toast.WaringGlobal("获取商品图片失败：" + res.getErrMsg());
            }, null);
        }

        private void OnClickSelectedImg(object sender, MouseButtonEventArgs e)
        {
            // Clicks that land outside any list item are ignored.
            if (ItemsControl.ContainerFromElement(lbProductImgList, e.OriginalSource as DependencyObject) is not ListBoxItem item) return;
            if (item.DataContext is BaiduProImg img)
            {
                mAction?.Invoke(img.middleURL);
                e.Handled = true;
                Close();
            }
            else e.Handled = true;
        }
    }
}
