/*
 * Creates a new product or edits an existing one. The constructor stores an optional close
 * callback, a mode string and the product to edit. InitView wires every button and, when editing,
 * fills the form from that product and from cached no-code product and group lists. The
 * standard/nonstandard barcode toggle decides which fields are shown and how barcodes are checked
 * and prefixed. Enter or barcode generation looks up a product template to prefill the form.
 * SaveProduct validates, posts synchronously and, on success, sets the id and hint that OnClosing
 * hands back through the callback.
 */
using HandyControl.Data;
using log4net;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using lorverel.module.product.model;
using lorverel.module.runnable.task;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;
using lorverel.view.dialog;
using TextBox = HandyControl.Controls.TextBox;

namespace lorverel.view.window
{
    /// <summary>
    ///CreatProductWindow.xaml 的交互逻辑
    /// </summary>
    public partial class CreatProductWindow : BaseWindow
    {
        /// <summary>
        /// 商品图片
        /// </summary>
        private string ProImg = "https://assets.example/uploads/images/default.jpg";

        /// <summary>
        /// 是否正在保存商品，防止多次点击
        /// </summary>
        private bool IsLoading = false;

        /// <summary>
        /// 选中的非标分类
        /// </summary>
        private NonstCate mNonstCate;

        /// <summary>
        /// 选中的分类
        /// </summary>
        private Cate mCate;

        /// <summary>
        /// 存储单位集合
        /// </summary>
        private List<ProUnit> ProUnitListV2;

        /// <summary>
        /// 选中的供应商
        /// </summary>
        private SupplierInfo mSupplierInfo;

        /// <summary>
        /// 传入的待编辑商品
        /// </summary>
        private Product mProduct;

        /// <summary>
        /// 按条码查到的商品模板
        /// </summary>
        private GetQuickCreatProList mGetQuickCreatProList;

        /// <summary>
        /// 商品id
        /// </summary>
        private string Proid = "";


        /// <summary>
        /// hint
        /// </summary>
        private string hintInfo;

        /// <summary>
        /// Mode requested by the caller: "普通" opens in standard-barcode mode, "非标" in nonstandard
        /// mode; any other value leaves the choice to the edited product, and with no product an
        /// empty value falls back to standard.
        /// </summary>
        private string mType;

        /// <summary>
        /// Callback run from OnClosing with hintInfo, which stays null unless a save succeeded, so
        /// the caller can tell plain closing from "更新" and "更新并新建".
        /// </summary>
        private Action<string> Action;


        /// <summary>
        /// The arguments are kept in fields before InitializeComponent; InitData and InitView read
        /// mType and mProduct from them.
        /// </summary>
        public CreatProductWindow(Action<string> action = null, string type = "", Product product = null)
        {
            this.Action = action;
            mType = type;
            mProduct = product;
            InitializeComponent();
        }

        protected override void InitData()
        {
            // Only the selling price is filled here; every other field of an edited product is
            // filled in InitView.
            if (mProduct != null) tbProSellingPrice.Text = mProduct?.price;

        }

