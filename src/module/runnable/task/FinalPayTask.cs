/*
 * Settles the parts of an order's payment that need a server call before the sale closes: member
 * bonus points, shopping-card payments and coupons. Go first deducts bonus points. It then sorts
 * the order's unpaid pay methods into shopping-card and coupon lists and settles the cards before
 * the coupons. Each step marks what it settled as paid, so a later run skips those entries. The
 * card payments are taken off the order's pay list and replaced by merged paid entries, which are
 * passed to ActionOnAddPay on the UI thread for the receipt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorverel.module.member.model;
using lorverel.module.order.model;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;
using static lorverel.util.DecimalExtensions;
namespace lorverel.module.runnable.task {
	/// <summary>
	/// 最终付款，包括积分抵扣、购物卡消费、优惠券核销
	/// </summary>
	public class FinalPayTask : BaseTask<bool> {

		/// <summary>
		/// Order being settled; its pay list, pay flags and discount are changed in place by the
		/// steps below.
		/// </summary>
		private Order mOrder;
		private String mOrderNo;

		/// <summary>
		/// Receives the merged shopping-card and gift-money pay methods that replace the per-card
		/// entries; it is invoked on the UI thread.
		/// </summary>
		public Action<PayMethod> ActionOnAddPay { get; set; }

		public FinalPayTask(Order order) {
			this.mOrder = order;
			this.mOrderNo = mOrder.getNo();
		}

		/// <summary>
		/// Sends the bonus deduction only once: a missing or already paid bonus entry is skipped.
		/// The points are sent negated, so a deduction of 200 points goes out as -200, together
		/// with the money they cover. On success the entry is marked paid, gets the card number,
		/// and the order's discount is recounted.
		/// </summary>
		private void deductBonus() {
			var order = mOrder;
			var bonusPay = order.getBonusTradePay();
			if (bonusPay == null || bonusPay.paid) {
				return;
			}
			var member = order.member;
			if (member == null) {
				Error("抵抗积分需先登录会员", "1");
			}
			var cardNo = member.getCardNo();
			var bonusNum = bonusPay.deduct_bonus;
			var bonusPrice = bonusPay.price;
			if (TextUtils.isEmpty(cardNo)) {
				Error("会员号为空", "1");
			}
			var map = new ParamsMap()
				.Put("card_no", cardNo) //会员卡
				.Put("bonus_price", bonusPrice) //减免金额
				.Put("bonus_num", -bonusNum) //积分
				.Put("order_no", mOrderNo); //订单号
			                            //上传积分
			var res = HttpRequester.PostSync<UpdateBonusResult>(ApiClient.UPDATE_BONUS, map);
			if (res == null) {
				Error("会员积分抵扣失败", "1");
			}
			if (res.IsSucceed()) {
				bonusPay.paid = true;
				bonusPay.card_no = cardNo;
				//更新优惠
				order.recountDiscountPrice();
			} else {
				Error(res.getErrMsg(), "1");
			}
		}

		//查询优惠券，核销优惠券
		private void ConsumeCoupon(List<PayMethod> listCoupon) {
			// Scanned coupons are verified one at a time with order_no and no. Typed-in coupons
			// that have a number are collected into a comma list for one batch call; for example A
			// and B give "A,B,", which is trimmed to "A,B" before sending.
			var map = new Map<String, String>();
			map.Put("order_no", this.mOrderNo, KeyAlreadyExistAction.REPLACE);
			//明码优惠券,通过中台核销
			var noList = "";
			foreach (var method in listCoupon.Where(method => !method.paid)) {
				map.Put("no", method.card_no, KeyAlreadyExistAction.REPLACE);
				if (!method.is_scan_voucher && method.card_no.NotEmpty()) {//手输优惠券
					noList += method.card_no + ",";

				} else {
					var vres = HttpRequester.PostSync<VerifyCouponResult>(ApiClient.VERIFY_COUPON_BY_NO_CPT, map);
					if (vres?.result == null) {
						Error("优惠券核销失败：" + method.name, "1");
					}
					if (!vres.IsSucceed()) {
						Error(vres.getErrMsg(), "1");
					}
					method.paid = true;
				}
			}

			if (noList.IsEmpty()) return;
			map.Clear();
			map.Put("orderNo", this.mOrderNo, KeyAlreadyExistAction.REPLACE);
			noList = noList.Substring(0, noList.Length - 1);
			map.Put("no", noList, KeyAlreadyExistAction.REPLACE);
			var res = HttpRequester.PostSync<VerifyVipCouponResult>(ApiClient.VERIFY_VIP_COUPONS, map);
			if (!res.IsSucceed()) {
				Error(res.getErrMsg(), "1");
			}
			// The batch result lists the coupons that failed. If it is empty, every remaining
			// unpaid coupon is marked paid. Otherwise only the coupons absent from it are marked
			// paid, and the list is reported through Error.
			var result = res?.result;
			if (result.IsEmpty()) {
				foreach (var p in listCoupon.Where(p => !p.paid)) {
					p.paid = true;
				}
			} else {
				foreach (var p in listCoupon.Where(p => !result.Contains(p.card_no))) {
					p.paid = true;
				}
				Error(result, "1");
			}
		}

		/// <summary>
		/// Totals each card's amounts by kind before one server call. Two payments on card X, 10 as
		/// card money and 5 as gift money, give one entry {card_no X, price 10, handsel_price 5}.
		/// All entries are sent as a JSON array in card_info, with the staff id and the order
		/// number.
		/// </summary>
		private void ConsumeShoppingCardPay(List<PayMethod> list) {
			var shoppingCardMap = new Map<String, Map<String, Object>>();
			foreach (var method in list) {
				var cardNo = method.card_no;
				var payType = method.name;
				var price = method.price;
				if (!shoppingCardMap.ContainsKey(cardNo)) {
					Map<string, object> map = new Map<string, object>();
					map.Put("card_no", cardNo, KeyAlreadyExistAction.REPLACE);
					map.Put("price", 0, KeyAlreadyExistAction.REPLACE);
					map.Put("handsel_price", 0, KeyAlreadyExistAction.REPLACE);
					shoppingCardMap.Put(cardNo, map, KeyAlreadyExistAction.REPLACE);
				}
				var m = shoppingCardMap.Get(cardNo);
				// Adds each payment's amount to the card's running total for its kind.
				var key = payType.Equals("购物卡赠送金") ? "handsel_price" : "price";
				m.Put(key, Convert.ToSingle(m.Get(key)) + price, KeyAlreadyExistAction.REPLACE);
			}
			var param = Map("staff_id", ShopConfigUtils.Get().GetCurStaff().id)
				.Put("no", mOrderNo)
				.Put("card_info", JsonUtils.ToJson(shoppingCardMap.Values));
			var res = HttpRequester.PostSync<ShoppingCardPayResult>(ApiClient.SHOPPING_CARD_PAY, param);
			// On a missing result or a failed reply, every card payment in the list is removed
			// from the order before the error is raised.
			if (res?.result == null) {
				var msg = "购物卡消费失败";
				if (res != null && !string.IsNullOrEmpty(res.errmsg)) {
					msg = res.errmsg;
				}
				//移除支付方式
				foreach (var pay in list) {
					mOrder.RemovePay(pay);
				}
				Error(msg, "1");
			}
			if (res != null && !res.IsSucceed()) {
				//移除支付方式 
				foreach (var pay in list) {
					mOrder.RemovePay(pay);
				}
				Error(res.getErrMsg(), "1");
			}
			//增加支付用于打印小票
			var shoppingCardPay = 0f;
			var shoppingCardGiftPay = 0f;
			var giftCardNo = "";
			var balanceStr = "";
			foreach (var pay in list) {
				if (pay.name.Equals("购物卡赠送金")) {
					shoppingCardGiftPay += pay.price;
					giftCardNo = pay.card_no;
				} else {
					shoppingCardPay += pay.price;
					giftCardNo = pay.card_no;
				}
			}
			var payMethodWallet = new PayMethod("购物卡", DecimalUtils.Trim(shoppingCardPay, 2), 0) {
				shoppingcardinfo = shoppingCardMap.Values,
				pay_no = res?.result.no,
				paid = true
			};

			//支付方式详情
			var isMultiCardNo = false;
			// Builds the receipt balance text from the per-card info the server returned. With
			// more than one card, each card's line also shows what that card paid, and the lines
			// are separated by CRLF.
			if (res.result.info != null) {
				//余额字符串
				payMethodWallet.balance = "";
				var infoList = res.result.info;
				var length = infoList.Count;
				isMultiCardNo = length > 1;
				for (var i = 0; i < length; i++) {
					var card = infoList[i];
					//将卡号部分乱化
					var cardLength = card.no.Length;
					string shortCardNo;
					// Masks the card number by its length: 12345678901 (11 chars) becomes
					// 123****901, 123456 becomes 12*56, abc becomes a*c, and a two-char number
					// keeps only its last char.
					switch (cardLength) {
						case >= 11:
							shortCardNo = card.no.Substring(0, 3) + "****" + card.no.Substring(cardLength - 3, 3);
							break;
						case >= 5:
							shortCardNo = card.no.Substring(0, 2) + "*" + card.no.Substring(cardLength - 2, 2);
							break;
						case >= 3:
							shortCardNo = card.no.Substring(0, 1) + "*" + card.no.Substring(cardLength - 1, 1);
							break;
						case 2:
							shortCardNo = "*" + card.no.Substring(1, 1);
							break;
						case 1:
							shortCardNo = card.no;
							break;
						default:
							shortCardNo = "";
							break;
					}
					payMethodWallet.balance += "  卡号:" + shortCardNo + "，余额:" + DecimalUtils.Format(card.getPrice());
					if (card.getGiftPrice() > 0f) {
						//有赠送金额，也打印
						payMethodWallet.balance += "，赠送金余额:" + DecimalUtils.Format(card.getGiftPrice());
					}
					// balanceStr holds the text up to this card's gift balance, before any
					// per-card spending is added; the gift entry reuses it only when a single card
					// was used.
					balanceStr = payMethodWallet.balance;
					//若使用许多卡支付，则每个卡支付情况
					if (isMultiCardNo) {
						foreach (var method in list.Where(method => method.card_no.Equals(card.no))) {
							payMethodWallet.balance += "，消费:" + DecimalUtils.Format(method.price);
							break;
						}
					}

					// Each card number is followed by a separator, so the joined list ends with
					// one.
					payMethodWallet.card_no += card.no + "、";
					if (isMultiCardNo && i != length - 1)
						payMethodWallet.balance += "\r\n";
				}
			}
			//移除购物卡支付
			foreach (var pay in list) {
				// The individual card payments leave the pay list, and the merged entry goes back
				// through ActionOnAddPay.
				mOrder.pay_list.Remove(pay);
			}
			//添加回支付方式
			RunOnUIThread(() => { ActionOnAddPay?.Invoke(payMethodWallet); });

			// A gift-money entry is added only when some gift money was spent.
			if (!(shoppingCardGiftPay > 0f)) return;
			//赠送金支付方式
			var payMethodGift = new PayMethod("购物卡赠送金", DecimalUtils.Trim(shoppingCardGiftPay, 2), 0);
			if (!isMultiCardNo && balanceStr.NotEmpty()) {
				payMethodGift.balance = balanceStr;
			}
			payMethodGift.pay_no = res.result.no;
			payMethodGift.card_no = giftCardNo;
			payMethodGift.paid = true;
			RunOnUIThread(() => { ActionOnAddPay?.Invoke(payMethodGift); });
		}

		/// <summary>
		/// Bonus deduction runs before the pay list is scanned because it recounts the order's
		/// discount. Only unpaid pay-type methods named as shopping card or card gift money, and
		/// unpaid coupon methods of the discount type, are settled. An empty card or coupon number
		/// fails the task.
		/// </summary>
		protected override bool Go() {
			var order = mOrder;
			//抵扣积分；上传会员消费
			deductBonus();

			var listWalletPay = new List<PayMethod>();
			var listCoupon = new List<PayMethod>();
			foreach (var method in order.pay_list) {
				var payType = method.name;
				//付款类型
				//购物卡/储蓄卡
				if (method.type.Equals("支付") && !method.paid && (payType.Equals("购物卡") || (payType.Equals("购物卡赠送金")))) {
					if (IsEmpty(method.card_no)) Error("错误的购物卡号", "1");
					listWalletPay.Add(method);
				}
				//优惠券
				else if (method.is_coupon && method.Type.Equals("优惠") && !method.paid) {
					if (IsEmpty(method.card_no)) Error("错误的优惠券号:" + method.name, "1");
					listCoupon.Add(method);
				}
			}
			//购物卡支付
			if (listWalletPay.Count > 0) {
				ConsumeShoppingCardPay(listWalletPay);
			}
			//优惠券
			if (listCoupon.Count > 0) {
				ConsumeCoupon(listCoupon);
			}
			return true;
		}
	}
}
