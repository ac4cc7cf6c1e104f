/*
 * Process-wide product cache, created on first use by Get and dropped by SetEmpty. It indexes the
 * same Product objects several ways: by barcode, by product id, by the no code, by category, by
 * loose (散称) barcode, and by multi-code alias. It also holds category names and no-code product
 * groups. The Replace overloads load whole maps from server data; Put and Deprecate change one
 * product across the indexes. GetProduct resolves a code by barcode, then by no, then as a
 * weighing-scale code that carries a product code and an amount, and it returns copies.
 * FindProByCode answers from the pool at once through the listener and otherwise queues
 * FindProByCodeTask.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorverel.global;
using lorverel.module.product.model;
using lorverel.module.promotion.promotionplan;
using lorverel.module.runnable;
using lorverel.module.runnable.task.result;
using lorverel.net.result;
using lorverel.util;

// ReSharper disable CSharpWarnings::CS1591

namespace lorverel.module.product {
    public class ProPool {
        /// <summary>
        /// Created lazily by Get and set to null by SetEmpty, so the next Get after a reset builds
        /// a fresh, empty pool.
        /// </summary>
        private static ProPool? sInstance;
        private Map<string, Product> CasualProMap;// 散称map

        private Map<string, string>? mCateMap; // 商品分类
        private Map<string, Product>? mMapPro; // 商品池
        private Map<string, Product> mMapProIdPro;
        private Map<string, List<Product>>? mMapCatePro; // 目录下的所有商品
        private Map<string, List<NoCodePro>>? mNoCodePros; // 无码商品

        private Map<string, Product>? mMapNoPro; // 商品池
        /// <summary>
        /// Maps an alias code to the list of barcodes whose products it stands for. Both
        /// FindProByCode and FindProByCodeTask read it.
        /// </summary>
        private Map<string, List<string>>? mMapMultiCode; // 一物多码

        /// <summary>
        /// Set to true by the six-map Replace and back to false by SetEmpty.
        /// </summary>
        private bool mLoaded;

        public Map<string, Product> LooseProMap => CasualProMap;
        public Map<string, Product> MapPro => mMapPro;
        public Map<string, Product> MapProIdPro => mMapProIdPro;
        public Map<string, List<NoCodePro>> NoCodePros => mNoCodePros;

        public Map<string, List<Product>> MapCatePro => mMapCatePro;

        public Map<string, Product> MapNoPro => mMapNoPro;
        public Map<string, List<string>>? MapMultiCode => mMapMultiCode;

        public Map<string, string>? MapCate => mCateMap;

        private ProPool() {
            CasualProMap = new Map<string, Product>();
            mMapPro = new Map<string, Product>();
            mMapProIdPro = new Map<string, Product>();
            mNoCodePros = new Map<string, List<NoCodePro>>();
            mMapCatePro = new Map<string, List<Product>>();
            mMapNoPro = new Map<string, Product>();
            mMapMultiCode = new Map<string, List<string>>();
            mCateMap = new Map<string, string>();
            mLoaded = false;
        }

        public static ProPool Get() {
            // The first call creates the instance; later calls return the same object until
            // SetEmpty runs.
            return sInstance ??= new ProPool();
        }

        public void ReplaceMultiCode(Dictionary<string, List<string>> multi_barcode_pro_relation_map) {
            // A null map leaves the current aliases in place and does not clear them.
            lock (this) {
                if (multi_barcode_pro_relation_map != null) {
                    mMapMultiCode?.Replace(multi_barcode_pro_relation_map);
                }
            }
        }

        /// <summary>
        /// Each server map goes to its matching index. The alias map goes through ReplaceMultiCode
        /// so that it is replaced under its lock. Category names and no-code groups are loaded by
        /// the other overloads, not here.
        /// </summary>
        public void Replace(Dictionary<string, Product> pro_map, Dictionary<string, List<Product>> cate_map, Dictionary<string, Product> no_pro_map, Dictionary<string, List<string>> multi_barcode_pro_relation_map, Dictionary<string, Product> looseProMap, Dictionary<string, Product> proId_map) {
            mMapPro?.Replace(pro_map);
            mMapProIdPro.Replace(proId_map);
            mMapCatePro?.Replace(cate_map);
            mMapNoPro?.Replace(no_pro_map);
            ReplaceMultiCode(multi_barcode_pro_relation_map);
            CasualProMap?.Replace(looseProMap);
            mLoaded = true;
        }

        public void Replace(Map<string, string> cateMap) {
            // Merges into the existing names and overwrites keys that already exist. The map is
            // never cleared, so a category that is missing from cateMap keeps its old name.
            mCateMap?.PutAll(cateMap, KeyAlreadyExistAction.REPLACE);
        }

        public void Replace(Map<string, List<NoCodePro>> list) {
            // The map is cleared first, so a group that is absent from the new data disappears.
            mNoCodePros?.Clear();
            mNoCodePros?.PutAll(list, KeyAlreadyExistAction.REPLACE);
        }

        public List<NoCodePro> GetProListByGroupId(string groupId) {
            // An unknown group id gives a new empty list, never null.
            return mNoCodePros?.Get(groupId) ?? new List<NoCodePro>();
        }

        public List<NoCodePro> GetAllNoCodePros() {
            // Reads the saved local copy stored under "NOT_CODE_PRO_JSON", not the in-memory
            // groups. It gives an empty list when nothing is stored.
            var list = LocalData.Get<List<NoCodePro>>("NOT_CODE_PRO_JSON");
            return list ??= new List<NoCodePro>();
        }

        public Product? GetProByProId(string proId) {
            return MapProIdPro?.Get(proId);
        }

        /// <summary>
        /// Takes a product out of its category list by matching proid. Products without a category,
        /// and categories with no list, are ignored.
        /// </summary>
        public void RemoveCatePro(Product? product) {
            if (product == null || StringExtensions.IsEmpty(product.cate_id)) return;
            List<Product>? listPro = MapCatePro?.Get(product.cate_id);
            if (listPro == null) return;
            // Only the first match is removed. The break is needed because removing from listPro
            // while the Where query is still enumerating it would fail on the next step.
            foreach (Product pro in listPro.Where(pro => StringExtensions.NotEmpty(pro.proid) && pro.proid.Equals(product.proid))) {
                listPro.Remove(pro);
                break;
            }
            // The same list object is stored again under its key.
            if(MapCatePro!=null) MapCatePro.Put(product.cate_id, listPro, KeyAlreadyExistAction.REPLACE);
        }

        public void FindProByCode(string inputCode, Action<TaskResult<FindProTaskResult>> listener) {
            // The search is logged only for non-empty codes; the lookup below runs either way.
            if (!StringExtensions.IsEmpty(inputCode)) OpDetailUtils.Get().SearchProByBarCode(inputCode, true);
            // Contains also accepts loose codes whose base code is pooled, so GetProduct may build
            // a priced loose product here.
            if (Contains(inputCode)) {
                Product? product = GetProduct(inputCode);
                if (product is { deprecated: false } && MapMultiCode != null && MapMultiCode.ContainsKey(inputCode)) {
                    List<string> barCodes = MapMultiCode[inputCode];
                    // Alias barcodes with no pooled product are skipped. The scanned product
                    // always leads, so this path never yields an empty list.
                    if (barCodes.Count != 0) {
                        List<Product> products = barCodes.Select(GetProduct).Where(pro => pro != null).ToList();
                        // Unlike the task, this path puts the directly scanned product ahead of
                        // its aliases. That product is present and not deprecated here.
                        products.Insert(0, product);
                        if (products.Count != 0) {
                            TaskResult<FindProTaskResult> result = new TaskResult<FindProTaskResult> {
                                    Data = new FindProTaskResult(products)
                            };
                            listener.Invoke(result);
                            return;
                        }
                    }
                }

                // A plain pooled hit goes straight to the listener, without the task queue.
                if (product is { deprecated: false }) {
                    TaskResult<FindProTaskResult> result = new TaskResult<FindProTaskResult> {
                            Data = new FindProTaskResult(product)
                    };
                    listener.Invoke(result);
                    return;
                }
            }

            // Every other case goes to FindProByCodeTask. This covers an unknown code, a
            // deprecated product, and an empty code, which the task rejects. The task checks
            // aliases, then the pool, then the server.
            TaskManager.Get().Enqueue(new FindProByCodeTask(inputCode), listener);
        }

        /// <summary>
        /// Returns a copy, or null for an empty or unknown code. Direct hits come from the barcode
        /// map and then the no map. Otherwise a loose code is split up: chars 0-6 hold the product
        /// code, chars 2-6 a short fallback code, chars 7-11 the amount in cents, and for
        /// 18-character codes chars 12-16 the weight in thousandths.
        /// </summary>
        public Product? GetProduct(string inputCode) {
            if (StringExtensions.IsEmpty(inputCode)) return null;
            else {
                Product? product = mMapPro?.Get(inputCode) ?? mMapNoPro?.Get(inputCode);
                if (product == null) {
                    if (IsLooseCode(inputCode)) {
                        int length = inputCode.Length;
                        string code = inputCode.Substring(0, 7);
                        string itemCode = inputCode.Substring(2, 5);
                        // Loose base codes are looked up only in the barcode map, never in the no
                        // map.
                        if (mMapPro != null && (mMapPro.ContainsKey(code) || mMapPro.ContainsKey(itemCode))) {
                            // The pooled entry is copied before num, price and the loose flags are
                            // written, so the cached product stays unchanged.
                            product = mMapPro.Get(code)?.Copy() ?? mMapPro.Get(itemCode)?.Copy();
                            // Five digits read as cents: "01250" gives money 12.50.
                            float money = DecimalUtils.Trim(DecimalUtils.Parse(inputCode.Substring(7, 5)) / 100.0f, 2);
                            float price = DecimalUtils.Trim(product.price, 2);
                            float priceLooseGoodOnSale = PromotionUtils.get().onSale(product);
                            // onSale returning about -1 (within 0.01) means no sale price, so the
                            // list price is kept.
                            if (Math.Abs(priceLooseGoodOnSale - -1.0) > 0.01) price = priceLooseGoodOnSale;
                            // For a zero-priced product the code's amount becomes the price for
                            // one unit, unless a zero-price promotion gives its own price.
                            if (price == 0) {
                                product.num = "1";
                                float priceZeroCasualGood = PromotionUtils.get().ZeroPriceCasualGood(product);
                                if (Math.Abs(priceZeroCasualGood - -1.0) > 0.01) {
                                    product.price = priceZeroCasualGood.ToString();
                                } else {
                                    product.price = money.ToString();
                                }
                            } else {
                                // num is kept to 5 decimals, or 6 when the unit price is over 100.
                                // For example, money 12.50 at price 25 gives num 0.5.
                                int priceLen = 5;
                                if (price > 100.0f) priceLen = 6;
                                product.total_price = money;
                                switch (length) {
                                    case 12:
                                    case 13:
                                        product.num = DecimalUtils.Trim(money / price, priceLen).ToString();
                                        break;
                                    case 18:
                                        // The weight field is divided by 1000 and then scaled to
                                        // the product's unit. The factors (斤 ×2, 两 ×20, 克/g ×1000)
                                        // treat the base unit as a kilogram. For example, "00500"
                                        // gives 0.5, which is 1 斤.
                                        float weight = DecimalUtils.Trim(DecimalUtils.Parse(inputCode.Substring(12, 5)) / 1000.0f, 5);
                                        string unit = product.unit_name;
                                        switch (unit) {
                                            case "斤":
                                                weight *= 2;
                                                break;
                                            case "两":
                                                weight *= 20;
                                                break;
                                            case "克":
                                            case "g":
                                                weight *= 1000;
                                                break;
                                        }

                                        product.num = DecimalUtils.Trim2Str(weight, 5);
                                        // If price × weight does not equal the printed amount, the
                                        // price is re-derived from the amount. Price 12 at 1 斤
                                        // against money 12.50 becomes price 12.5, and
                                        // intercept_promotion is set.
                                        if (!(DecimalUtils.Trim(price * weight, 2)).Eq(money)) {
                                            product.price = DecimalUtils.Trim(money / weight, 2).ToString();
                                            product.intercept_promotion = true;
                                        }

                                        break;
                                }
                            }

                            product.loose_bar_code = inputCode;
                            product.is_loose = true;
                        }
                    }
                }

                // Every non-null result is copied here, so callers can change it without touching
                // the pool. Loose products are copied twice.
                product = product?.Copy();
                return product;
            }
        }
        
        /// <summary>
        /// Follows GetProduct's lookup order without building anything. It ignores the deprecated
        /// flag, so a deprecated product still counts as present.
        /// </summary>
        public bool Contains(string barCode) {
            if (string.IsNullOrEmpty(barCode)) return false;
            if (mMapPro != null && mMapPro.ContainsKey(barCode)) return true;
            if (mMapNoPro != null && mMapNoPro.ContainsKey(barCode)) return true;
            if (!IsLooseCode(barCode)) return false;
            string code = barCode.Substring(0, 7);
            string itemCode = barCode.Substring(2, 5);
            return mMapPro != null && (mMapPro.ContainsKey(code) || mMapPro.ContainsKey(itemCode));
        }

        /// <summary>
        /// Checks the barcode map only; no codes and loose codes are not counted.
        /// </summary>
        public bool ContainsBarcode(string barCode) {
            return !string.IsNullOrEmpty(barCode) && mMapPro != null && mMapPro.ContainsKey(barCode);
        }

        public bool IsLooseCode(string barCode) {
            if (StringExtensions.IsEmpty(barCode)) return false;
            int length = barCode.Length;
            // Any 12-character code counts as loose, with no prefix or checksum test.
            if (length == 12) return true; //外部价码
            bool ean13 = length == 13;
            bool looseCode = length == 18;
            // 13- and 18-character codes qualify only with a 2, 300 or 10 prefix.
            bool isLooseBarcode = (ean13 || looseCode) && (barCode.StartsWith("2") || barCode.StartsWith("300") || barCode.StartsWith("10"));
            if (!isLooseBarcode) return false;
            // Only 13-character codes must also pass the EAN-13 check digit; 18-character codes
            // skip it.
            return !ean13 || EncryptUtils.CheckEAN13Code(barCode);
        }

        /// <summary>
        /// Empties the maps of the current instance and then drops it. Maps already handed out
        /// through the properties are emptied too, except the product-id and no-code maps, which
        /// this method does not clear.
        /// </summary>
        public static void SetEmpty() {
            if (sInstance != null) {
                sInstance.mMapPro?.Clear();
                sInstance.mMapCatePro?.Clear();
                sInstance.mMapNoPro?.Clear();
                sInstance.mMapMultiCode?.Clear();
                sInstance.CasualProMap?.Clear();
                sInstance.mCateMap?.Clear();
                sInstance.mLoaded = false;
            }

            sInstance = null;
        }

        public List<Product>? GetProListByCateId(string cateId) {
            // Returns null for an unknown category; callers get the live list, not a copy.
            return MapCatePro?.Get(cateId);
        }

        public void Deprecate(PatchPro p) {
            string barCode = p.bar_code;
            // A barcode that is not in the pool is a no-op.
            if (mMapPro is not { } || !mMapPro.ContainsKey(barCode)) return;
            Product product = mMapPro.Get(barCode);
            // The flag is set on the pooled object itself, and the product stays in the barcode
            // map. Contains still reports it, but FindProByCode and FindProByCodeTask skip it. The
            // no and proid index entries are removed.
            product.deprecated = true;
            mMapNoPro?.Remove(product.no);
            mMapProIdPro?.Remove(product.proid);
        }

        /// <summary>
        /// Stores the one product instance under every key it has, replacing what was there. Empty
        /// keys are skipped, except for the loose map, which uses bar_code as it is.
        /// </summary>
        public void Put(Product product) {
            if (product == null) return;
            string barCode = product.bar_code;
            if (!string.IsNullOrEmpty(barCode)) mMapPro?.Put(barCode, product, KeyAlreadyExistAction.REPLACE);
            string proId = product.proid;
            if (!string.IsNullOrEmpty(proId)) mMapProIdPro.Put(proId, product, KeyAlreadyExistAction.REPLACE);

            string code = product.no;
            if (!string.IsNullOrEmpty(code)) mMapNoPro?.Put(code, product, KeyAlreadyExistAction.REPLACE);
            if (product.type.Equals("散称")) CasualProMap.Put(barCode, product, KeyAlreadyExistAction.REPLACE);
            // The category list is updated in place, or created when missing.
            if (StringExtensions.NotEmpty(product.cate_id)) Put(mMapCatePro?.Get(product.cate_id), product);
        }

        private void Put(List<Product>? list, Product product) {
            // A missing or empty list is replaced by a new list that is stored under the product's
            // category. After this, list is never null.
            if (list is not { Count: > 0 }) {
                list = new List<Product>();
                mMapCatePro?.Put(product.cate_id, list, KeyAlreadyExistAction.REPLACE);
            }

            if (list.Count <= 0) {
                list.Add(product);
            } else {
                bool isAdd = true;
                // An entry with the same proid is replaced at the same position; otherwise the
                // product is appended. The break ends enumeration right after the list is
                // modified.
                foreach (Product pro in list.Where(pro => pro.proid.Equals(product.proid))) {
                    int index = list.IndexOf(pro);
                    list.Remove(pro);
                    try {
                        list.Insert(index, product);
                    } catch (Exception) {
                        list.Add(product);
                    }

                    isAdd = false;
                    break;
                }

                if (isAdd) list.Add(product);
            }
        }

        public void SearchProByKeyword(string keyword, Action<TaskResult<FindProTaskResult>> callback) {
            // Keyword search always runs as a queued task, even when the pool could answer at
            // once.
            TaskManager.Get().Enqueue(new SearchProByKeywordTask(keyword), callback);
        }
    }
}