        protected override void InitView()
        {
            FullScreen(false);
            // GetPicUrl also stores the product's picture in ProImg when it is not empty, so
            // saving unchanged resends the existing image instead of the default.
            Image.Source = GetPicUrl(mProduct?.pic_url);
            ViewOnClick.OnClickDown(crlBack, (sender, args) =>
            {
                Close(); args.Handled = true;
            });
            ViewOnClick.OnClickDown(bdSave, (sender, args) =>
            {
                SaveProduct(); args.Handled = true;
            });
            ViewOnClick.OnClickDown(Image, (sender, args) =>
            {
                ShowSelectedProImg(); args.Handled = true;
            });

            // In nonstandard mode, leaving the barcode box derives the PLU from it: longer than
            // five characters keeps the last five ("1234567" -> "34567"), shorter is left-padded
            // with zeros ("123" -> "00123"); nothing changes when PLU already equals the barcode.
            tbProBarCode.LostFocus += (sender, args) =>
            {
                if (tbNonstandardBarCode.IsChecked.GetValueOrDefault())
                {
                    var barCode = tbProBarCode.Text;
                    if (!barCode.Equals(tbProPlu.Text))
                    {
                        tbProPlu.Text = barCode.Length > 5 ? barCode.Substring(barCode.Length - 5) : barCode.PadLeft(5, '0');
                    }
                }
                args.Handled = true;
            };



            // Weighed goods open the "单位V2" unit list; common and piece goods use "单位". The chosen
            // unit text goes straight into tbProUnit.
            btSelectedUnit.Click += (sender, args) =>
            {
                string type = "单位";
                if (tbWeighing.IsChecked.GetValueOrDefault()) type = "单位V2";
                var dialog = new SelectInfoDialog(type, this);
                dialog.SetUnitLisenter(unit =>
                {
                    tbProUnit.Text = unit;
                });
                dialog.ShowDialog();
                args.Handled = true;
            };

            // The supplier dialog sets both the shown name and mSupplierInfo, whose id and name
            // are sent on save.
            ViewOnClick.OnClickDown(tbProSupplier, (sender, args) =>
            {
                var dialog = new SelectInfoDialog("供应商", this);
                dialog.SetSupplierLisenter(info =>
                {
                    mSupplierInfo = info;
                    tbProSupplier.Text = info.name;
                });
                dialog.ShowDialog();
                args.Handled = true;
            });

            // mCate set here supplies cate_id and category_name in the save payload; choosing
            // nothing keeps the previous value.
            ViewOnClick.OnClickDown(tbProClassify, (sender, args) =>
            {
                var dialog = new SelectInfoDialog("分类", this);
                dialog.SetCateLisenter(cate =>
                {
                    mCate = cate;
                    tbProClassify.Text = cate.category_name;
                });
                dialog.ShowDialog();
                args.Handled = true;
            });

            // mNonstCate is only sent on save when not null, as group_id and group_name.
            ViewOnClick.OnClickDown(tbProNonstandardClsaaify, (sender, args) =>
            {
                var dialog = new SelectInfoDialog("非标分类", this);
                dialog.SetNonstCateLisenter(cate =>
                {
                    mNonstCate = cate;
                    tbProNonstandardClsaaify.Text = cate.name;
                });
                dialog.ShowDialog();
                args.Handled = true;
            });

            ViewOnClick.OnClickDown(bdSaveAndCreat, (sender, args) =>
            {
                SaveAndCreatProduct(); args.Handled = true;
            });

            ViewOnClick.OnClickDown(bdRelevancyBigPack, (sender, args) =>
            {
                RelevancyBigPack(); args.Handled = true;
            });

            tbNonstandardBarCode.Click += (sender, args) =>
            {
                OnClickNonstandard();
                args.Handled = true;
            };

            tbStandardBarCode.Click += (sender, args) =>
            {
                OnClickStandard();
                args.Handled = true;
            };

            // The three goods types act as a radio group: clicking the checked one unchecks it, so
            // it is re-checked and the handler returns, keeping exactly one selected; otherwise
            // the other two are cleared. Common keeps the current unit, while weighing and piece
            // set "kg" and "个".
            tbCommon.Click += (sender, args) =>
            {
                if (tbCommon.IsChecked == false)
                {
                    tbCommon.IsChecked = true; args.Handled = true; return;
                }
                tbWeighing.IsChecked = TbPiece.IsChecked = false;
                args.Handled = true;
            };

            tbWeighing.Click += (sender, args) =>
            {
                if (tbWeighing.IsChecked == false)
                {
                    tbWeighing.IsChecked = true; args.Handled = true; return;
                }
                tbProUnit.Text = "kg";
                tbCommon.IsChecked = TbPiece.IsChecked = false;
                args.Handled = true;
            };

            TbPiece.Click += (sender, args) =>
            {
                if (TbPiece.IsChecked == false)
                {
                    TbPiece.IsChecked = true; args.Handled = true; return;
                }
                tbProUnit.Text = "个";
                tbCommon.IsChecked = tbWeighing.IsChecked = false;
                args.Handled = true;
            };


            // Standard mode asks the server for a "普通" code; nonstandard mode uses CreatBarCode's
            // default type "散称", whose result is shortened there.
            ViewOnClick.OnClickDown(bdCreatBarCode, (sender, args) =>
            {
                if (tbStandardBarCode.IsChecked.GetValueOrDefault())
                {
                    CreatBarCode("普通");
                }
                else
                {
                    CreatBarCode();
                }
                args.Handled = true;
            });

            // Recomputes gross margin as (price - cost) / price * 100 with the price trimmed to
            // two decimals: price 10 and cost 8 give 20, shown as "20%". An empty cost or a zero
            // price shows "100%", the latter also avoiding division by zero; an unparsable number
            // only raises a toast and leaves the old margin.
            tbProSellingPrice.TextChanged += (sender, args) =>
            {
                if (StringExtensions.IsEmpty(tbProCostPrice.Text))
                {
                    tbProGroRate.Text = "100%";
                }
                else
                {
                    bool isNumber;
                    double price;
                    isNumber = double.TryParse(tbProSellingPrice.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out price);
                    if (!isNumber)
                    {
                        Toast.WaringGlobal("售价只能输入数字", 2);
                        args.Handled = true;
                        return;
                    }
                    double costPrice;
                    isNumber = double.TryParse(tbProCostPrice.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out costPrice);
                    if (!isNumber)
                    {
                        Toast.WaringGlobal("进价只能输入数字", 2);
                        args.Handled = true;
                        return;
                    }
                    var price1 = DecimalUtils.Trim(tbProSellingPrice.Text, 2);
                    var costPrice1 = DecimalUtils.Trim(tbProCostPrice.Text);
                    tbProGroRate.Text = price1 == 0 ? "100%" : (DecimalExtensions.Format(DecimalUtils.Trim((price1 - costPrice1) / price1 * 100)) + "%");
                }
                args.Handled = true;
            };

            // Same margin formula run when the cost price changes, so editing either price keeps
            // tbProGroRate current; parsing is nested so the computation runs only when both texts
            // parse.
            tbProCostPrice.TextChanged += (sender, args) =>
            {

                if (StringExtensions.IsEmpty(tbProCostPrice.Text))
                {
                    tbProGroRate.Text = "100%";
                }

                bool isNumber;
                double price;
                isNumber = double.TryParse(tbProSellingPrice.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out price);
                if (!isNumber)
                {
                    Toast.WaringGlobal("售价只能输入数字", 2);
                    args.Handled = true;
                }
                else
                {
                    double costPrice;
                    isNumber = double.TryParse(tbProCostPrice.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out costPrice);
                    if (!isNumber)
                    {
                        Toast.WaringGlobal("进价只能输入数字", 2);
                        args.Handled = true;
                    }
                    else
                    {
                        var price1 = DecimalUtils.Trim(tbProSellingPrice.Text, 2);
                        var costPrice1 = DecimalUtils.Trim(tbProCostPrice.Text);
                        tbProGroRate.Text = price1 == 0 ? "100%" : (DecimalExtensions.Format(DecimalUtils.Trim((price1 - costPrice1) / price1 * 100)) + "%");
                        args.Handled = true;
                    }
                }
            };

            // The mode string wins first; the product-based choice below can still switch the mode
            // again when editing.
            if (StringExtensions.NotEmpty(mType) && mType.Equals("普通")) OnClickStandard();
            else if (StringExtensions.NotEmpty(mType) && mType.Equals("非标")) OnClickNonstandard();

            // A new product with no requested mode starts in standard mode.
            if (mProduct == null)
            {
                if (StringExtensions.IsEmpty(mType)) OnClickStandard();
            }
            else
            { //编辑商品
                // Rebuilds the selected category and supplier from the product so saving without
                // reopening those dialogs resends the same ids.
                mCate = new Cate() { category_name = mProduct?.cate_name, id = mProduct?.cate_id };
                mSupplierInfo = new SupplierInfo() { id = mProduct?.supplier_id, name = mProduct?.supplier_name };
                var code = mProduct?.bar_code;
                // Provisional PLU from the last five barcode characters; for a no-code product it
                // is replaced by the server's PLU when the detail request returns.
                tbProPlu.Text = code?.Length > 5 ? code.Substring(code.Length - 5) : code;
                tbProName.Text = mProduct?.name;
                tbProSpecification.Text = mProduct?.spe;
                tbProCostPrice.Text = mProduct?.CostPrice;
                var sellingPrice = DecimalUtils.Trim(mProduct?.price);
                var costPrice = DecimalUtils.Trim(mProduct?.CostPrice);
                // Same margin formula as the price handlers, applied to the product's stored
                // prices: price 5 and cost 4 give "20%".
                tbProGroRate.Text = sellingPrice == 0 ? "100%" : (DecimalExtensions.Format(DecimalUtils.Trim((sellingPrice - costPrice) / sellingPrice * 100)) + "%");
                // Only the first entry of the product's VIP price list is shown and later saved.
                tbProVipPrice.Text = mProduct?.vip_price?.Count > 0 ? mProduct?.vip_price?[0].price : "";
                tbProUnit.Text = mProduct?.unit_name;
                tbProClassify.Text = mProduct?.cate_name;
                tbProSupplier.Text = mProduct?.supplier_name;
                // A product counts as nonstandard when its proid appears in the cached
                // "NOT_CODE_PRO_JSON" list. First throws when no element matches, and the empty
                // catch then leaves notCodePro null, which selects the standard branch below.
                var nocodeList = LocalData.Get<List<NoCodePro>>("NOT_CODE_PRO_JSON");
                NoCodePro notCodePro = null;
                try
                {
                    notCodePro = nocodeList.First(pro => pro.proid.Equals(mProduct.proid));
                }
                catch (Exception)
                {
                }

                if (notCodePro != null)
                {
                    // OnClickNonstandard clears the barcode and sets the unit to "kg", so the
                    // product's unit is written back after it; a unit that is not a weight unit
                    // switches the goods type to piece.
                    OnClickNonstandard();
                    tbProUnit.Text = mProduct?.unit_name;
                    if (!ProductUtils.isUnitOfWeight(mProduct?.unit_name))
                    {
                        tbWeighing.IsChecked = false;
                        TbPiece.IsChecked = true;
                    }
                    // A seven-character stored barcode is shown as its last five characters,
                    // matching the five-digit nonstandard entry; SaveProduct puts the configured
                    // prefix back in front when saving ("2012345" shows as "12345").
                    tbProBarCode.Text = code.Length == 7 ? code.Substring(code.Length - 5) : code;

                    // Asynchronous detail request whose only use is overwriting the PLU with the
                    // server's value once it arrives.
                    HttpRequester.Post(ApiClient.MIN_PRODUCT_DETAIL, Map("proid", mProduct?.proid),
                    (GetProDetialResult data) =>
                    {
                        tbProPlu.Text = data.result.plu;
                    });

                    // Resolves the product's group from the cached group list; if it is absent or
                    // First throws, the ids "-1" and "0" map to the fixed groups "常用" and "未分组",
                    // and any other id leaves mNonstCate null so no group is sent on save.
                    var group_id = notCodePro.group_id;
                    List<NonstCate> cate_list = LocalData.Get<List<NonstCate>>("NOT_CODE_CATE_LIST");
                    try
                    {
                        mNonstCate = cate_list.First(cate => cate.id.Equals(group_id));
                        tbProNonstandardClsaaify.Text = mNonstCate.name;
                    }
                    catch (Exception)
                    {
                        switch (group_id)
                        {
                            case "-1":
                                tbProNonstandardClsaaify.Text = "常用";
                                mNonstCate = new NonstCate()
                                {
                                    id = "-1",
                                    name = "常用"
                                };
                                break;
                            case "0":
                                tbProNonstandardClsaaify.Text = "未分组";
                                mNonstCate = new NonstCate()
                                {
                                    id = "0",
                                    name = "未分组"
                                };
                                break;
                        }
                    }
                }
                else
                {//普通商品
                    // Standard products show the full stored barcode, with the unit reapplied
                    // after OnClickStandard replaced it with "个".
                    OnClickStandard();
                    tbProUnit.Text = mProduct?.unit_name;
                    tbProBarCode.Text = code;
                }
            }
        }


