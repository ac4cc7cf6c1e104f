/*
 * Lets the user pay an order with a shopping card, read either from the IC card reader or typed in
 * by hand. The dialog registers itself as a reader watcher when it starts and unregisters when it
 * closes. Each card number, from either source, goes through OnClickQuery, which queries the card
 * through the task queue, rejects pre-sale cards, checks the card password when required and then
 * opens the result dialog with the amount to charge. The result dialog replies either to close
 * this dialog or to stay open for the next card.
 */
using System;
using System.Windows.Input;
using lorverel.hardware.reader;
using lorverel.module.order.model;
using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;
using lorverel.module.shop;
using lorverel.module.shoppingcard;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;
using lorverel.view.dialog.InputDialog;

namespace lorverel.view.dialog
{
    public partial class ShoppingCardPayDialog : BaseDialog, ReaderWatcher
    {
        private Action<PayMethod> mActionSucceed;
        private ShoppingCard mShoppingCard;

        private Order mOrder;
        private float mPrice;

        /// <summary>
        /// Set while a card query is in flight, so a second read or manual entry is ignored until
        /// the query callback clears it.
        /// </summary>
        private bool isQuery;
    
        public ShoppingCardPayDialog(System.Windows.Window owner = null, Order order = null, float price = 0) : base(owner)
        {
            mOrder = order;
            mPrice = price;
            
            InitializeComponent();
        }

        private string CardNo = "";

        protected override void InitData()
        {
            ICReaderManager.Get().RegisterWatcher(this);
            ICReaderManager.Get().OpenIfNotRunning();
        }

        protected override void InitView()
        {
            ViewOnClick.OnClickDown(bdClose, (object sender, MouseButtonEventArgs args) =>{
                Close();
                args.Handled = true;
            });

            ViewOnClick.OnClickDown(spManualInput, (object sender, MouseButtonEventArgs args) =>{
                ManualInput();
                args.Handled = true;
            });
        }

        public void SetListener(Action<PayMethod> action)
        {
            mActionSucceed = action;
        }

        /// <summary>
        /// Reader callbacks are moved onto the UI thread before the card number is stored and
        /// queried.
        /// </summary>
        public void OnReadSuc(string data)
        {
            if (!isClosed || !string.IsNullOrEmpty(data))
            {
                RunOnUiThread(() =>
                {
                    CardNo = data;
                    OnClickQuery();
                });
            }
        }

        public void OnReadFail(string errMsg)
        {
            if (!isClosed)
            {
                RunOnUiThread(() =>
                {
                    ToastWaring(errMsg, 2);
                });
            }
        }
        
        /// <summary>
        /// Unregistering here stops the reader from calling back into a dialog that has already
        /// closed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            ICReaderManager.Get().UnRegisterWatcher(this);
            base.OnClosed(e);
        }
        
        private void OnClickQuery()
        {
            if (isQuery) return;

            // Clears any card left from a previous query before the new lookup starts.
            mShoppingCard = null;

            string cardNo = this.CardNo;
            if (string.IsNullOrEmpty(cardNo))
            {
                ToastWaring("卡号不能为空",2);
            }
            else
            {
                isQuery = true;

                TaskManager.Get().Enqueue(new QueryShoppingCardTask(cardNo), (TaskResult<ShoppingCard> result) =>
                {
                    // If the dialog closed while the query was running, the callback returns
                    // before it touches isQuery or the UI.
                    if (isClosed) return;

                    isQuery = false;
                    if (result.IsSucceed)
                    {
                        ShoppingCard shoppingCard = result.Data;
                        if (shoppingCard.isPreSaleStatus())
                        {
                            ToastWaring("预售状态的购物卡不能直接使用，请先出售", 2);
                        }
                        else
                        {
                            //启用状态
                            var psw = shoppingCard.password;
                            // The password prompt appears only when the card has a password and
                            // the shop configuration requires verification; the prompt's action
                            // returns true, after applying the card, only when the entered text
                            // equals the password exactly.
                            if (!string.IsNullOrEmpty(psw) && ShopConfigUtils.Get().ShoppingCardPayNeedVerify())
                            {
                                ShoppingCardPswDialog dialog = new ShoppingCardPswDialog(this);
                                dialog.tvHint.Text = "请输入购物卡密码,卡号：" + shoppingCard.no;
                                dialog.SetAction(s => {
                                    if (!s.Equals(psw)) return false;

                                    ApplyShoppingcard(shoppingCard);
                                    return true;
                                });
                                dialog.ShowDialog();
                            }
                            else
                            {
                                ApplyShoppingcard(shoppingCard);
                            }
                        }
                    }
                    else
                    {
                        ToastWaring(result.ErrMsg, 2);
                    }
                });
            }
        }

        private void ManualInput()
        {
            new ManualInputDialog(this)
            {
                Action = s =>
                {
                    CardNo = s;
                    OnClickQuery();
                }
            }.ShowDialog();
        }

        private void ApplyShoppingcard(ShoppingCard shoppingcard)
        {
            mShoppingCard = shoppingcard;

            // Limits the amount to charge to the order's unpaid amount: a non-positive price, or
            // one that exceeds the unpaid amount by more than 0.0001, is replaced. For example,
            // with 100 unpaid, a price of 0 or 120 becomes 100, while 60 stays 60.
            float unpaidPrice = mOrder.getUnpaidPrice();
            if (mPrice <= 0f || mPrice - unpaidPrice > 0.0001)
                mPrice = unpaidPrice;

            new ShoppingCardPayResultDialog(this, mShoppingCard, mOrder, mPrice)
            {
                mActionSucceed = mActionSucceed,
                mAction = s =>
                {
                    // The 关闭 reply closes this dialog. The 下一张 reply keeps it open and resets the
                    // price to whatever is still unpaid, so the next card is charged only for the
                    // remainder.
                    switch (s)
                    {
                        case "关闭":
                            Close();
                            break;
                        case "下一张":
                            mPrice = mOrder.getUnpaidPrice();
                            break;
                    }
                }
            }.ShowDialog();
        }
    }
}
