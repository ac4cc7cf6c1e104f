using System;
using System.Windows;
using lorverel.@global;
using lorverel.hardware;
using lorverel.module.shop;
using lorverel.net;
using lorverel.util;
using lorverel.view.dialog;
using lorverel.view.window;

namespace lorverel.view.control.menumain
{
    /// <summary>
    /// 更多：门店与设备信息栏，以及不在侧边菜单里的功能
    /// </summary>
    public partial class MoreMenuFragment : BaseUserControl
    {
        public MoreMenuFragment()
        {
            InitializeComponent();
        }

        protected override void InitData()
        {
        }

        protected override void InitView()
        {
            bdWaitGatheringOrder.OnClickDown((sender, args) =>
            {
                new WaitGatheringOrderDialog(Window.GetWindow(this)).ShowDialog();
                args.Handled = true;
            });
            bdQuickCreatProduct.OnClickDown((sender, args) =>
            {
                if (!ShopConfigUtils.Get().GetStaffAuth(Constant.AUTH_CREAT_PRODUCT))
                    Toast.WaringGlobal("没有新增商品的权限", 2);
                else
                    new QuickCreatProductDialog("", Window.GetWindow(this)).ShowDialog();
                args.Handled = true;
            });
            bdOpenCashBox.OnClickDown((sender, args) =>
            {
                if (ShopConfigUtils.Get().GetStaffAuth(Constant.AUTH_OPEN_CASHBOX))
                {
                    CashBoxUtils.OpenCashBox();
                    Reporter.Get().openCashBoxManual();
                }
                else
                {
                    Toast.WaringGlobal("没有主动开钱箱的权限", 2);
                }
                args.Handled = true;
            });
        }
    }
}