        protected override void AfterInit()
        {
            // Focus starts on the barcode box so a code can be entered and Enter pressed at once.
            tbProBarCode.Focus();
        }

        protected override bool OnEnterKeyDown()
        {
            // Enter looks up a template for a non-empty barcode and returns true in every case.
            var code = tbProBarCode.Text;
            if (StringExtensions.NotEmpty(code)) SelectProductByCode(code);
            return true;
        }

        /// <summary>
        /// 通过条码查询商品模板
        /// </summary>
        /// <param name="code"></param>
        private void SelectProductByCode(string code)
        {
            // Queries a product template by barcode and prefills the form from it; called on Enter
            // and after a barcode is generated.
            if (StringExtensions.IsEmpty(code)) return;
            var paramsMap = Map();
            paramsMap.Put("bar_code", code);
            HttpRequester.Post(ApiClient.QUERY_PRODUCT_TEMPLATE_LIST,
                paramsMap,
                (GetQuickCreatProListResult data) =>
                {
                    // The reply can arrive after the window has closed, so it is dropped then;
                    // failed replies are ignored without a message.
                    if (isClosed) return;
                    if (!data.IsSucceed()) return;
                    var result = data.result;
                    // No template: focus moves to the name box with the caret at the end so the
                    // user can type the name.
                    if (result == null)
                    {
                        tbProName.Focus();
                        tbProName.ScrollToEnd();
                        tbProName.SelectionStart = tbProName.Text.Length;
                    }
                    else
                    {
                        // Writing the prices fires the TextChanged handlers, which recompute the
                        // gross margin from the template's values.
                        mGetQuickCreatProList = result;
                        tbProName.Text = result.name;
                        tbProSellingPrice.Text = result.price;
                        tbProCostPrice.Text = result.cost_price;
                        tbProUnit.Text = result.unit_name;
                        tbProClassify.Text = result.cate_name;
                        tbProSpecification.Text = result.specification;
                        mCate = new Cate()
                        {
                            id = result.cate_id,
                            category_name = result.cate_name
                        };
                        // The template picture also becomes ProImg through GetPicUrl, so it is the
                        // image saved unless the user picks another.
                        Image.Source = GetPicUrl(result?.pic_url);
                        tbProSellingPrice.Focus();
                        tbProSellingPrice.ScrollToEnd();
                        tbProSellingPrice.SelectionStart = tbProSellingPrice.Text.Length;
                    }
                });

        }


