/*
 * Lets the cashier edit one order line's quantity, unit price and discount with an on-screen
 * keypad, then checks the edit and writes it back into the OrderPro. The constructor takes a
 * snapshot of the line's price and quantity. InitView fills the boxes and wires text handlers so
 * that unit price and discount recalculate each other, while RefreshUI keeps the total current.
 * Keypad callbacks feed Append and OnClickBackspace on whichever box SelectInputBox made current.
 * OnClickConfirm runs the gift, quantity, permission and promotion checks in order, then hands the
 * edited line to the listener set by SetListener. Scale callbacks OnGet, OnKeep and OnFloating
 * fill in the quantity for weighed goods and track whether the reading is steady.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using lorverel.module.runnable;
using lorverel.module.runnable.task;
using lorverel.module.runnable.task.result;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.product;
using lorverel.module.product.model;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.Result;
using lorverel.net.util;
using lorverel.util;
using lorverel.view.control.keyboard;
using lorverel.view.dialog;

namespace lorverel.view.control.menumain.mainwindow
{
    /// <summary>
    /// EditorProFragment.xaml 的交互逻辑
    /// </summary>
    public partial class EditorProFragment
        : BaseUserControl, IKeyboardEventListener
    {
        private OrderPro mOrderPro;

        /// <summary>
        /// Unit price at open, rounded to two decimals; it is the baseline the discount percentage
        /// is computed against and the value OnClickConfirm compares the edited price with.
        /// </summary>
        private float mOrderProPrice;
        /// <summary>
        /// Quantity at open; confirm compares the typed quantity with it to decide whether the
        /// quantity permission checks run, and a refund may not exceed its absolute value.
        /// </summary>
        private float mOrderProNum;

        /// <summary>
        /// Latest raw weight from the scale, as stored by OnGet; a positive value makes confirming
        /// a weighed item wait for a steady reading.
        /// </summary>
        private float mWeight = 0;

        private List<TextBox> mListTextBox;
        private TextBox mCurTextBox;
        /// <summary>
        /// When true, the next keypad key replaces the box text instead of appending, so the first
        /// press after selecting a box starts a fresh number.
        /// </summary>
        private bool mRestInput;
        /// <summary>
        /// An empty type selects the discount box on open; any other value selects the quantity
        /// box.
        /// </summary>
        private string mType;

        private SolidColorBrush BrushUnselect = new SolidColorBrush() { Color = Colors.LightGray };
        private SolidColorBrush BrushSelect = new SolidColorBrush() { Color = Color.FromRgb(255, 102, 51) };
        /// <summary>
        /// Set by OnKeep and cleared by OnFloating as scale events arrive.
        /// </summary>
        private bool isSteady = false;
        /// <summary>
        /// Receives (true, null) when the panel is closed without saving, and (true, line) after a
        /// confirmed edit or gift change.
        /// </summary>
        private Action<bool, OrderPro> Action;

        public EditorProFragment(OrderPro orderPro, string type = "")
        {
            mType = type;
            mOrderPro = orderPro;
            mOrderProPrice = orderPro.UIRealSinglePrice.Trim(2);
            mOrderProNum = orderPro.Num;
            InitializeComponent();
        }

        protected override void InitData()
        {
            // Only these three boxes take keypad input and share the selection highlight.
            mListTextBox = new List<TextBox> { tbQuantity, tbUnitPrice, tbDiscount };
            crlKeyboard.SetListener(this);
        }

        protected override void InitView()
        {
            tbProName.Text = mOrderPro.Name;
            tbRealPrice.Text = mOrderPro.OriginalPrice.Format();
            tbProBarcode.Text = mOrderPro.Barcode;
            tbUnitPrice.Text = mOrderPro.UIRealSinglePrice;
            tbQuantity.Text = mOrderPro.UINum;
            if (mOrderPro.IsGift) tbSetProToGift.IsChecked = true;

            // The discount shown is the current unit price as a percentage of the catalog price
            // looked up by barcode; e.g. a price of 8 against a catalog price of 10 gives 80. A
            // zero price on either side shows 100, and a failed lookup falls back to the line's
            // own DiscountRate.
            ProPool.Get().FindProByCode(mOrderPro.Barcode, (result) =>
            {
                if (result.IsSucceed)
                {
                    var pro = result.Data.ProList[0];
                    var defaultPrice = pro.price.Trim(2);
                    tbDiscount.Text = (defaultPrice > 0f && mOrderProPrice > 0f)
                        ? (mOrderProPrice / pro.price.Trim(2) * 100f).Format() : 100f.Format();
                }
                else
                {
                    tbDiscount.Text = (mOrderPro.DiscountRate * 100f).Format();
                }
            });

            // One handler serves every input box: clicking a box makes it the keypad target.
            var listener = new MouseButtonEventHandler((sender, args) =>
            {
                SelectInputBox(sender as TextBox);
                args.Handled = true;
            });
            foreach (TextBox textBox in mListTextBox)
            {
                textBox.MouseLeftButtonDown += listener;
            }

            tbClose.OnClickDown((sender, args) =>
            {
                Action(true, null);
                args.Handled = true;
            });

            btClose.Click += (sender, args) =>
            {
                Action(true, null);
                args.Handled = true;
            };

            btEnter.Click += (sender, args) =>
            {
                OnClickConfirm();
                args.Handled = true;
            };

            tbQuantity.TextChanged += (sender, e) =>
            {
                RefreshUI();
                e.Handled = true;
            };

            tbUnitPrice.TextChanged += (sender, e) =>
            {
                // The unit price and discount handlers each set the other box's text, so each acts
                // only while its own box is the one being typed in; otherwise they would keep
                // triggering each other.
                if (mCurTextBox != tbUnitPrice) return;
                if (mOrderPro.IsRefundPro) return;
                var unitPriceText = tbUnitPrice.Text;
                // A trailing dot marks an unfinished number such as "3.", so recalculation waits
                // for the next digit.
                if (unitPriceText.Length > 0 && unitPriceText.Last().ToString().Equals(".")) return;
                // The discount is the typed price over the opening price, e.g. 6 against 8 gives
                // 75; a zero opening price leaves it at 100.
                tbDiscount.Text = mOrderProPrice == 0 ? 100f.Format() : (unitPriceText.Trim(2) / mOrderProPrice * 100).Format();
                RefreshUI();
                e.Handled = true;
            };

            tbDiscount.TextChanged += (sender, e) =>
            {
                if (mCurTextBox != tbDiscount) return;
                var discountText = tbDiscount.Text;
                if (discountText.Length > 0 && discountText.Last().ToString().Equals(".")) return;
                // This is the inverse of the unit price rule: a discount of 50 on an opening price
                // of 8 gives a unit price of 4.
                tbUnitPrice.Text = (mOrderProPrice * discountText.Trim(2) / 100f).Format();
                RefreshUI();
                e.Handled = true;
            };


            crlKeyboard.SetListener(this);
            SelectInputBox(mType.IsEmpty() ? tbDiscount : tbQuantity);

            RefreshUI();
        }
        
        public void SetListener(Action<bool, OrderPro> action)
        {
            Action = action;
        }

        /// <summary>
        /// The total is unit price times quantity, with the quantity parsed to five decimals; e.g.
        /// a price of 2.5 and a quantity of 3 give 7.5 before Format styles it.
        /// </summary>
        private void RefreshUI()
        {
            var numText = tbQuantity.Text;
            var unitPriceText = tbUnitPrice.Text;

            var num = numText.Trim(5);

            tbTotalPrice.Text = $"￥{(unitPriceText.Trim(2) * num).Format()}";
        }

        // 金额输入框切换
        private void SelectInputBox(TextBox et)
        {
            // For lines that must not be discounted, quantity stays the only editable box;
            // choosing the price or discount box only shows a warning and leaves the selection
            // unchanged.
            if (et != tbQuantity && mOrderPro.IsUnDiscount())
            {
                Toast.WaringGlobal("该商品为强制不打折商品，不可更改折扣与单价");
                return;
            }

            mCurTextBox = et;
            foreach (TextBox textBox in mListTextBox)
            {
                textBox.BorderBrush = BrushUnselect;
            }
            et.BorderBrush = BrushSelect;
            mRestInput = true;
        }

        /// <summary>
        /// Accepts one character per call. A box holds at most 8 characters and one dot, with up to
        /// three decimals in the quantity box and two elsewhere. For example, quantity "1.23" has
        /// its dot at 1 and length 4, and 4 − 1 is not over 3, so it becomes "1.234". Price "1.23"
        /// gives 3, which is over 2, so the key is ignored.
        /// </summary>
        private void Append(string input)
        {
            if (string.IsNullOrEmpty(input) || input.Length > 1) return;
            var et = mCurTextBox;
            if (et == null) return;
            var text = et.Text;
            var inputLength = text.Length;
            if (inputLength >= 8) return;

            var newInputDot = input.Equals(".");
            if (mRestInput)
            {
                // A dot as the first key becomes "0.", so a box never starts with a bare dot.
                et.Text = newInputDot ? "0." : input;
                mRestInput = false;
            }
            else
            {
                var oldInputDot = text.Contains(".");
                if (oldInputDot)
                {
                    if (newInputDot) return;
                    var doneNum = text.IndexOf(".");
                    if (mCurTextBox == tbQuantity)
                    {
                        if (inputLength - doneNum > 3)
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (inputLength - doneNum > 2)
                        {
                            return;
                        }
                    }
                }
                else
                {
                    if (newInputDot && inputLength == 0)
                    {
                        et.Text = "0.";
                        return;
                    }
                }

                var s = text + input;
                et.Text = s;
            }
        }

        public void OnClickNum(string num)
        {
            Append(num);
        }

        public void OnClickDot()
        {
            Append(".");
        }

        /// <summary>
        /// Marks the line as a gift. With the gift right this happens at once; without it, only the
        /// permission dialog's listener applies the change. Refund lines are ignored, and so is any
        /// call while the discount box is disabled. The listener then receives the line without any
        /// of the other confirm checks.
        /// </summary>
        private void OnClicktTirdlyFunctionButton()
        {
            if (tbDiscount.IsEnabled == false) return;
            if (mOrderPro.IsRefundPro) return;
            if (AuthManager.Get().able("赠品", false))
            {
                mOrderPro.IsGift = true;
                mOrderPro.GiftFrom = "普通赠送";
                Reporter.Get().SetProAsGift($"设为赠品，商品{mOrderPro.Name}，条码：{mOrderPro.Barcode}，数量{mOrderPro.Num}");
                Action?.Invoke(true, mOrderPro);
            }
            else
            {
                var dialog = new ApplyForRightDialog("赠品", null);
                dialog.SetListener((param) =>
                {
                    mOrderPro.IsGift = true;
                    mOrderPro.GiftFrom = "普通赠送";
                    Reporter.Get().SetProAsGift($"设为赠品，商品{mOrderPro.Name}，条码：{mOrderPro.Barcode}，数量{mOrderPro.Num}");
                    Action?.Invoke(true, mOrderPro);
                });
                dialog.ShowDialog();
            }
        }

        public void OnClickBackspace()
        {
            if (mCurTextBox == null) return;
            var text = mCurTextBox.Text;
            var inputLength = text.Length;
            if (inputLength <= 0) return;
            mCurTextBox.Text = text.Substring(0, inputLength - 1);
        }

        public void OnClickFunctionButton()
        {
        }

        /// <summary>
        /// Checks run in order: gift path, quantity, unit price permissions, the promotion floor,
        /// then the server save for current-price goods. A failed check shows a warning and returns
        /// without calling Action, while fields set before it, such as the cleared gift flag, stay
        /// set on the line.
        /// </summary>
        public virtual void OnClickConfirm()
        {
            if (tbSetProToGift.IsChecked.GetValueOrDefault())
            {
                OnClicktTirdlyFunctionButton();
                return;
            }
            // Any non-gift confirm clears a gift mark set earlier.
            mOrderPro.IsGift = false;
            mOrderPro.GiftFrom = "未赠送";
            var num = tbQuantity.Text.Trim(3);
            var pro = mOrderPro;
            // A zero or negative quantity is accepted only on refund lines.
            if (num <= 0 && !pro.IsRefundPro)
            {
                Toast.WaringGlobal("商品数量错误");
                return;
            }

            // For a refund line in a refund order, the typed quantity may not exceed the sold
            // quantity, compared without sign, and no quantity permission applies.
            if (pro.IsRefundPro && OrderManager.Get().GetOrder().IsRefundOrder())
            {
                if (tbQuantity.Text.Trim(2) > Math.Abs(mOrderProNum))
                {
                    Toast.WaringGlobal("退货数量不能大于售卖数量");
                    return;
                }
            }
            else
            {
                // A quantity change smaller than 0.001 counts as unchanged and skips the
                // permission checks.
                if (Math.Abs(num - mOrderProNum) >= 0.001)
                {
                    if (num > pro.OriginalNum)
                    {
                        if (AuthManager.Get().able("增加商品数量", true))
                        {
                            // The permission carries a limit on how far above OriginalNum the
                            // quantity may go; e.g. an original of 2 and a limit of 3 allow up to
                            // 5.
                            var maxNum = AuthManager.Get().getMaxOrMinNum("增加商品数量");
                            if (num - pro.OriginalNum > maxNum)
                            {
                                AlertDialog($"该员工增加商品数量最高为{pro.OriginalNum + maxNum}");
                                return;
                            }
                        }
                        else
                        {
                            // The listener runs only when a right is granted, and an empty
                            // parameter means a limit of 100. The flags are read after ShowDialog
                            // returns, so a cancelled dialog leaves conmeOn false and maxNum 0,
                            // and the method returns without an alert.
                            bool conmeOn = false;
                            float maxNum = 0;
                            var dialog = new ApplyForRightDialog("增加商品数量", null);
                            dialog.SetListener(param =>
                            {
                                conmeOn = true;
                                maxNum = param.IsEmpty() ? 100 : param.Trim(3);
                                if (num - pro.OriginalNum > maxNum) conmeOn = false;
                            });
                            dialog.ShowDialog();
                            if (!conmeOn)
                            {
                                if (maxNum == 0) return;
                                AlertDialog($"该员工增加商品数量最高为{pro.OriginalNum + maxNum}");
                                return;
                            }
                        }
                    }
                    else
                    {
                        if (AuthManager.Get().able("减少商品数量", true))
                        {
                            // Here the limit is how far below OriginalNum the quantity may go;
                            // e.g. an original of 10 and a limit of 4 reject anything under 6, and
                            // the minimum shown is clamped at 0.
                            var minNum = AuthManager.Get().getMaxOrMinNum("减少商品数量");
                            if (pro.OriginalNum - minNum > num)
                            {
                                var quantity = pro.OriginalNum - minNum < 0 ? 0 : pro.OriginalNum - minNum;
                                AlertDialog($"该员工减少商品数量最低为{quantity}");
                                return;
                            }
                        }
                        else
                        {
                            bool conmeOn = false;
                            float quantity = 0;
                            var dialog = new ApplyForRightDialog("减少商品数量", null);
                            dialog.SetListener(param =>
                            {
                                conmeOn = true;
                                var minNum = param.IsEmpty() ? 100 : param.Trim(3);
                                if (pro.OriginalNum - minNum > num)
                                {
                                    conmeOn = false;
                                    quantity = pro.OriginalNum - minNum < 0 ? 0 : pro.OriginalNum - minNum;
                                }
                            });
                            dialog.ShowDialog();
                            if (!conmeOn)
                            {
                                // Zero here means the dialog was cancelled or the clamped minimum
                                // was 0; in both cases the method returns with no alert.
                                if (quantity == 0) return;
                                AlertDialog($"该员工减少商品数量最低为{quantity}");
                                return;
                            }
                        }
                    }
                    // For weighed goods, a positive scale reading must be steady before the
                    // quantity is stored.
                    if (pro.UnitName.isUnitOfWeight() && !isSteady && mWeight > 0)
                    {
                        Toast.WaringGlobal("重量未稳重，请稍后");
                        return;
                    }
                    pro.Num = num;
                }
            }

            // Price differences within 0.01 count as unchanged for the permission checks.
            if (Math.Abs(tbUnitPrice.Text.Trim(2) - mOrderProPrice) > 0.01 && mOrderPro.IsUnDiscount())
            {
                Toast.WaringGlobal("该商品为强制不打折商品，不允许修改单价与折扣");
                return;
            }

            if (Math.Abs(tbUnitPrice.Text.Trim(2) - mOrderProPrice) > 0.01 &&
                !ShopConfigUtils.Get().GetStaffAuth(@global.Constant.AUTH_PRODUCT_FOR_CHANGE))
            {
                Toast.WaringGlobal("没有修改单价的权限");
                return;
            }

            // This comparison is exact, so any difference at all takes the repricing path.
            var unitPrice = tbUnitPrice.Text.Trim(2);
            if (!mOrderProPrice.Equals(unitPrice))
            {
                if (unitPrice < 0f)
                {
                    Toast.WaringGlobal("单价不能小于0");
                    return;
                }

                // 判断商品单价 是否大于等于 商品优惠总金额的总和
                var sum = 0f;

                // 商品会员价
                var vipDiscountPrice = 0f;

                // 会员打折
                if (pro.UseVipPrice())
                {
                    vipDiscountPrice = pro.OriginalPrice - pro.GetSingleVipPrice();
                }
                // 优惠促销
                else if (pro.PromotionDiffPrice > 0f)
                {
                    sum += pro.PromotionDiffPrice;
                }
                // 阶梯促销
                else if (pro.PromotionStagedDiffPrice > 0f)
                {
                    sum += pro.PromotionStagedDiffPrice;
                }
                // 组合促销
                else if (pro.PromotionComboDiffPrice > 0f)
                {
                    sum += pro.PromotionComboDiffPrice;
                }
                // 限时折扣
                else if (pro.PromotionSpecialComboDiffPrice > 0f)
                {
                    sum += pro.PromotionSpecialComboDiffPrice;
                }
                else if (pro.use_trade )
                {
                    sum += pro.trade_price
                        ;
                }
                else
                {
                    if (pro.DiscountRate != 1f)
                    {
                        sum += pro.Price * (1f - pro.DiscountRate);
                    }
                }

                // The new price must be at least the counted promotion amount; e.g. a promotion
                // difference of 2 rejects any price under 2. Only the first matching branch above
                // counts, so promotions never add up. A VIP price counts as the original price
                // minus the VIP price, and otherwise a DiscountRate other than 1 counts as Price ×
                // (1 − rate).
                if (unitPrice < sum + vipDiscountPrice)
                {
                    Toast.WaringGlobal("商品议价金额不能小于商品优惠金额");
                    return;
                }

                // A hand-set price replaces every discount: the rate returns to 1, every promotion
                // difference and the trade price are cleared, the VIP price is cancelled and the
                // line is flagged as hand-changed.
                pro.DiscountRate = 1f;
                pro.PromotionDiffPrice = 0f;
                pro.PromotionStagedDiffPrice = 0f;
                pro.PromotionComboDiffPrice = 0f;
                pro.PromotionSpecialComboDiffPrice = 0f;
                pro.trade_price = 0;
                pro.use_trade = false;
                pro.CancelVipPrice();
                pro.IsHandChangePrice = true;
                // 用户编辑单价
                Reporter.Get().TypeProEdit($"编辑商品单价，商品{pro.Name}，条码：{pro.Barcode}，原商品金额{mOrderProPrice.Format()}，改价后金额{unitPrice.Format()}");
                pro.Price = unitPrice;
            }

            // For current-price goods (flag "Y"), a changed price is also saved to the server.
            // Without the right to change product data, and with no grant from the dialog, the
            // edited line is still returned but nothing is saved.
            if (pro.IsCurrentPrices.Equals("Y") && Math.Abs(tbUnitPrice.Text.Trim(2) - mOrderProPrice) > 0.01)
            {
                if(!AuthManager.Get().able("修改商品数据", false))
                {
                    bool conmeOn = false;
                    var dialog = new ApplyForRightDialog("修改商品数据", null);
                    dialog.SetListener(param =>
                    {
                        conmeOn = true;
                    });
                    dialog.ShowDialog();
                    if (!conmeOn)
                    {
                        if (pro.IsRefundPro && num > 0) pro.Num = -num;
                        Action?.Invoke(true, pro);
                        return;
                    }
                }
                // Only the product id and the new price are sent, as a JSON string under the goods
                // key.
                var goodsData = new JsonObject
                {
                    ["proid"] = pro.ProId,
                    ["price"] = pro.Price
                };
                var body = new ParamsMap().Put("goods", JsonUtils.ToJson(goodsData));
                HttpRequester.Post(ApiClient.EDIT_PRODUC, body,
                    (Success<BaseResult>)((data) =>
                    {
                        if (!data.IsSucceed())
                        {
                            Toast.Waring("时价商品修改单价后台数据保存失败：" + data.getErrMsg());
                            return;
                        }

                        // This is checked before the lookup; for loose-code barcodes the cached
                        // product's num is set to "1" along with the new price.
                        var isLooseCode = ProPool.Get().IsLooseCode(pro.Barcode);

                        // Once the server accepts, the product found by barcode is updated with
                        // the new price and put back into ProPool.
                        ProPool.Get().FindProByCode(pro.Barcode, (listener) =>
                        {
                            if (listener.IsSucceed)
                            {
                                Product pro1 = listener.Data.ProList[0];
                                pro1.price = pro.Price.Format();
                                if (isLooseCode) pro1.num = "1";
                                ProPool.Get().Put(pro1);
                            }
                            else
                            {
                                Toast.Waring("时价商品修改单价本地数据保存失败：" + listener.ErrMsg);
                            }
                        });
                    }), null);
            }

            // Refund lines are stored with a negative quantity, while the typed quantity is
            // positive.
            if (pro.IsRefundPro && num > 0) pro.Num = -num;
            Action?.Invoke(true, pro);
        }

        /// <summary>
        /// Always stores the raw weight first. For weighed units it then converts the weight to the
        /// line's unit, rounds to three decimals and writes the result into the quantity box, whose
        /// TextChanged handler refreshes the total.
        /// </summary>
        public void OnGet(float weight)
        {
            mWeight = weight;
            if (!(mOrderPro?.UnitName).isUnitOfWeight()) return;
            mWeight = ((double)mWeight.getWeightByUnit(mOrderPro?.UnitName)).Trim(3);
            tbQuantity.Text = mWeight.Format3();
        }

        public void OnKeep()
        {
            isSteady = true;
        }

        public void OnFloating()
        {
            isSteady = false;
        }
    }
}
