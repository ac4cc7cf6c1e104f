/*
 * Sends loose-weight products from the product pool to one network barcode scale. GetScaleProducts
 * picks the products whose number parses as a positive int, drops duplicate numbers and sorts
 * them. Imort then opens one connection, turns each product into a PLU through ToPlu and transfers
 * them one by one. It counts successes and failures and disconnects in finally once connected. An
 * empty product list returns a message without connecting. A failed connect throws before anything
 * is sent. A transfer that throws is logged and counted as a failure, and the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using lorverel.module.product;
using lorverel.module.product.model;
using lorverel.util;
using obbetec.extend.rd;

namespace lorverel.sync_scale
{
    /// <summary>
    /// 传称：把商品库里的散称商品作为 PLU 逐条下发到局域网条码秤(荣达条码秤厂商库，
    /// sync_scale\extend\rd)，返回成功、失败条数和失败说明。
    /// </summary>
    public static class SycnScaleApi
    {
        /// <summary>
        /// All three native imports load from this relative path.
        /// </summary>
        private const string DLL_PATH = @"sync_scale\extend\rd\rtslabelscale.dll";

        /// <summary>
        /// 条码秤的通讯端口
        /// </summary>
        private const int SCALE_PORT = 5001;

        /// <summary>
        /// 连接条码秤，返回连接句柄，小于 0 为失败
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "rtscaleConnect", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int rtscaleConnect(string ip, int port);

        /// <summary>
        /// The return value is ignored by Imort.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "rtscaleDisConnect", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int rtscaleDisConnect(int handle);

        /// <summary>
        /// 下发一条 PLU，0 为成功
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "rtscaleTransferPLU", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        private static extern int rtscaleTransferPLU(int handle, ref PLU plu);

        /// <summary>
        /// 传称。progress 每下发一条回调一次(秤 IP、成功数、失败数、总数)。
        /// 连接不上时抛出异常，由调用方提示。
        /// </summary>
        public static ImportResult Imort(SyncScale scale, SyncProgressActionWithId progress = null)
        {
            // Starts with zero success and failure counts.
            var result = new ImportResult();
            var products = GetScaleProducts();
            if (products.Count == 0)
            {
                result.failInfo = "没有可传称的散称商品";
                return result;
            }

            // The handle is passed to every transfer and released in finally. A negative value
            // means there is no connection, so the exception goes straight to the caller and there
            // is nothing to release.
            int handle = rtscaleConnect(scale.ip, SCALE_PORT);
            if (handle < 0) throw new Exception("连接条码秤失败：" + scale.ip);

            var failInfo = new StringBuilder();
            try
            {
                foreach (var product in products)
                {
                    var plu = ToPlu(product);
                    int code;
                    try
                    {
                        // plu is passed by ref, as the native signature declares.
                        code = rtscaleTransferPLU(handle, ref plu);
                    }
                    catch (Exception e)
                    {
                        LogHelper.Warn("传称异常：" + product.name, e);
                        code = -1;
                    }

                    // Only 0 is success. Any other code, including the -1 set after an exception,
                    // is a failure and is recorded with the product's name and PLU number.
                    if (code == 0)
                    {
                        result.succCount++;
                    }
                    else
                    {
                        result.failCount++;
                        failInfo.Append(product.name).Append("(PLU ").Append(product.no).Append(")；");
                    }
                    // Called once per product with total = products.Count, so on the last call
                    // success + failure equals the total.
                    progress?.Invoke(scale.ip, result.succCount, result.failCount, products.Count);
                }
            }
            finally
            {
                rtscaleDisConnect(handle);
            }

            // Empty when all succeeded. Otherwise each failed product's entry ends with "；".
            result.failInfo = failInfo.ToString();
            return result;
        }

        /// <summary>
        /// 商品库里有 PLU 号(商品编号)的散称商品，按 PLU 排序
        /// </summary>
        private static List<Product> GetScaleProducts()
        {
            // A null map gives an empty list, which makes Imort return early.
            var looseMap = ProPool.Get().LooseProMap;
            if (looseMap == null) return new List<Product>();
            // Groups on the no string and keeps the first product in each group, so numbers "3",
            // "12", "12", "0", "abc" give products 3 and 12. int.Parse in OrderBy cannot fail
            // because the filter already proved every number parses.
            return looseMap.Values
                .Where(product => product != null && int.TryParse(product.no, out var no) && no > 0)
                .GroupBy(product => product.no)
                .Select(group => group.First())
                .OrderBy(product => int.Parse(product.no))
                .ToList();
        }

        private static PLU ToPlu(Product product)
        {
            bool byWeight = product.unit_name.isUnitOfWeight();
            float price = DecimalUtils.Parse(product.price);
            // 称重商品在秤上按公斤计价：1 公斤折合多少个销售单位，例如 斤 为 2
            if (byWeight) price *= 1000f.getWeightByUnit(product.unit_name);
            // A missing or unparsable qgp leaves shelfTime at 0. The value is clamped below to
            // 0..500, so 730 becomes 500 and -5 becomes 0.
            int.TryParse(product.qgp, out var shelfTime);
            // LFCode's int.Parse is safe only because products come from GetScaleProducts.
            // UnitPrice is the price in whole cents, so 12.34 becomes 1234. WeightUnit is 0 for
            // weighed goods and 1 for counted ones.
            return new PLU
            {
                Name = product.name ?? "",
                LFCode = int.Parse(product.no),
                Code = product.no,
                BarCode = 0,
                UnitPrice = (int)Math.Round(price * 100),
                WeightUnit = byWeight ? 0 : 1,
                Deptment = 0,
                Tare = 0,
                ShlefTime = Math.Max(0, Math.Min(500, shelfTime)),
                PackageType = 0,
                PackageWeight = 0,
                Tolerance = 0,
                Message1 = 0,
                Message2 = 0,
                MultiLabel = 0,
                Rebate = 0,
                Account = 0
            };
        }
    }
}
