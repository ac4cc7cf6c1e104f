/*
 * Shows and edits a shop's local flash-buy settings: on load it sends three independent posts, for
 * the shop config, the promoter's phone number and the service status, and each callback fills its
 * own part of the view only on success. The config callback copies the server's delivery rules
 * into mDeliveryInfoList, which the list view shows and the add and remove buttons grow or shrink.
 * Saving reads the edited fields and list rows back, checks them and posts them as JSON. It is
 * allowed only while IsOpenService is true, and activating a code re-runs the load to refresh that
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using lorverel.module.setting;
using lorverel.module.shop.model;
using lorverel.util;
using lorverel.view.window;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.net.Result;

namespace lorverel.view.control.menumain.takeoutmenu
{
    /// <summary>
    /// IflashbuyFragment.xaml 的交互逻辑
    /// </summary>
    public partial class IflashbuyFragment : BaseUserControl
    {
        /// <summary>
        /// Last config from the server; save reuses its coordinates and free-delivery price, which
        /// the view does not edit.
        /// </summary>
        private IflashbuyShopConfig mIflashbuyShopConfig;
        /// <summary>
        /// The same instance becomes the list view's ItemsSource, so it is edited in place and
        /// followed by Items.Refresh, because a List raises no change notifications.
        /// </summary>
        private List<DeliveryInfo> mDeliveryInfoList = new List<DeliveryInfo>();
        /// <summary>
        /// Set from the service-status reply; it gates both saving and activation.
        /// </summary>
        private bool IsOpenService = false;
        public IflashbuyFragment()
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
            ParamsMap map = Map();
            HttpRequester.Post<GetIflashbuyShopConfigResult>(ApiClient.GET_SHOP_CONFIG, map, data =>
            {
                if (!data.IsSucceed())
                {
                    return;
                }
                mIflashbuyShopConfig= data.result;
                RefreShUI();
            }); 
            
            HttpRequester.Post<getPromotersTelResult>(ApiClient.GET_PROMOTERS_TEL, map, data =>
            {
                if (!data.IsSucceed())
                {
                    return;
                }
                tbBuyShangou.Text = "购买本地闪购请联系：" + data.result;
            });
            
            // The "code" entry is put on the shared map after the first two posts are sent.
            map.Put("code", "LORSALIA_MALL");
            HttpRequester.Post<GetServiceSurplusResult>(ApiClient.GET_SERVICE_SURPLUS, map, data =>
            {
                if (!data.IsSucceed())
                {
                    return;
                }

                // When the service is closed, the remaining-days panel keeps its current
                // visibility.
                IsOpenService = data.open;
                if (!IsOpenService)
                {
                    return;
                }
                tbResidueDay.Text = data.surplus;
                spServiceInfo.Visibility = Visibility.Visible;
            });
        }
        
        protected override void InitView()
        {
            ViewOnClick.OnClickDown(bdAddDeliveryInfo, (sender, args) =>
            {
                // Needs a first row to scale from, and caps the list at four rows.
                if (mDeliveryInfoList.Count > 0 && mDeliveryInfoList.Count < 4)
                {
                    DeliveryInfo deliveryInfo = new DeliveryInfo();
                    // Each new row multiplies the first row's values, as numbers from Trim(2), by
                    // the new row count; from a first row of 1, 1, 30 the second row is 2, 2, 60
                    // and the third is 3, 3, 90.
                    deliveryInfo.delivery_distance = (mDeliveryInfoList[0].delivery_distance.Trim(2) * (mDeliveryInfoList.Count + 1)).ToString(CultureInfo.InvariantCulture);
                    deliveryInfo.delivery_price = (mDeliveryInfoList[0].delivery_price.Trim(2) * (mDeliveryInfoList.Count + 1)).ToString(CultureInfo.InvariantCulture);
                    deliveryInfo.delivery_time = (mDeliveryInfoList[0].delivery_time.Trim(2) * (mDeliveryInfoList.Count + 1)).ToString(CultureInfo.InvariantCulture);

                    mDeliveryInfoList.Add(deliveryInfo);
                    lvDeliveryInfo.Items.Refresh();
                    OnAutoScrollToCurrentItem(lvDeliveryInfo, mDeliveryInfoList.Count - 1);
                }

                args.Handled = true;
            });
            ViewOnClick.OnClickDown(bdReduceDeliveryInfo, (sender, args) =>
            {
                // Keeps at least one row, so adding can always scale from row 0.
                if (mDeliveryInfoList.Count > 1)
                {
                    mDeliveryInfoList.RemoveAt(mDeliveryInfoList.Count - 1);
                    lvDeliveryInfo.Items.Refresh();
                    OnAutoScrollToCurrentItem(lvDeliveryInfo, mDeliveryInfoList.Count - 1);
                }
                args.Handled = true;
            });

            btSaceShopConfig.Click += (sender, args) =>
            {
                SaceShopConfig();
                args.Handled = true;
            };
            
            btActitaveService.Click += (sender, args) =>
            {
                ActitaveService();
                args.Handled = true;
            };

            ViewOnClick.OnClickDown(spWorkTime, (sender, args) =>
            {
                ShowTimeSelectedWindows();
                args.Handled = true;
            });
            
            // Re-runs the whole load to re-query the service status.
            ViewOnClick.OnClickDown(tbQueryStatus, (sender, args) =>
            {
                InitData();
                args.Handled = true;
            });
        }

        private void RefreShUI()
        {
            IflashbuyShopConfig config = mIflashbuyShopConfig;
            tbShopName.Text = config.shop_name;
            tbShopTel.Text = config.tel;
            tbShopAddress.Text = config.address;
            tbWorkTime.Text = config.work_time;
            tbMinDeliveryAmount.Text = config.delivery_limit;
            tbDeliveryRange.Text = config.delivery_distance;
            tbWorkTime.Text = config.work_time;
            imgQRCode.Source= ConvertPathToImageSource(config?.lorsalia_mall_qrcode);
            // Rebinding and then clearing the same list makes the view show the rows rebuilt
            // below.
            lvDeliveryInfo.ItemsSource = mDeliveryInfoList;
            mDeliveryInfoList.Clear();
            var deliveryList = config.delivery_range; 
            if (deliveryList?.Count > 0)
            {
                // Each server entry is "distance,price,time"; for example "2,3,45" gives distance
                // 2, price 3, time 45.
                foreach (var deliveryInfo in deliveryList.Select(str => str.Split(','))
                    .Select(strings => new DeliveryInfo() {delivery_distance = strings?[0], delivery_price = strings?[1], delivery_time = strings?[2]}))
                {
                    mDeliveryInfoList.Add(deliveryInfo);
                }

                lvDeliveryInfo.Items.Refresh();
            }
            else
            {
                // With no server rules, a single default row is seeded so the add button has a
                // base.
                mDeliveryInfoList.Add(new DeliveryInfo() {delivery_distance = "1", delivery_price = "1", delivery_time = "30"});
                lvDeliveryInfo.Items.Refresh();
            }
        }

        public ImageSource ConvertPathToImageSource(string path)
        {
            // An empty path gives no image instead of building a Uri.
            if (path.IsEmpty())
            {
                return null;
            }
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path, UriKind.Absolute);
            image.EndInit();
            return image;
        }


        /// <summary>
        /// Returns without scrolling for a null list, or an index outside the items, such as -1 on
        /// an empty list.
        /// </summary>
        private static void OnAutoScrollToCurrentItem(ListBox listBox, int index)
        {
            if (listBox?.Items == null || listBox.Items.Count <= index || index < 0)
            {
                return;
            }
            listBox.ScrollIntoView(listBox.Items[index]);
        }

        private void ActitaveService()
        {
            if (IsOpenService)
            {
                Toast.WaringGlobal("当前店铺已激活，无需再次激活", 2);
                return;
            }
            string code = tbActitaveCode.Text;
            if (code.IsEmpty())
            {
                Toast.WaringGlobal("请先填写激活码", 2);
                return;
            }
            ParamsMap map = Map("activate_code", code);
            HttpRequester.Post<BaseResult>(ApiClient.ACTIVATE_SERVICE_BY_CODE, map, data =>
            {
                if (!data.IsSucceed())
                {
                    //失败
                    Toast.WaringGlobal(data.getErrMsg(), 2);
                }
                else
                {
                    // Reloading picks up the new open state and the remaining days.
                    InitData();
                }
            });
        }

        private void ShowTimeSelectedWindows()
        {
            // The dialog starts from the current text, and ShowDialog blocks until it closes.
            var timeSelectedWindows = new TimeSelectedWindows(tbWorkTime.Text);
            timeSelectedWindows.SetListener((str =>
            {
                // An empty choice leaves the existing work time unchanged.
                if (str.NotEmpty()) 
                    tbWorkTime.Text = str;
            }));
            timeSelectedWindows.ShowDialog();
        }

        private void SaceShopConfig()
        {
            if (!IsOpenService)
            {
                Toast.WaringGlobal("请先激活该服务", 2);
                return; 
            }
            
            
            List<string> deliveryRangeList = new List<string>();
            ItemCollection items = lvDeliveryInfo.Items;
            // Rows are joined back into the same "distance,price,time" form that RefreShUI splits.
            foreach (var item in items)
            {
                if (item is DeliveryInfo deliveryInfo)
                {
                    deliveryRangeList.Add(deliveryInfo.delivery_distance + "," + deliveryInfo.delivery_price + "," + deliveryInfo.delivery_time);
                }
            }
            
            var shopAddress = tbShopAddress.Text;
            var shopName = tbShopName.Text;
            var deliveryRange = tbDeliveryRange.Text;
            var minDeliveryAmount = tbMinDeliveryAmount.Text;
            var workTime = tbWorkTime.Text;
            var shopTel = tbShopTel.Text;
            
            // Fields are checked in this order, and only the first empty one is reported; nothing
            // is sent until all pass.
            if (shopName.IsEmpty())
            {
                Toast.WaringGlobal("请填写店铺名称", 2);
            } else if(shopAddress.IsEmpty())
            {
                Toast.WaringGlobal("请填写店铺地址", 2);
            } else if(deliveryRange.IsEmpty())
            {
                Toast.WaringGlobal("请填写配送范围", 2);
            } else if(minDeliveryAmount.IsEmpty())
            {
                Toast.WaringGlobal("请填写起送金额", 2);
            } else if(shopTel.IsEmpty())
            {
                Toast.WaringGlobal("请填写手机号码", 2);
            }else if(workTime.IsEmpty())
            {
                Toast.WaringGlobal("请填写营业时间", 2);
            }
            else
            {
                Map<string, object> params1 = new Map<string, object>();
                params1.Put("shop_name", shopName, KeyAlreadyExistAction.REPLACE);
                params1.Put("address", shopAddress, KeyAlreadyExistAction.REPLACE);
                params1.Put("tel", shopTel, KeyAlreadyExistAction.REPLACE);
                // These values come from the last loaded config and are null if none has loaded.
                params1.Put("location_lng", mIflashbuyShopConfig?.location_lng, KeyAlreadyExistAction.REPLACE);
                params1.Put("location_lat", mIflashbuyShopConfig?.location_lat, KeyAlreadyExistAction.REPLACE);
                params1.Put("delivery_limit", minDeliveryAmount, KeyAlreadyExistAction.REPLACE);
                params1.Put("delivery_free_price", mIflashbuyShopConfig?.delivery_free_price, KeyAlreadyExistAction.REPLACE);
                params1.Put("work_time", workTime, KeyAlreadyExistAction.REPLACE);
                params1.Put("delivery_distance", deliveryRange, KeyAlreadyExistAction.REPLACE);
                params1.Put("delivery_range", deliveryRangeList, KeyAlreadyExistAction.REPLACE);
                
                // The whole parameter map is sent as one JSON string under "data".
                ParamsMap map = Map("data", params1.ToJson());
                HttpRequester.Post<BaseResult>(ApiClient.SET_SHOP_CONFIG, map, data =>
                {
                    if (!data.IsSucceed())
                    {
                        //失败
                        Toast.WaringGlobal(data.getErrMsg(), 2);
                    }
                    else
                    {
                        Toast.SuccessGlobal("保存成功", 2);
                    }
                });
            }
        }
    }
}
