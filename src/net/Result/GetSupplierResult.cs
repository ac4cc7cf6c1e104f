/*
 * Supplier list reply. Each entry has an id, a number and a name, plus a tab-joined label for
 * display.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.module.shop.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class GetSupplierResult : BaseResult
    {
        public List<SupplierInfo> result { get; set; }
    }

    public class SupplierInfo
    {
        public string id { get; set; }

        // 供应商编号
        public string no { get; set; }

        // 供应商名
        public string name { get; set; }

        /// <summary>
        /// Joins number and name with a tab: no "S01" and name "Rice" give "S01\tRice". A null part
        /// becomes empty in the concatenation.
        /// </summary>
        public string UIIofo { get => no + "\t" + name; }
    }
}
