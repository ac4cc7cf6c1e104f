/*
 * Looks up a shopping card by id through QUERY_SHOPPING_CARD and returns the card. An empty id or
 * a reply rejected by CheckResult goes to Error.
 */
using lorverel.module.shoppingcard;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.module.runnable.task
{
    public class QueryShoppingCardTask : BaseTask<ShoppingCard>
    {
        public const string ERROR_NOT_FOUND = "ERROR_NOT_FOUND";
        string mCardId;
        public QueryShoppingCardTask(string cardId)
        {
            mCardId = cardId;
        }
        protected override ShoppingCard Go()
        {
            if (IsEmpty(mCardId)) Error("购物卡ID不能为空", "1");
            ParamsMap paramsMap = Map("id", mCardId);
            QueryShoppingCardByIdResult result = HttpRequester.PostSync<QueryShoppingCardByIdResult>(ApiClient.QUERY_SHOPPING_CARD, paramsMap);
            this.CheckResult(result);
            if (result.notFound())
            {
                // This uses the ERROR_NOT_FOUND code rather than "1", so callers can tell an
                // unknown or unbound card apart from other failures.
                Error("找不到或该购物卡未绑定", ERROR_NOT_FOUND);
            }
            ShoppingCard card = result.result;
            LogHelper.Info("购物卡刷卡：ID:" + mCardId + "，NO:" + card.no);
            return card;
        }
    }
}
