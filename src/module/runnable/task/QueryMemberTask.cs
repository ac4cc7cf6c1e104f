using lorverel.module.member.model;
using lorverel.module.other;
using lorverel.module.runnable.task.result;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.module.runnable.task
{
    /// <summary>
    /// Looks up a member by a code that may be a phone number or a membership number.
    /// </summary>
    public class QueryMemberTask : BaseTask<Member>
    {
        private string mCode;

        public QueryMemberTask(string mCode)
        {
            this.mCode = mCode;
        }

        protected override Member Go()
        {
            // An empty code stops the task before any event or request.
            if (IsEmpty(mCode)) Error("会员号不能为空");
            // Listeners are notified of the search before the server is queried, so they see it
            // even if the lookup fails.
            OpEventBus.Get().NotifySearchMember(mCode);
            // The same code is sent in both fields so the server can match either.
            var map = Map("phone", mCode).Put("vip_no", mCode);
            var queryMemberResult = HttpRequester.PostSync<QueryMemberResult>(ApiClient.QUERY_MEMBER, map);
            CheckResult(queryMemberResult);
            var member = queryMemberResult.result;

            return member;
        }
    }
}
