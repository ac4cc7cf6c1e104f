/*
 * Closes a sale. It stamps the finish time and staff, builds a shoppe code, then works on a copy
 * of the order for everything that follows. The copy is stored as the last order for returns and
 * saved as an offline record. When online it is also posted for sync, and the offline record is
 * deleted once the server accepts it. After the order-finish events and the cash box, a queued
 * task uploads member spending, registers promotion coupons, rebuilds the receipt data with that
 * information and prints it if the setting is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorverel.global;
using lorverel.hardware;
using lorverel.hardware.printer;
using lorverel.hardware.printer.model;
using lorverel.module.coupon;
using lorverel.module.database.dbhelper;
using lorverel.module.member.model;
using lorverel.module.order.@event;
using lorverel.module.order.model;
using lorverel.module.promotion.promotionactivity;
using lorverel.module.setting;
using lorverel.module.shop;
using lorverel.module.shop.model;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;
using static lorverel.util.DecimalExtensions;
namespace lorverel.module.runnable.task {
	public class FinishOrderTask : BaseTask<bool> {

		private Order mOrder;

		public FinishOrderTask(Order order) {
			this.mOrder = order;
		}

		protected override bool Go() {
			// Finish time is in seconds. An order with no create time takes the finish time as its
			// create time.
			mOrder.finish_time = DateUtils.getTimeStampSeconds().ToString() ?? "";
			if (mOrder.create_time.IsEmpty())
				mOrder.create_time = mOrder.finish_time;
			mOrder.staff = ShopConfigUtils.Get().GetCurStaff();
			var orderNo = mOrder.getNo();

			//生成专柜码
			try {
				var shopCode = ShopConfigUtils.Get().GetShoppeCode();

				if (shopCode.NotEmpty()) {
					// The shoppe code must be 7 digits, plus a 5-digit amount in fen, so the code
					// fed to the EAN-13 check digit has 12 digits. For example, 12.34 gives
					// "01234"; 1000.00 or more does not fit and gives no code. Any failure here is
					// only logged, and the sale still finishes.
					if (shopCode.Length != 7) {
						Error("专柜码长度异常:" + shopCode.Length, "1");
					}
					var payPrice = mOrder.getPayTypePrice();
					//生成芯码，总消费 单位分
					var son_shopcode = DecimalUtils.parse2fen(payPrice).ToString().PadLeft(5, '0');
					if (son_shopcode.Length != 5) {
						Error("专柜码金额超长:" + payPrice, "1");
					}
					var m_shopcode = shopCode + son_shopcode;
					//校验位
					var check_shopcode = m_shopcode + EncryptUtils.GetEAN13CheckCode(m_shopcode);
					mOrder.shoppe_code = check_shopcode;
				}
			} catch (Exception e) {
				LogHelper.Error(e, "生成专柜码异常");
			}

			//复制订单，主要是防止多线程出现的差异和错误
			var copy = mOrder.Copy();

			//优惠金额
			var discountPrice = copy.pay_list.Where(method => method.type.Equals("优惠")).Sum(method => method.price);//优惠金额
																														  //找零金额
			var changePrice = DecimalUtils.Trim(copy.change_price, 2);

			//保存本地最近订单信息，供扫码退货
			var infoList = TicketFormatV2.Format(copy, Printer.getInnerPrinter());
			var lastOrderModel = new LastOrderModel(copy.finish_time, DecimalUtils.Format(copy.getTotalPrice()),
				DecimalUtils.Format(changePrice), DecimalUtils.Format(discountPrice), copy.pro_list.Count.ToString() ?? "",
				infoList, TicketFormat.Format(copy)
				);
			Global.sLastOrderModel = lastOrderModel;

			//处理贵宾卡
			VipPayInfoModel vipPayResultModel = null;
			// A member spending record is built only when the order has a member; it goes into the
			// sync model and is uploaded later.
			if (copy.member != null) {
				var payPrice = copy.getPayTypePrice().ToString() ?? "";//总消费
				vipPayResultModel = new VipPayInfoModel(copy, ShopConfigUtils.Get().GetShopId(), payPrice);
			}

			//统一处理订单全方面的后置工作
			OrderEventBus.Get().NotifyForOrderPreFinish(copy);

			//打印数据保存，打印数据一定不为空
			var model = new SyncOrderModel(copy);
			var printData = JsonUtils.ToJson(infoList);
			model.SetPrintData(printData);
			model.setUpdateBonusInfo(vipPayResultModel);
			var modelList = new List<SyncOrderModel> { model };
			var syncOrderList = JsonUtils.ToJson(modelList);
			//本地离线订单数据，const orderNo
			var offlineOrder = new OffLineOrder(syncOrderList, orderNo, ManuallyAffirm(copy));
			//记录离线订单查询单号
			var shopId = ShopConfigUtils.Get().GetShopId();
			// Per-shop counter read from local data, increased by one and written back for each
			// finished order.
			var temp = JsonUtils.FromJson<String>(LocalData.Get("GET_ORDER_NO" + shopId, ""), false);
			var offlineOrderNo = DecimalUtils.ParseInt(temp) + 1;
			LocalData.PutObj("GET_ORDER_NO" + shopId, offlineOrderNo);

			//更新支付方式
			var confirmExist = copy.pay_list.Any(payMethod => payMethod.type.Equals("支付") && payMethod.direct_payment != 0);

			var paramsMap = new Map<String, String>();
			paramsMap.Put("order_list", syncOrderList, KeyAlreadyExistAction.REPLACE);
			//增加待确认单状态
			if (ManuallyAffirm(copy))
				paramsMap.Put("sync_type", "confirm", KeyAlreadyExistAction.REPLACE);//同步类型:传calc则只做计算 ; 空或null做全量操作 

			// The offline record is written before the sync call and is deleted only in the
			// success callback, so a failed or skipped sync leaves it stored. Insert failures are
			// only logged.
			var dao = DaoManager.Get().OfflineOrderDao();
			try {
				dao.Insert(offlineOrder);
				if (confirmExist)
					dao.UpdataByNo(new string[] { orderNo }, 1);
			} catch (Exception e) {
				LogHelper.Error(e, "离线订单插入失败");
			}
			var url = confirmExist ? ApiClient.OFFLINE_PAY_SYNC_ORDER : ApiClient.SYNC_ORDER;
			// In offline mode no sync is attempted and the record stays local.
			if (!Global.sOfflineMode) {
				HttpRequester.Post<lorverel.net.Result.BaseResult>(url, paramsMap, res => {
					if (res.IsSucceed()) {
						dao.DeleteByNo(new string[] { orderNo });
					} else {
						LogHelper.Warn(
							"同步订单失败：单号" + orderNo + "，返回数据：" + JsonUtils.ToJson(res));
					}
				}, err => {
					LogHelper.Warn(
						"同步订单失败：单号" + orderNo + "，可能是网络原因");
				});
			}

			//订单完成统一事件总线
			try {
				OrderEventBus.Get().NotifyForOrderFinish(copy);
			} catch (Exception exception) {
				LogHelper.Warn("NotifyForOrderFinish异常：" + exception.Message);
			}

			//开钱箱
			if (copy.pay_list.Any(method => method.isCashPay())) {
				//现金支付开钱箱
				CashBoxUtils.OpenCashBox();
			} else {
				//根据设置开钱箱
				if (GlobalSetting.Get().CashierSetting.NotCashPayOpenCashBox) CashBoxUtils.OpenCashBox();
			}

			//主线程执行的任务
			TaskManager.Get().Enqueue(new result.SimpleTask(() => {
				//上传贵宾卡
				if (copy.member != null && vipPayResultModel != null) {
					String vipNo = copy.member.vip_no;
					paramsMap.Put("pay_info_json", JsonUtils.ToJson(vipPayResultModel), KeyAlreadyExistAction.REPLACE);
					paramsMap.Put("appid", "YOUR_APP_ID", KeyAlreadyExistAction.REPLACE);
					paramsMap.Put("vip_no", vipNo, KeyAlreadyExistAction.REPLACE);
					if (Global.sOfflineMode) {
						var orderVipInfo = new OrderVipInfo() {
							vip_no = copy.member.vip_no,
							appid = "YOUR_APP_ID",
							pay_info_json = JsonUtils.ToJson(vipPayResultModel)
						};
					} else {
						// A successful reply updates the copy's member update_bonus, bonus and
						// wallet. consume_bonus sums the absolute points of points payments and
						// points exchanges, and is left blank when that sum is zero. A failed or
						// missing reply leaves the member as it was.
						try {
							VipPayInfoResult res = HttpRequester.PostSync<VipPayInfoResult>(ApiClient.VIP_PAY_RESULT, paramsMap);
							if (res != null && res.IsSucceed()) {
								var result = res.result;
								copy.member.update_bonus = result.update_bonus;
								copy.member.bonus = result.vip.bonus;
								copy.member.wallet = result.vip.wallet;
								var consumeBonus = copy.pay_list.Where(pay =>
									pay.name.Equals("积分支付") || pay.name.Equals("积分换购")).Sum(pay => Math.Abs(pay.deduct_bonus));
								copy.member.consume_bonus = consumeBonus != 0f ? DecimalUtils.Format(consumeBonus) : "";
							}
						} catch (Exception e) {
						}
					}
				}

				CheckCouponPromotion(copy);
				// The receipt data and the last order are rebuilt so they include the member
				// totals and the coupon bundle set above.
				infoList = TicketFormatV2.Format(copy, Printer.getInnerPrinter());
				lastOrderModel = new LastOrderModel(copy.finish_time, DecimalUtils.Format(copy.getTotalPrice()),
					DecimalUtils.Format(changePrice), DecimalUtils.Format(discountPrice), copy.pro_list.Count.ToString() ?? "",
					infoList, TicketFormat.Format(copy)
					);
				Global.sLastOrderModel = lastOrderModel;

				//打印小票
				if (GlobalSetting.Get().DeviceSetting.OrderFinishIsPrintReceive)
					PrintManager.Get().PrintOrderTicket(copy);
			}));
			return false;
		}

		//是否手工确认
		private static bool ManuallyAffirm(Order order) {
			return order.isManuallyAffirm;
		}

		//优惠券活动
		private void CheckCouponPromotion(Order copy) {
			// Builds a bar code for each promotion coupon and registers them all in one call. An
			// id-based code is 1 followed by the id. A cash coupon uses its full amount capped at
			// 999, written as fen in six digits: 50 gives 0005000, and 1200 is capped to 999 and
			// gives 0099900. Each code then gets a timestamp, raised by one per coupon so the
			// codes differ, and a check code.
			List<PromotionCoupon> listCoupon = PromotionManager.Get().getCoupon(copy);
			if (listCoupon is not { Count: > 0 })
				return;

			String noList = "";
			var bundle = new CouponBundle();
			var sInit = DateUtils.getTimeStamp();
			foreach (var promotionCoupon in listCoupon) {
				var coupon = new lorverel.module.coupon.Coupon {
					id = promotionCoupon.coupon_id, price = promotionCoupon.price, name = promotionCoupon.name
				};
				String no = "";
				if (!string.IsNullOrEmpty(coupon.id)) {
					no = "1" + coupon.id;
					coupon.type = "Discount coupon";
				} else {
					coupon.type = "现金券";
					coupon.price = (long)promotionCoupon.full;
					if (coupon.price > 999) coupon.price = 999;
					no = "0" + $"{DecimalUtils.ParseLong((coupon.price * 100).ToString() ?? ""):D6}";

				}
				if (string.IsNullOrEmpty(coupon.name)) coupon.name = coupon.type;
				var s = sInit++.ToString();
				no += s;
				var check = EncryptUtils.GenCouponCheckCode(no);
				no += check;
				coupon.bar_code = no;
				noList += no + ",";
			}
			if (noList.Length > 0) noList = noList.Substring(0, noList.Length - 1);
			var map = new Map<String, String> { { "noList", noList }, { "appid", "YOUR_APP_ID" } };
			if (copy.member != null) map.Put("vip_no", copy.member.vip_no, KeyAlreadyExistAction.REPLACE);
			var res = HttpRequester.PostSync<ReportCouponResultV2>(ApiClient.REGISTER_COUPON_V2, map);
			// On a missing or failed reply the bundle becomes null, so the order carries no
			// coupons. Otherwise each returned coupon is copied, keeping bar code, name and bottom
			// text only when they are non-empty.
			if (res?.result == null || !res.IsSucceed()) {
				bundle = null;
			} else {
				if (res.IsSucceed()) {
					var list = res.result.couponList;
					if (list != null) {
						foreach (var couponTemp in list) {
							var copyTemp = new coupon.Coupon();
							if (!string.IsNullOrEmpty(couponTemp.bottom_text)) copyTemp.bottom_text = couponTemp.bottom_text;
							if (!string.IsNullOrEmpty(couponTemp.no)) copyTemp.bar_code = couponTemp.no;
							if (!string.IsNullOrEmpty(couponTemp.name)) copyTemp.name = couponTemp.name;
							copyTemp.qr_code_url = couponTemp.url;
							copyTemp.remark = couponTemp.remark;
							bundle.couponList.Add(copyTemp);
						}
					}
				}
			}
			copy.coupon_bundle = bundle;
		}

		/// <summary>
		/// Builds a sale-type online order record from the order and the shop; a null order returns
		/// at once.
		/// </summary>
		private static void GetOnlineOrder(Order order, String? printdata = null, bool isTQAisle = false) {
			if (order == null) {
				return;
			}
			//创建对象
			OnlineOrder onlineOrder = new OnlineOrder() {
				no = order.getNo(),
				type = "销售单",
				create_time = DateUtils.GetCurFormatDate(),
				price = order.getRealPrice().Format(),
				original_price = order.getProOriginalPrice().Format(),
				staff_no = ShopConfigUtils.Get().GetShop().user_id,
				relation_no = "",
				pro_list = order.pro_list,
				paymethod_list = order.pay_list,
				member = order.member,
				remark = "",
				shop_name = ShopConfigUtils.Get().GetShop().name,
				PrintData = printdata,
				change_price = order.change_price.Format(),
				//是否退货单
				is_refund_order = 0,
				direct_payment = isTQAisle ? 1 : 0
			};
			try {
			} catch (Exception e) {
				LogHelper.Error("插入本地订单异常：" + e.Message + ",订单详情：" + JsonUtils.ToJson(onlineOrder));
			}
		}
	}
}
