/*
 * Member search reply nested as result.list, which carries the paging counters total, per_page,
 * current_page and last_page and a data list of Member records.
 */
using System.Collections.Generic;
using lorverel.module.member.model;
using lorverel.net.Result;

namespace lorverel.net.result
{
	public class SearchMemberResult : BaseResult
	{
		public SearchMember result { get; set; }
	}

	public class SearchMember
	{
		public MemberInfo list { get; set; }
	}

	public class MemberInfo
	{
		public int total { get; set; }

		public int per_page { get; set; }

		public int current_page { get; set; }

		public int last_page { get; set; }

		public List<Member> data { get; set; }
	}
}
