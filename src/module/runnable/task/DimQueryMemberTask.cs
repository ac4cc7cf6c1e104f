/*
 * Looks up members by a code: it rejects an empty code, announces the search on the event bus,
 * posts the code as the search parameter and returns the result list once CheckResult passes.
 */
using System;
using System.Collections.Generic;
using lorverel.module.member.model;
using lorverel.module.other;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.module.runnable.task
{
    public class DimQueryMemberTask : BaseTask<List<Member>>
    {
        private String mCode;

        public DimQueryMemberTask(String mCode)
        {
            this.mCode = mCode;
        }

        protected override List<Member> Go()
        {
            if (IsEmpty(mCode)) Error("会员号不能为空", "1");
            // The event fires before the request, so even failed lookups announce the search.
            OpEventBus.Get().NotifySearchMember(mCode);
            var p = Map("search", mCode);
            var  result = HttpRequester
                    .PostSync<DimQueryMemberResult>(
                       ApiClient.DIM_QUERY_MEMBER, p);
            CheckResult(result);
            var res = result.result;
            return res;
        }
    }
}
