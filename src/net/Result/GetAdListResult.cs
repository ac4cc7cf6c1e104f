/*
 * Reply whose result groups three sets of fields: ad media URL lists for carousel, poster,
 * half-screen and video; paging counters with a page of products; and code, price, limit and
 * member fields. Fields missing from the JSON stay null or zero.
 */
using System.Collections.Generic;
using lorverel.module.member.model;
using lorverel.module.product.model;
using lorverel.net.Result;

namespace lorverel.net.result
{
    public class GetAdListResult: BaseResult
    {
        public Result result { get; set; }
    }

    public class Result
    {
        //轮播图
        public List<string> pic { get; set; }
        //海报
        public List<string> poster { get; set; }

        //半屏广告
        public List<string> half_screen_pic { get; set; }

        //视频
        public List<string> movie { get; set; }

        /// <summary>
        /// Paging counters and the data list describe one page of Product entries.
        /// </summary>
        public int total { get; set; }
        public int per_page { get; set; }
        public int current_page { get; set; }
        public int last_page { get; set; }
        public List<Product> data { get; set; }

        public string no { get; set; }
        public string code { get; set; }
        public string price { get; set; }
        public string use_limit { get; set; }
        public Member vip { get; set; }
        public string update_bonus { get; set; }
    }
}
