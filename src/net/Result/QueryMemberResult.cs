/*
 * Two member lookups: one whose result is a single Member, and one whose result is a list of
 * Member entries.
 */
using System.Collections.Generic;
using lorverel.net.Result;
using lorverel.module.member.model;
using lorverel.util;

namespace lorverel.net.result
{
    public class QueryMemberResult : BaseResult
    {
        public Member result { get; set; }
    }

    public class DimQueryMemberResult : BaseResult
    {
        public List<Member> result { get; set; }
    }
}
