/*
 * Prints shelf price labels and prepacked weight labels on the USB label printer named in device
 * settings, drawing each page with System.Drawing. CreateAndPrintTag and CreateAndPrintTagV2 first
 * pick a template: the custom page stored as JSON in settings when the id is "-1", or a database
 * row otherwise. They size the paper from that template's config, and a PrintPage handler maps
 * each template element's key to a product field, then draws either text at the element's position
 * or an EAN-13 barcode. CreateAndPrintTag sends one job per copy of each product, while
 * CreateAndPrintTagV2 prints a single page and uses fixed values when no product is given.
 * LabelPrintPackage uses a fixed 40 by 30 layout and builds a barcode that carries the computed
 * total price. A missing template or printer setting shows a warning toast and ends the call
 * before anything prints.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using lorverel.module.database.dbhelper;
using lorverel.module.product.model;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.result;
using lorverel.net.util;
using lorverel.util;
using lorverel.view;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Windows.Controls;
using lorverel.module.webview;

namespace lorverel.hardware.printer
{
    /// <summary>
    /// 创建打印价签
    /// </summary>
    public static class CreateAndPrintTagFormat
    {
        #region 打印价签
        /// <summary>
        /// 创建创建lable
        /// </summary>
        public static void CreateAndPrintTag(List<LabelPrintProduct> productList, List<Product> products = null)
        {
            // Returns without any message, but only when both lists are null or empty.
            if ((productList == null || productList.Count <= 0) && (products == null || products.Count <= 0))
            {
                return;
            }
            // When productList is empty but products has items, each Product is wrapped as a
            // LabelPrintProduct. If productList already has items, products is ignored.
            if ((productList == null || productList.Count <= 0) && products != null && products.Count > 0)
            {
                if (productList == null)
                {
                    productList = new List<LabelPrintProduct>();
                }
                productList.AddRange(products.Select(product => new LabelPrintProduct(product)));
            }
            // The template id, printer name and drawing options are read from device settings once
            // per call, before any printing starts.
            string templateId = GlobalSetting.Get().DeviceSetting.TEemplateId;
            if (StringExtensions.IsEmpty(templateId))
            {
                Toast.WaringGlobal("请先选择打印模版", 2);
                return;
            }
            PrintTagList queryPrintTagById = null;
            // Id "-1" selects the custom page kept as JSON in settings instead of a database row.
            // If that JSON yields null, queryPrintTagById stays null and the check below stops the
            // call.
            if (templateId.Equals("-1"))
            {
                string customPagePrintModelJsonStr = GlobalSetting.Get().DeviceSetting.CustomPagePrintModel;
                CustomPagePrintModel pagePrintModel = JsonUtils.FromJson<CustomPagePrintModel>(customPagePrintModelJsonStr);
                queryPrintTagById = pagePrintModel?.page;
            }
            else
            {
                queryPrintTagById = DaoManager.Get().PrintTagDao().QueryPrintTagById(templateId);
            }

            // A missing database row and a missing custom page both end the call here with the
            // same warning.
            if (queryPrintTagById == null)
            {
                Toast.WaringGlobal("获取价签模版异常，请重新登录后重试", 2);
                return;
            }

            string printPriceTagName = GlobalSetting.Get().DeviceSetting.UsbPriceTagPrinterName;
            if (StringExtensions.IsEmpty(printPriceTagName))
            {
                Toast.WaringGlobal("请先选择价签打印机", 2);
                return;
            }

            //字体大小
            string printDirection = GlobalSetting.Get().DeviceSetting.PrintDirection;
            string printPriceFontSize = GlobalSetting.Get().DeviceSetting.PrintPriceSizeFontSize;
            string printVipPriceFontSize = GlobalSetting.Get().DeviceSetting.PrintVipPriceSizeFontSize;
            // Decides whether the barcode element also prints its digits under the bars; only the
            // exact value "显示" turns the digits on.
            string printProductBarCode = GlobalSetting.Get().DeviceSetting.PrintProductBarCode;
            string printProductZzType = GlobalSetting.Get().DeviceSetting.PrintProductZZType;
            // Template width is scaled by 4 and height by 100/26 to get the paper size in
            // hundredths of an inch; for example width 40 and height 30 give 160 by 115. The same
            // factors are used by CreateAndPrintTagV2.
            int width = DecimalUtils.ParseInt(queryPrintTagById.config.width.ToString(CultureInfo.InvariantCulture)) * 4;
            int height = (DecimalUtils.ParseInt(queryPrintTagById.config.height.ToString(CultureInfo.InvariantCulture)) * 100) / 26;
            // One PaperSize is shared by every job in this call. The name string is only a label;
            // the driver gets the numeric width and height.
            PaperSize paperSize = new PaperSize($"{width}mm * {height}mm", width, height);

            foreach (var product in productList)
            {
                // The copy count comes from product.num, parsed again on every pass. If it parses
                // to a fraction such as 2.5, i takes 0, 1 and 2, so three labels print; zero or a
                // negative value prints none.
                for (int i = 0; i < DecimalUtils.Parse(product.num); i++)
                {
                    // Each copy is its own PrintDocument and print job, all using the same printer
                    // and paper.
                    PrintDocument pd = new PrintDocument
                    {
                        PrinterSettings = { PrinterName = printPriceTagName },
                        DefaultPageSettings =
                        {
                            PaperSize =paperSize
                        }
                    };

                    // The handler draws one page when pd.Print is called. It captures this loop's
                    // product, so each job draws its own product's fields.
                    pd.PrintPage += (sender, args) =>
                    {
                        System.Drawing.Graphics g = args.Graphics;
                        // The rotation is applied before any element is drawn in this handler, so
                        // it turns this page's content.
                        if (StringExtensions.NotEmpty(printDirection) && !printDirection.Equals("正向"))
                        {
                            g.TranslateTransform(args.PageBounds.Width, args.PageBounds.Height);
                            g.RotateTransform(180);
                        }
                        // Elements are drawn in template order. Each one either draws a barcode
                        // and continues, or sets proStr and falls through to the shared text
                        // drawing at the end of the loop.
                        foreach (LabelsResult label in queryPrintTagById.android_config_value)
                        {
                            // A key that matches no case leaves proStr empty, so the element is
                            // skipped. The same happens for cases that set nothing, such as brand,
                            // num and promotion time.
                            string proStr = "";
                            string fieldKey = label.key;
                            if (TextUtils.isEmpty(fieldKey))
                            {
                                continue;
                            }

                            switch (fieldKey)
                            {
                                case "{$price}":
                                    // Price goes through StringExtensions.Format2, while
                                    // original_price below uses DecimalUtils.Format, so the two
                                    // keys can show the same price in different formats.
                                    proStr = StringExtensions.Format2(product?.price);
                                    break;

                                case "{$qgp}":
                                    proStr = product?.qgp;
                                    break;

                                case "{$shop_name}":
                                    // The shop name comes from the shop config, not the product. A
                                    // null config or shop gives null, and the element is skipped.
                                    proStr = ShopConfigUtils.Get()?.GetShop()?.name;
                                    break;

                                case "{$name}":
                                    proStr = product?.name;
                                    break;

                                case "{$text}":
                                    proStr = label.text;
                                    break;

                                // The barcode element draws itself and skips the shared text
                                // drawing below through continue. EAN-13 needs 12 or 13 digits, so
                                // other bar_code values leave the barcode element blank.
                                case "{$bar_code}":
                                    proStr = product?.bar_code;

                                    string barCodeStr = proStr;
                                    try
                                    {
                                    if ("显示".Equals(printProductBarCode))
                                    {
                                        // When digits are shown, the bars take the top three
                                        // quarters of the element's height and the digits start
                                        // just below them. For example, height 40 gives bars 30
                                        // tall, with text at top + 30.
                                        var w2 = new util.BarcodeBitmapWriter
                                        {
                                            Format = ZXing.BarcodeFormat.EAN_13,
                                            Options = new ZXing.Common.EncodingOptions
                                            {
                                                Height = (int)Math.Floor(label.height * 3 / 4F),
                                                PureBarcode = true,
                                                Width = (int)Math.Floor(label.width),
                                            }
                                        };
                                        Bitmap bitmap = w2.Write(barCodeStr);
                                        // The barcode's x position is half of label.left, while
                                        // text elements use label.left unchanged, so the
                                        // template's left values are read on two scales.
                                        g.DrawImage(bitmap,
                                            new Point((int)Math.Floor(label.left * 0.5),
                                                (int)Math.Floor(label.top)));
                                        // The digits use the template font size as is, not the 0.7
                                        // factor applied to other text.
                                        g.DrawString(barCodeStr, new Font(label.fontFamily, label.font),
                                            Brushes.Black,
                                            new PointF((float)(label.left * 0.5), label.top + (label.height * 3 / 4F)));
                                    }
                                    else
                                    {
                                        // Without digits, the bars fill the element's full height.
                                        var w2 = new util.BarcodeBitmapWriter
                                        {
                                            Format = ZXing.BarcodeFormat.EAN_13,
                                            Options = new ZXing.Common.EncodingOptions
                                            {
                                                Height = (int)Math.Floor(label.height),
                                                PureBarcode = true,
                                                Width = (int)Math.Floor(label.width),
                                            }
                                        };
                                        Bitmap bitmap = w2.Write(barCodeStr);
                                        g.DrawImage(bitmap,
                                            new Point((int)Math.Floor(label.left * 0.5),
                                                (int)Math.Floor(label.top)));
                                    }
                                    }
                                    catch (Exception)
                                    {
                                        // Content that EAN-13 cannot encode leaves this element blank.
                                    }

                                    // Skips the shared DrawString so the barcode value is not
                                    // drawn a second time as plain text.
                                    continue;
                                case "{$bar_code_text}":
                                    // This key draws the barcode digits as an ordinary text
                                    // element, whatever the barcode display setting is.
                                    proStr = product?.bar_code;
                                    break;

                                case "{$serialnum}":
                                    proStr = product?.serial_num;
                                    break;

                                case "{$specification}":
                                    proStr = product?.specification;
                                    break;

                                case "{$unit_name}":
                                    proStr = product?.unit_name;
                                    break;

                                case "{$vipprice}":
                                    // The ?? falls back to price only when vip_price is null. An
                                    // empty vip_price stays empty, and the element is skipped.
                                    proStr = product?.vip_price ?? product?.price;
                                    break;

                                case "{$origin}":
                                    proStr = product?.origin;
                                    break;

                                case "{$brand}":
                                    break;

                                case "{$level}":
                                    proStr = product?.level;
                                    break;

                                case "{$supplier_name}":
                                    proStr = product?.supplier_name;
                                    break;

                                case "{$supplier_no}":
                                    proStr = product?.supplier_id;
                                    break;

                                case "{$promotion_time}":
                                    proStr = "";
                                    break;

                                case "{$original_price}":
                                    proStr = DecimalUtils.Format(product?.price);
                                    break;

                                case "{num}":
                                case "{$num}":
                                    //剩余数量
                                    break;

                                case "{$print_time}":
                                case "{@print_time}":
                                    //打印时间
                                    proStr = DateUtils.GetCurDate();
                                    break;
                            }

                            if (StringExtensions.IsEmpty(proStr))
                            {
                                continue;
                            }

                            // Text elements use the template font size scaled by 0.7;
                            // CreateAndPrintTagV2 applies 0.6 to the same templates.
                            Font font = new Font(label.fontFamily, (float)(label.font * 0.7));
                            g.DrawString(proStr, font, Brushes.Black,
                                new PointF((float)label.left, (float)label.top));
                        }

                    };

                    // PrintDocument.Print raises PrintPage before it returns, so the handler above
                    // runs once for this copy.
                    pd.Print();
                }
            }
        }

        /// <summary>
        /// Prints one label page from either a saved price-label config (model) or a custom page
        /// passed in directly; model is used when both are given. When product is null, price, name
        /// and barcode take fixed fallback values, so a template can be printed without real
        /// product data.
        /// </summary>
        public static void CreateAndPrintTagV2(PriceLabelConfigModel model, LabelPrintProduct product = null,
            CustomPagePrintModel customPagePrintModel = null)
        {
            if (model == null && customPagePrintModel == null)
            {
                return;
            }

            // This default applies when only a custom page is passed, so barcode digits are
            // printed in that case.
            string printProductBarCode = "显示";
            PrintTagList queryPrintTagById = null;
            if (model != null)
            {
                printProductBarCode = model.print_product_bar_code;
                // As in CreateAndPrintTag, id "-1" loads the custom page from settings and
                // replaces any customPagePrintModel that was passed in.
                if (model.template_id.Equals("-1"))
                {
                    string customPagePrintModelJsonStr = GlobalSetting.Get().DeviceSetting.CustomPagePrintModel;
                    CustomPagePrintModel pagePrintModel = JsonUtils.FromJson<CustomPagePrintModel>(customPagePrintModelJsonStr);
                    customPagePrintModel = pagePrintModel;
                    queryPrintTagById = pagePrintModel?.page;
                }
                else
                {
                    queryPrintTagById = DaoManager.Get().PrintTagDao().QueryPrintTagById(model.template_id);
                }
            }
            else
            {
                queryPrintTagById = customPagePrintModel?.page;
            }

            if (queryPrintTagById == null)
            {
                Toast.WaringGlobal("获取价签模版异常，请重新登录后重试", 2);
                return;
            }

            string printPriceTagName = GlobalSetting.Get().DeviceSetting.UsbPriceTagPrinterName;
            if (StringExtensions.IsEmpty(printPriceTagName))
            {
                Toast.WaringGlobal("请先选择价签打印机", 2);
                return;
            }

            // The config sizes stay float and are truncated only after scaling. For example, width
            // 40.3 becomes (int)161.2, which is 161.
            float width = queryPrintTagById.config.width;
            float height = queryPrintTagById.config.height;
            // Width is multiplied by 4 here, as in CreateAndPrintTag; height uses the
            // same 100/26 factor. For example, 40 by 30 gives 160 by 115.
            PaperSize paperSize = new PaperSize($"{width}mm * {height}mm", (int)(width * 4), (int)((height * 100) / 26F));
            // A single job with a single page: no copy count or print-direction rotation is
            // applied here.
            PrintDocument pd = new PrintDocument
            {
                PrinterSettings = { PrinterName = printPriceTagName },
                DefaultPageSettings =
                {
                    PaperSize = paperSize
                }
            };

            pd.PrintPage += (sender, args) =>
            {
                System.Drawing.Graphics g = args.Graphics;
                foreach (LabelsResult label in queryPrintTagById.android_config_value)
                {
                    string proStr = "";
                    string fieldKey = label.key;
                    if (TextUtils.isEmpty(fieldKey))
                    {
                        continue;
                    }

                    switch (fieldKey)
                    {
                        case "{$price}":
                            // The fallback is used only when product is null or its price is null.
                            proStr = product?.price ?? "50.00";
                            break;

                        case "{$qgp}":
                            proStr = product?.qgp;
                            break;

                        case "{$shop_name}":
                            proStr = ShopConfigUtils.Get()?.GetShop()?.name;
                            break;

                        case "{$name}":
                            proStr = product?.name ?? "测试商品";
                            break;

                        case "{$text}":
                            proStr = label.text;
                            break;

                        case "{$bar_code}":
                            // With no product, a fixed digit string is encoded so the barcode
                            // element still shows something.
                            proStr = product?.bar_code ?? "6295411456456";
                            string barCodeStr = proStr;
                            // The same split as in CreateAndPrintTag: bars over three quarters of
                            // the height plus digits, or bars over the full height.
                            if (StringExtensions.NotEmpty(printProductBarCode) && printProductBarCode.Equals("显示"))
                            {
                                var w2 = new util.BarcodeBitmapWriter
                                {
                                    Format = ZXing.BarcodeFormat.EAN_13,
                                    Options = new ZXing.Common.EncodingOptions
                                    {
                                        Width = (int)Math.Floor(label.width),
                                        Height = (int)Math.Floor(label.height * 3 / 4F),
                                        PureBarcode = true
                                    }
                                };
                                Bitmap bitmap = w2.Write(barCodeStr);
                                g.DrawImage(bitmap,
                                    new Point((int)Math.Floor(label.left * 0.5),
                                        (int)Math.Floor(label.top)));
                                g.DrawString(barCodeStr, new Font(label.fontFamily, label.font), Brushes.Black,
                                    new PointF((float)(label.left * 0.5), label.top + (label.height * 3 / 4F)));
                            }
                            else
                            {
                                var w2 = new util.BarcodeBitmapWriter
                                {
                                    Format = ZXing.BarcodeFormat.EAN_13,
                                    Options = new ZXing.Common.EncodingOptions
                                    {
                                        Width = (int)Math.Floor(label.width),
                                        Height = (int)Math.Floor(label.height),
                                        PureBarcode = true
                                    }
                                };
                                Bitmap bitmap = w2.Write(barCodeStr);
                                g.DrawImage(bitmap,
                                    new Point((int)Math.Floor(label.left * 0.5),
                                        (int)Math.Floor(label.top)));
                            }

                            // Skips the shared DrawString below, so the barcode value is not drawn
                            // again as text.
                            continue;
                        case "{$bar_code_text}":
                            proStr = product?.bar_code;
                            break;

                        case "{$serialnum}":
                            proStr = product?.serial_num;
                            break;

                        case "{$specification}":
                            proStr = product?.specification;
                            break;

                        case "{$unit_name}":
                            proStr = product?.unit_name;
                            break;

                        case "{$vipprice}":
                            // Falls back first to price, then to "50.00", each only when the
                            // previous value is null.
                            proStr = product?.vip_price ?? product?.price ?? "50.00";
                            break;

                        case "{$origin}":
                            proStr = product?.origin;
                            break;

                        case "{$brand}":
                            break;

                        case "{$level}":
                            proStr = product?.level;
                            break;

                        case "{$supplier_name}":
                            proStr = product?.supplier_name;
                            break;

                        case "{$supplier_no}":
                            proStr = product?.supplier_id;
                            break;

                        case "{$promotion_time}":
                            proStr = "";
                            break;

                        case "{$original_price}":
                            proStr = DecimalUtils.Format(product?.price);
                            break;

                        case "{num}":
                        case "{$num}":
                            //剩余数量
                            break;

                        case "{$print_time}":
                        case "{@print_time}":
                            //打印时间
                            proStr = DateUtils.GetCurDate();
                            break;
                    }

                    if (StringExtensions.IsEmpty(proStr))
                    {
                        continue;
                    }

                    // Text here is scaled by 0.6 of the template font size.
                    Font font = new Font(label.fontFamily, (float)(label.font * 0.6));
                    g.DrawString(proStr, font, Brushes.Black,
                        new PointF((float)label.left, (float)label.top));
                }
            };

            pd.Print();
        }
        #endregion

        /// <summary>
        /// 打印贴牌价签
        /// </summary>
        /// <param name="products"></param>
        public static void LabelPrintPackage(List<LabelPrintProduct> products)
        {
            // Empty input shows a warning, unlike the tag methods, which return without one.
            if (products == null || products.Count <= 0)
            {
                Toast.WaringGlobal("请先选择打印商品", 2);
                return;
            }

            foreach (var product in products)
            {
                // The printer name is read and checked again for each product. An empty name
                // returns from the whole method, and products earlier in the list have already
                // printed by then.
                string printName = GlobalSetting.Get().DeviceSetting.UsbPriceTagPrinterName;
                if (StringExtensions.IsEmpty(printName))
                {
                    Toast.WaringGlobal("请选择USB价签打印机", 2);
                    return;
                }

                // product.num is passed through DecimalUtils.Trim with 3 places and used as the
                // weight in kilograms on the label and in the total.
                float proNum = DecimalUtils.Trim(product.num, 3);
                string proPrice = product.price;
                string proQgp = product.qgp;
                string mDate = product.packageDate;
                int printNum = product.printNum;
                // The 90 by 30 barcode size matches the DrawImage size used in both page handlers.
                var writer = new util.BarcodeBitmapWriter
                {
                    Format = ZXing.BarcodeFormat.EAN_13,
                    Options = new ZXing.Common.EncodingOptions
                    {
                        Width = 90,
                        Height = 30,
                        PureBarcode = true
                    }
                };
                string barcode = product.bar_code;
                // A code shorter than 7 characters gets the shop's configured scatter-barcode
                // prefix in front of it; longer codes are used as they are.
                if (barcode.Length < 7)
                    barcode = ShopConfigUtils.Get().GetShopConfigList().scatter_barcode_rule_customize_prefix + barcode;

                // The total is unit price times weight, both trimmed first. For example, price
                // "12.50" and weight 0.5 give 6.25.
                var lastPrice = DecimalUtils.Trim(proPrice, 2) * DecimalUtils.Trim(proNum, 3);
                string endMonetary = DecimalExtensions.Format(lastPrice);
                // Removes the decimal point and left-pads to five characters. If endMonetary is
                // "6.25", this gives "00625"; longer strings are not shortened.
                string result = endMonetary.Replace(".", "").PadLeft(5, '0');
                barcode = barcode + result;
                // The EAN-13 check digit is appended last, so both the bitmap and the printed
                // digits include it.
                string checkCode = EncryptUtils.GetEAN13CheckCode(barcode);
                barcode += checkCode;
                var tmpBitmap = writer.Write(barcode);

                // The paper size is fixed at 157 by 118, whatever template is configured.
                PaperSize paperSize = new PaperSize("40mm * 30mm", 157, 118);
                PrintDocument pd = new PrintDocument
                {
                    PrinterSettings = { PrinterName = printName },
                    DefaultPageSettings = { PaperSize = paperSize }
                };
                string productName = product?.name;
                Font font = new Font("宋体", 8);
                string shopName = ShopConfigUtils.Get().GetShop()?.name;
                float leftDistance = 0f;
                // Centering assumes about 13.9 units per character across the 157-wide label. A
                // 5-character shop name gives (157 − 69.5) / 2 = 43.75. A name of 12 or more
                // characters, or a null name, starts at 0.
                if (shopName?.Length < 12)
                {
                    var shopWidth = 157 - shopName?.Length * 13.9;
                    leftDistance = (float)shopWidth / 2;
                }

                float leftDistance1 = 0f;
                // The product name on the first line is centered with the same per-character
                // estimate.
                if (productName?.Length < 12)
                {
                    var shopWidth = 157 - productName?.Length * 13.9;
                    leftDistance1 = (float)shopWidth / 2;
                }

                // The two handlers differ in the header and the data row: with a shelf life set,
                // both gain the package date. The total price also moves to x 90 and 80 instead of
                // 100.
                if (StringExtensions.NotEmpty(proQgp))
                {
                    // Lines are drawn top to bottom at fixed y positions 3 to 98, with the barcode
                    // image between the price row and the barcode digits.
                    pd.PrintPage += (sender, args) =>
                    {
                        System.Drawing.Graphics g = args.Graphics;
                        g.DrawString(productName ?? "", font, Brushes.Black, new PointF(leftDistance1, 3));
                        g.DrawString("净重(Kg) 单价/Kg 包装日期", font, Brushes.Black, new PointF(2, 16));
                        g.DrawString(DecimalUtils.Format3(proNum) + " " + DecimalUtils.Format(proPrice) + "  " + mDate, font, Brushes.Black, new PointF(2, 29));
                        g.DrawImage(tmpBitmap, 2, 42, 90, 30);
                        g.DrawString("总价", new Font("宋体", 10), Brushes.Black, new PointF(90, 42));
                        g.DrawString("￥" + endMonetary, new Font("宋体", 9), Brushes.Black, new PointF(80, 60));
                        g.DrawString(barcode ?? "", font, Brushes.Black, new PointF(2, 74));
                        g.DrawString("保质期：" + proQgp + "天", font, Brushes.Black, new PointF(2, 86));
                        g.DrawString(shopName ?? "", font, Brushes.Black, new PointF(leftDistance, 98));
                        g.ResetTransform();
                    };
                }
                else
                {
                    pd.PrintPage += (sender, args) =>
                    {
                        System.Drawing.Graphics g = args.Graphics;
                        g.DrawString(productName ?? "", font, Brushes.Black, new PointF(leftDistance1, 3));
                        g.DrawString("净重(Kg) 单价/Kg", font, Brushes.Black, new PointF(2, 16));
                        g.DrawString(DecimalUtils.Format3(proNum) + " " + DecimalUtils.Format(proPrice), font, Brushes.Black, new PointF(2, 29));
                        g.DrawImage(tmpBitmap, 2, 42, 90, 30);
                        g.DrawString("总价", new Font("宋体", 10), Brushes.Black, new PointF(100, 42));
                        g.DrawString("￥" + endMonetary, new Font("宋体", 9), Brushes.Black, new PointF(100, 60));
                        g.DrawString(barcode ?? "", font, Brushes.Black, new PointF(2, 74));
                        g.DrawString("保质期：" + proQgp + "天", font, Brushes.Black, new PointF(2, 86));
                        g.DrawString(shopName ?? "", font, Brushes.Black, new PointF(leftDistance, 98));
                        g.ResetTransform();
                    };
                }

                // The same PrintDocument and handler are printed printNum times, each as a
                // separate job. A printNum of zero or less prints nothing.
                for (int i = 0; i < printNum; i++)
                {
                    pd.Print();
                }
            }
        }
    }
}