        /// <summary>
        /// 标签切换点击事件
        /// </summary>
        private void OnClickNonstandard()
        {
            // Nonstandard mode clears any typed barcode and PLU, limits the barcode to five
            // characters, shows the PLU and nonstandard group fields, disables the common type and
            // selects weighing with unit "kg".
            tbNonstandardBarCode.IsChecked = true;
            tbProBarCode.Clear();
            tbProPlu.Clear();
            tbProUnit.Text = "kg";
            tbProBarCode.MaxLength = 5;
            tbProPlu.Visibility = tbProNonstandardClsaaify.Visibility = tbProPluHint.Visibility = tbProNonstandardClsaaifyHint.Visibility = Visibility.Visible;
            gProInfo.Margin = new Thickness(0, 0, 0, 0);
            tbStandardBarCode.IsChecked = false;
            TbPiece.IsEnabled = true;
            TbPiece.IsChecked = false;
            tbWeighing.IsEnabled = true;
            tbWeighing.IsChecked = true;
            tbCommon.IsEnabled = false;
            tbCommon.IsChecked = false;
            tbProBarCode.Focus();
        }

        /// <summary>
        /// 标准条码
        /// </summary>
        private void OnClickStandard()
        {
            // Standard mode allows barcodes up to 18 characters, hides the PLU and group fields,
            // keeps only the common type enabled and sets unit "个"; typed barcode and PLU are
            // cleared, while a group chosen earlier stays in mNonstCate.
            tbStandardBarCode.IsChecked = true;
            tbNonstandardBarCode.IsChecked = false;
            tbProBarCode.Clear();
            tbProPlu.Clear();
            tbProUnit.Text = "个";
            tbProBarCode.MaxLength = 18;
            tbProPlu.Visibility = tbProNonstandardClsaaify.Visibility = tbProPluHint.Visibility = tbProNonstandardClsaaifyHint.Visibility = Visibility.Collapsed;
            gProInfo.Margin = new Thickness(0, 0, 0, 70);
            TbPiece.IsChecked = false;
            TbPiece.IsEnabled = false;
            tbWeighing.IsChecked = false;
            tbWeighing.IsEnabled = false;
            tbCommon.IsChecked = true;
            tbCommon.IsEnabled = true;
            tbProBarCode.Focus();
        }

