/*
 * Paged list of multi-barcode product relations. The envelope's nested Result holds the int paging
 * counters and the current page's entries in data.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.module.product.model;

namespace lorverel.net.result
{
    public class MultiBarcodeProRelationListResult : BaseResult
    {
        public Result result { get; set; }

        public class Result
        {
            public int total { get; set; }

            public int per_page { get; set; }

            public int current_page { get; set; }

            public int last_page { get; set; }

            public List<MultiBarcodeProRelation> data { get; set; }
        }
    }
}
