/*
 * Loads a shop's info by id and refreshes promotions. It then caches the category tree and the
 * non-standard category list in local data and rebuilds the category pool. Shop info and promotion
 * results are checked with CheckResult. Category failures are only logged, and the shop info is
 * still returned.
 */
using System;
using System.Linq;
using lorverel.@global;
using lorverel.module.product;
using lorverel.module.product.model;
using lorverel.module.runnable.task.result;
using lorverel.module.setting;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;
namespace lorverel.module.runnable.task {
	/// <summary>
	/// 初始化店铺数据
	/// </summary>
	public class InitShopDataTask : BaseTask<GetShopInfoResult> {

		public string ShopId { get; }

		public InitShopDataTask() {
		}

		public InitShopDataTask(string shopId) {
			ShopId = shopId;
		}

		protected override GetShopInfoResult Go() {
			if (IsEmpty(ShopId))
				Error("店铺id不能为空", "1");
			var res = HttpRequester.PostSync<GetShopInfoResult>(ApiClient.GET_SHOP_INFO, Map("shop_id", ShopId));
			this.CheckResult(res);

			//刷新促销
			var resultNormal = new RefreshPromotionTask().Exec();
			this.CheckResult(resultNormal);

			//加载店铺分类
			try {
				var rsp = HttpRequester.PostSync<GetCateListResult>(ApiClient.GET_CATELIST_V2, null);
				this.CheckResult(rsp);
				LocalData.PutObj("GET_CATELIST_V2", rsp.result);
				//get nostandard category
				var res2 = HttpRequester.PostSync<GetNonstCateListResult>(ApiClient.GET_NONST_AND_ARDGROUP_LIST, null);
				this.CheckResult(res2);
				LocalData.PutObj("NOT_CODE_CATE_LIST", res2.result);
				//分类池

				var cateMap = new Map<String, String>();
				// Maps each top-level id and each of its children's ids to the parent's code and
				// name; for example a child of category 01 Food maps to "01 Food". The ContainsKey
				// filter runs as the map fills, so a repeated top-level id is skipped, while a
				// repeated child id takes the last parent.
				foreach (var item in rsp.result.Where(p => p.id.NotEmpty() && !cateMap.ContainsKey(p.id))) {
					cateMap.Put(item.id, item.code + " " + item.category_name, KeyAlreadyExistAction.REPLACE);
					var list = item.child;
					if (list is not { Count: > 0 }) continue;
					foreach (Cate proCategory in list) {
						cateMap.Put(proCategory.id, item.code + " " + item.category_name, KeyAlreadyExistAction.REPLACE);
					}
				}

				ProPool.Get().Replace(cateMap);
			} catch (Exception e) {
				LogHelper.Warn(e, "加载店铺分类失败");
			}

			return res;
		}
	}
}