        /// <summary>
        /// 生成商品条码
        /// </summary>
        private void CreatBarCode(string type = "散称")
        {
            // Asks the server for a new barcode of the given type; for "散称" the first two
            // characters are removed, so "2012345" becomes "12345", fitting the five-character
            // nonstandard box.
            var paramsMap = Map().Put("type", type);
            HttpRequester.Post(ApiClient.PRODUCT_BUILD_BARCODE, paramsMap,
                (GetProBarCodeResult res) =>
                {
                    if (res.IsSucceed())
                    {
                        string code = res.result;
                        if (StringExtensions.NotEmpty(code) && type.Equals("散称")) code = code.Substring(2);
                        // The same code fills both barcode and PLU, then a template lookup runs
                        // for it.
                        tbProBarCode.Text = code;
                        tbProPlu.Text = code;
                        if (StringExtensions.NotEmpty(code))
                        {
                            SelectProductByCode(code);
                        }
                    }
                    else
                    {
                        Toast.WaringGlobal("获取条码失败：" + res.getErrMsg(), 2);
                    }
                });
        }

        /// <summary>
        /// 显示默认图片
        /// </summary>
        private BitmapImage GetPicUrl(string url = "")
        {
            // A non-empty url replaces ProImg, so the latest chosen image is what SaveProduct
            // sends; an empty url returns the current image. The Uri constructor throws on a
            // string that is not a valid absolute URI.
            if (StringExtensions.NotEmpty(url)) ProImg = url;
            return new BitmapImage(new Uri(ProImg));
        }

