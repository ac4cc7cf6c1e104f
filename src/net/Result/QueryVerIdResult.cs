/*
 * Reply fields for version checks: the latest version id, product update time, promotion version
 * id, and changed products, each given in PatchPro as product id and bar code.
 */
using System;
using System.Collections.Generic;
using lorverel.net.Result;

namespace lorverel.net.result
{
	public class QueryVerIdResult : BaseResult
	{
		//最新版本号
		public string latest_version_id { get; set; }

		//商品列表更新时间
		public string pro_update_time { get; set; }

		//优惠信息版本号
		public String promotion_version_id { get; set; }

		//变更后改变的商品信息
		public List<PatchPro> prolist { get; set; }

	}


	public class PatchPro
	{

		public string proid { get; set; }

		//商品条码
		public string bar_code { get; set; }
	}
}
