/*
 * Uploads one date's operation log rows to the server in pages of 500, then sets their sync flag
 * locally and returns the counts in a FetchLogTask. For today, only rows with sync_flag 0 are
 * sent; for any other date, all rows are sent. For other dates, progress also goes to a server
 * task: status 1 opens it, status 2 follows each page, status 3 closes it and status 4 marks a
 * failure.
 */
using System.Collections.Generic;
using System.Linq;
using lorverel.module.database.dbhelper;
using lorverel.module.shop;
using lorverel.module.shop.model;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.module.runnable.task
{
    public class CommitOpLogTask : BaseTask<FetchLogTask>
    {
        private string date;
        private string mTaskId;
		private readonly bool isToday;

		public CommitOpLogTask(string date)
        {
            this.date = date;
			// This is an exact string comparison, so a date in any format other than yyyy-MM-dd
			// counts as a past date.
			isToday = date.Equals(DateUtils.FormatDate(System.DateTime.Now, "yyyy-MM-dd"));
		}

        protected override FetchLogTask Go()
        {
            if(IsEmpty(date)) Error("date不能为空", "1");
            // Interning gives every task for the same date one lock object, so uploads of one date
            // run one at a time while different dates can overlap.
            lock (string.Intern("commitOpLog" + date))
            {
                var dao = DaoManager.Get().OpDetailLogDao();
				// Single quotes in the date are doubled before it enters the SQL text.
				var where = "date = '" + date.Replace("'", "''") + "'";
				if(isToday) where += " and sync_flag = 0";
				var count = dao.Count(where, "date");
				var task = new FetchLogTask();
                task.total = count;
				var offset = 0;
				var status = 1;
				var size = 500;
				var p = new Map<string, string>();
				p.Put("shop_id", ShopConfigUtils.Get().GetShopId(), KeyAlreadyExistAction.REPLACE);
				p.Put("total_count", "" + count, KeyAlreadyExistAction.REPLACE);
                p.Put("suc_count", "" + offset, KeyAlreadyExistAction.REPLACE);
				p.Put("offset", "" + offset, KeyAlreadyExistAction.REPLACE);
				p.Put("status", "" + status, KeyAlreadyExistAction.REPLACE);
				p.Put("date", date, KeyAlreadyExistAction.REPLACE);

				// 非本日日志才上报任务
				if (!isToday)
                {
					var rs2 = HttpRequester
							.PostSync<LorsaliaResult<Dictionary<string, string>>>(ApiClient.REPORT_FETCH_TASK_PROGRESS, p);
					CheckResult(rs2);

					mTaskId = rs2.data["task_id"];

					p.Put("task_id", mTaskId, KeyAlreadyExistAction.REPLACE);
                }
				// 更新前sync_flag为0的记录
				var idWhere = "";
                // Caps the loop: 1,200 rows give 2 + 100 = 102, and the pre-decrement then allows
                // at most 101 pages, so a query that keeps returning rows cannot loop forever.
                var maxOprate = (count / size) + (100);
                var opLogModels = dao.Query(size, offset, where);
				LogHelper.Info("opLogModelsCount " + opLogModels.Count);
				// Sync flags are written only after the loop, so today's sync_flag 0 filter
				// matches the same rows on every page and the growing offset skips none of them.
				while (opLogModels.Count > 0 && --maxOprate > 0)
				{
					status = 2;
					offset += opLogModels.Count;
					p.Put("data", JsonUtils.ToJson(opLogModels), KeyAlreadyExistAction.REPLACE);
					var rs = HttpRequester
						 .PostSync<LorsaliaResult<Dictionary<string, string>>>(ApiClient.COMMIT_DETAIL_OP_LOG, p);
					CheckResult(rs);
					if (!isToday)
					{
						p.Put("suc_count", "" + offset, KeyAlreadyExistAction.REPLACE);
						p.Put("offset", "" + offset, KeyAlreadyExistAction.REPLACE);
						p.Put("status", "" + status, KeyAlreadyExistAction.REPLACE);
						var rs1 = HttpRequester
							.PostSync<LorsaliaResult<Dictionary<string, string>>>(ApiClient.REPORT_FETCH_TASK_PROGRESS, p);
					}
					// Collects the quoted flag_id of each uploaded row for the final SetSyncFlag
					// call.
					idWhere = opLogModels.Aggregate(idWhere, (string current, OpLogModel m) => current + ("'" + m.flag_id + "',"));
					Sleep(1000);
					opLogModels = dao.Query(size, offset, where);
				}
				status = 3;
				if (!isToday)
				{
					p.Put("suc_count", "" + offset, KeyAlreadyExistAction.REPLACE);
					p.Put("offset", "" + offset, KeyAlreadyExistAction.REPLACE);
					p.Put("status", "" + status, KeyAlreadyExistAction.REPLACE);
					var rs1 = HttpRequester
						.PostSync<LorsaliaResult<Dictionary<string, string>>>(ApiClient.REPORT_FETCH_TASK_PROGRESS, p);
				}
				dao.SetSyncFlag(idWhere);
				task.status = status;
                task.total = count;
                task.taskId = DecimalUtils.ParseInt(mTaskId);
                task.offset = offset;
                return task;
            }
        }

        /// <summary>
        /// Reports status 4 with the error message only when a server task id was obtained.
        /// Failures of that report are swallowed, so Exec still returns its error result.
        /// </summary>
        protected override void OnException(System.Exception ex)
        {
            LogHelper.Error(ex, "上报操作明细日志失败");
            try
            {
                if(mTaskId != null)
                {
                    var p = new Map<string, string>();
                    p.Put("shop_id", ShopConfigUtils.Get().GetShopId(), KeyAlreadyExistAction.REPLACE);
                    p.Put("remark", ex.Message, KeyAlreadyExistAction.REPLACE);
                    p.Put("task_id", mTaskId, KeyAlreadyExistAction.REPLACE);
                    p.Put("status", "4", KeyAlreadyExistAction.REPLACE);
                    HttpRequester.PostSync<LorsaliaResult<object>>(ApiClient.REPORT_FETCH_TASK_PROGRESS, p);
                }
            }
            catch (System.Exception)
            {
            }
        }
    }
}