        /// <summary>
        /// Validates the form, posts the product and reports success; isClose false lets
        /// save-and-new and big-pack linking keep control after a save. IsLoading rejects a second
        /// save while one is running.
        /// </summary>
        private bool SaveProduct(bool isClose = true)
        {
            if (IsLoading)
            {
                return false;
            }
            var bar_code = tbProBarCode.Text;
            var name = tbProName.Text;
            var price = tbProSellingPrice.Text;
            var unitName = tbProUnit.Text;

            // Required fields are checked in this order and only the first failure is shown before
            // returning false.
            if (StringExtensions.IsEmpty(bar_code))
            {
                Toast.WaringGlobal("条码不能为空", 2);
                return false;
            }
            else if (StringExtensions.IsEmpty(name))
            {
                Toast.WaringGlobal("品名不能为空", 2);
                return false;
            }
            else if (StringExtensions.IsEmpty(price))
            {
                Toast.WaringGlobal("售价不能为空", 2);
                return false;
            }
            else if (StringExtensions.IsEmpty(unitName))
            {
                Toast.WaringGlobal("单位不能为空", 2);
                return false;
            }
            else if (!Regex.IsMatch(bar_code, "^\\d+$"))
            {
                Toast.WaringGlobal("条码只能包含数字", 2);
                return false;
            }
            bool isNumber;
            // Parsing uses the invariant culture with NumberStyles.Any; the parsed values are
            // discarded, and only the text, passed through Format2, is sent.
            isNumber = double.TryParse(price, NumberStyles.Any, CultureInfo.InvariantCulture, out var price1);
            if (!isNumber)
            {
                Toast.WaringGlobal("售价只能为数值", 2);
                return false;
            }
            var plu = tbProPlu.Text;
            // In nonstandard mode both barcode and PLU must be exactly five digits: "1234" fails
            // the length check and "12a45" fails the digits check for the PLU.
            if (tbNonstandardBarCode.IsChecked.GetValueOrDefault())
            {
                if (bar_code.Length != 5)
                {
                    Toast.WaringGlobal("非标条码只能为5位", 2);
                    return false;
                }
                if (!Regex.IsMatch(plu, "^\\d+$"))
                {
                    Toast.WaringGlobal("Plu只能包含数字", 2);
                    return false;
                }
                if (plu.Length != 5)
                {
                    Toast.WaringGlobal("商品Plu只能为5位", 2);
                    return false;
                }

            }
            // Cost price, VIP price, stock and bonus are optional, checked as numbers only when
            // not empty.
            var costPrice = tbProCostPrice.Text; ;
            if (StringExtensions.NotEmpty(costPrice))
            {
                isNumber = double.TryParse(costPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var costPrice1);
                if (!isNumber)
                {
                    Toast.WaringGlobal("进价只能为数值", 2);
                    return false;
                }
            }
            var vipPrice = tbProVipPrice.Text;
            if (StringExtensions.NotEmpty(vipPrice))
            {
                isNumber = double.TryParse(vipPrice, NumberStyles.Any, CultureInfo.InvariantCulture, out var vipPrice1);
                if (!isNumber)
                {
                    Toast.WaringGlobal("会员价只能为数值", 2);
                    return false;
                }
            }
            var stock = tbProRepertory.Text;
            if (StringExtensions.NotEmpty(stock))
            {
                isNumber = double.TryParse(stock, NumberStyles.Any, CultureInfo.InvariantCulture, out var stock1);
                if (!isNumber)
                {
                    Toast.WaringGlobal("初始库存只能为数值", 2);
                    return false;
                }
            }
            var bouns = tbProGiftBouns.Text;
            if (StringExtensions.NotEmpty(bouns))
            {
                isNumber = double.TryParse(bouns, NumberStyles.Any, CultureInfo.InvariantCulture, out var bouns1);
                if (!isNumber)
                {
                    Toast.WaringGlobal("赠送积分只能为数值", 2);
                    return false;
                }
            }
            // The configured prefix goes before the five typed digits only in nonstandard mode,
            // after validation, so the five-digit rule applies to the typed part: prefix "20" and
            // "12345" give "2012345".
            var prefix = ShopConfigUtils.Get().CustomLoosePrefix();

            if (tbNonstandardBarCode.IsChecked.GetValueOrDefault()) bar_code = prefix + bar_code;

            // Most fields are fixed defaults; serialnum is the last five characters of the final
            // barcode, PLU is sent only in nonstandard mode, and grossProfit is the displayed text
            // including "%".
            RestSharp.JsonObject data = new RestSharp.JsonObject()
            {
                ["bar_code_type"] = tbNonstandardBarCode.IsChecked.GetValueOrDefault() ? "非标条码" : "标准条码",
                ["type"] = tbNonstandardBarCode.IsChecked.GetValueOrDefault() ? "散称" : "普通",
                ["bar_code"] = bar_code,
                ["serialnum"] = bar_code.Length > 5 ? bar_code.Substring(bar_code.Length - 5) : bar_code,
                ["name"] = name,
                ["sku_no"] = "",
                ["cate_id"] = mCate?.id,
                ["category_name"] = mCate?.category_name,
                ["supplier_id"] = mSupplierInfo?.id,
                ["supplier_name"] = mSupplierInfo?.name,
                ["unit_name"] = unitName,
                ["cost_price"] = costPrice.Format2(),
                ["price"] = price.Format2(),
                ["vip_price"] = vipPrice.Format2(),
                ["vip_prices"] = vipPrice.Format2(),
                ["wholesale_price"] = "",
                ["distribution_price"] = "",
                ["suggest_price"] = "",
                ["plu"] = tbNonstandardBarCode.IsChecked.GetValueOrDefault() ? plu : "",
                ["pic_url"] = ProImg,
                ["stock"] = stock.Format2(),
                ["stock_top"] = "0.0000",
                ["stock_bottom"] = "0.0000",
                ["commission_type"] = "0",
                ["commission"] = "0.0000",
                ["origin"] = "见包装",
                ["level"] = "",
                ["business_type"] = "购销",
                ["goods_number"] = "",
                ["gift_switch"] = "Y",
                ["gift_type"] = "ratio",
                ["bonus"] = bouns.Format2(),
                ["allow_discount"] = "Y",
                ["allow_fluctuation_price"] = tbOccasionalPrice.IsChecked.GetValueOrDefault() ? "Y" : "N",
                ["unique_sn"] = "",
                ["specification"] = tbProSpecification.Text,
                ["abstract"] = "",
                ["multi_pic_url"] = "",
                ["description"] = "",
                ["purchase_specification"] = "1.00",
                ["gx_stock_switch"] = "开启",
                ["product_type"] = "普通商品",
                ["tax_rate"] = "0.0000",
                ["allow_labelprint"] = "N",
                ["grossProfit"] = tbProGroRate.Text,
                ["is_current_prices"] = tbTimeLagPrice.IsChecked.GetValueOrDefault() ? "Y" : "N"
            };

            // Group fields are added whenever a nonstandard group is held in mNonstCate, whatever
            // the barcode mode.
            if (mNonstCate != null)
            {
                data.Add("group_id", mNonstCate?.id);
                data.Add("group_name", mNonstCate?.name);
            }

            // Including proid makes the same endpoint update the edited product instead of
            // creating one.
            if (mProduct != null)
            {
                data.Add("proid", mProduct.proid);
            }

            // The request is synchronous, so the following lines run only after the server
            // replies; IsLoading and the progress bar are reset in both branches.
            IsLoading = true;
            pbLoading.Visibility = Visibility.Visible;
            var paramsMap = new ParamsMap();
            paramsMap.Put("data", data.ToString());
            var result = HttpRequester.PostSync<GetProductResult>(ApiClient.MIN_CREAT_EDITPRODUCT, paramsMap, 10);
            if (result.IsSucceed())
            {
                // After success the version task runs and the no-code product list is reloaded, so
                // the local cache read when editing includes this product.
                new QueryAndReportVerIdTask(false).Exec();
                LoadNocodeProListUtil.LoadNocodeProList();
                // The returned id is kept for RelevancyBigPack, and hintInfo tells the caller
                // through OnClosing that a save happened.
                Proid = result.result.proid;
                hintInfo = "更新";
                IsLoading = false;
                pbLoading.Visibility = Visibility.Collapsed;
                Toast.SuccessGlobal(mProduct != null ? "保存成功" : "创建成功!", 2);
                if (isClose) Close();
                return true;
            }
            else
            {
                // On failure the loading flag is cleared so the user can correct the form and save
                // again.
                IsLoading = false;
                pbLoading.Visibility = Visibility.Collapsed;
                Toast.WaringGlobal("商品信息保存失败：" + result.getErrMsg(), 2);
                return false;
            }

        }

        /// <summary>
        /// 保存并新建
        /// </summary>
        private void SaveAndCreatProduct()
        {
            // Saves without closing, then replaces the hint with "更新并新建" before closing so the
            // caller receives that value in OnClosing.
            if (!SaveProduct(false)) return;
            hintInfo = "更新并新建";
            Close();
        }

        /// <summary>
        /// 创建商品成功后关联大包
        /// </summary>

        private void RelevancyBigPack()
        {
            // Saves first so a product id exists, then opens the relation page for that id; an
            // empty id from the reply stops with a toast instead.
            if (!SaveProduct(false)) return;
            if (StringExtensions.IsEmpty(Proid))
            {
                Toast.WaringGlobal("获取商品id异常，请前往商品界面绑定", 2);
                return;
            }
            var dialog = new MultifunctionDialog(@"https://iot.example/#/productRelation?H5Types=1&proid=" + Proid);
            dialog.ShowDialog();
        }

        /// <summary>
        /// 展示搜索过的图片
        /// </summary>
        private void ShowSelectedProImg()
        {
            // The image search is keyed by the product name, so a name is required; the picked
            // image replaces ProImg through GetPicUrl.
            var name = tbProName.Text;
            if (StringExtensions.IsEmpty(name))
            {
                Toast.WaringGlobal("请先填写商品名称", 2);
                return;
            }
            var dialog = new ShowSelectedProImgDialog(name, this);
            dialog.SetListener(str =>
            {
                Image.Source = GetPicUrl(str);
            });
            dialog.ShowDialog();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Passes hintInfo to the caller on every close: null when nothing was saved, "更新"
            // after a save, "更新并新建" after save-and-new.
            Action?.Invoke(hintInfo);
        }
    }
}
