/*
 * Reloads marketing activities and promotion plans from the server and installs them for display.
 * Activities go to PromotionManager, and those with template "21" that pass IsScaleSpecialOffers
 * are kept aside. Plans are fetched page by page and merged. Whatever happens to the plans, kept
 * activities are converted by PromotionUtils and shown: alone when plans fail, and ahead of the
 * plans when they load. Failures are only gathered into errmsg and logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using lorverel.module.promotion.promotionactivity;
using lorverel.module.promotion.promotionplan;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;

namespace lorverel.module.runnable.task
{
    public class RefreshPromotionTask : BaseTask<bool>
    {

        private bool mRefreshPromotionPlan = true;
        private bool mRefreshPromotion = true;

        protected override bool Go()
        {
            bool succeed = true;
            string errmsg = "";
            // One map serves both requests: it is empty for the activity list, then cleared and
            // refilled with page parameters for each plan page.
            Map<string, string> paramsMap = new Map<string, string>();

            List<PromotionActivity> simpleActivityList = new List<PromotionActivity>();

            if (mRefreshPromotion)
            {
                PromotionListResult activityListResult = null;
                // An exception is logged and leaves the result null, and a null result is handled
                // like a missing reply.
                try
                {
                    activityListResult = HttpRequester.PostSync<PromotionListResult>(ApiClient.GET_ACTIVITY_LIST, paramsMap);
                }
                catch (Exception e)
                {
                    LogHelper.Warn("加载营销活动失败：" + e.Message);
                }
                if (activityListResult == null)
                {
                    errmsg = "加载营销活动失败";
                    succeed = false;
                }
                else
                {
                    if (!activityListResult.IsSucceed())
                    {
                        succeed = false;
                        errmsg = activityListResult.errmsg;
                    }
                    else
                    {
                        List<PromotionActivity> activiteList = activityListResult.result.activity;
                        // 折扣菜二类活动筛选
                        simpleActivityList.AddRange(activiteList.Where(activity => activity.template_id.Equals("21") && activity.IsScaleSpecialOffers()));
                        // The whole reply, not only the filtered activities, is handed to
                        // PromotionManager.
                        PromotionManager.Get().Set(activityListResult);
                        var result = "";
                        // This builds one log line per activity with its name, id, and start and
                        // end times formatted by DateUtils.
                        foreach (var item in activiteList)
                        {
                            result = result + "活动名称:" + item.activity_name + "活动id:" + item.id + ",开始时间:" + DateUtils.FormatDate(item.timelimit.start_time.ToString(), true).ToString("yyyy-MM-dd HH:mm:ss") + ",结束时间:" + DateUtils.FormatDate(item.timelimit.end_time.ToString(), true).ToString("yyyy-MM-dd HH:mm:ss") + "\n";
                        }
                        LogHelper.Info(result);

                    }

                }
            }
            if (mRefreshPromotionPlan)
            {
                // 促销计划分页请求
                int pageIndex = 1;
                // For example, with a total of 120 the merged list grows to 50, 100 and then 120
                // items, so paging stops after the third request.
                int pageSize = 50;
                int total = 0;

                PromotionPlanListResult planListResult = null;

                while (true)
                {
                    try
                    {
                        paramsMap.Clear();
                        paramsMap.Add("page", pageIndex.ToString());
                        paramsMap.Add("page_size", pageSize.ToString());

                        var res = HttpRequester.PostSync<PromotionPlanListResult>(ApiClient.GET_PROMOTION_PLAN, paramsMap);

                        // The first page becomes the accumulator and later pages append their
                        // lists to it; total is refreshed from every page.
                        if (planListResult == null)
                        {
                            planListResult = res;
                            // A null first page throws on res.total, and the catch below then
                            // stops paging with planListResult still null.
                            total = res.total;
                        }
                        else
                        {
                            planListResult.list.AddRange(res?.list ?? new List<PromotionPlan>());
                            total = res.total;
                        }

                    }
                    catch (Exception e)
                    {
                        // Any exception ends paging but keeps the pages already merged.
                        LogHelper.Warn("加载促销计划失败：" + e.Message);
                        break;
                    }

                    // Paging stops when there is no list to grow or when the merged count reaches
                    // the server's total.
                    if (planListResult?.list == null || planListResult.list.Count >= total)
                    {
                        break;
                    }

                    pageIndex++;
                }

                var finalPlanListResult = planListResult;


                if (finalPlanListResult == null)
                {
                    // This appends to any activity error rather than replacing it, so both
                    // failures reach the final warning.
                    errmsg += "加载促销计划失败";
                    succeed = false;
                    // 将营销活动转变为促销计划 替换展示
                    if (simpleActivityList != null && simpleActivityList.Count > 0)
                    {
                        // The replace overload that takes activities returns them as plans, and
                        // the plan overload then installs them, so kept activities stay visible
                        // while plans are unavailable.
                        var simplePlanList = PromotionUtils.get().replace(simpleActivityList);
                        PromotionUtils.get().replace(simplePlanList);
                    }
                }
                else
                {
                    if (!finalPlanListResult.IsSucceed())
                    {
                        succeed = false;
                        // Here errmsg is overwritten, so an activity error from above does not
                        // reach the log.
                        errmsg = finalPlanListResult.errmsg;
                        // 将营销活动转变为促销计划 替换展示
                        if (simpleActivityList != null && simpleActivityList.Count > 0)
                        {
                            var simplePlanList = PromotionUtils.get().replace(simpleActivityList);
                            PromotionUtils.get().replace(simplePlanList);
                        }
                    }
                    else
                    {
                        var promotion_list = finalPlanListResult.list;
                        if (promotion_list != null)
                        {
                            if (simpleActivityList != null && simpleActivityList.Count > 0)
                            {
                                // 把促销计划和折扣促销计划相加
                                var simplePlanList = PromotionUtils.get().replace(simpleActivityList);

                                // Converted activities come first in the installed list, followed
                                // by the loaded plans.
                                simplePlanList.AddRange(promotion_list);
                                PromotionUtils.get().replace(simplePlanList);
                            }
                            else
                            {
                                PromotionUtils.get().replace(promotion_list);
                            }
                        }
                        else
                        {
                            // 将营销活动转变为促销计划 替换展示
                            if (simpleActivityList != null && simpleActivityList.Count > 0)
                            {
                                var simplePlanList = PromotionUtils.get().replace(simpleActivityList);
                                PromotionUtils.get().replace(simplePlanList);
                            }
                            // A successful reply without a list is recorded through ErrorRecorder,
                            // and any kept activities are still shown.
                            ErrorRecorder.Get().Commit("促销计划更新 promotion_list is null");
                        }

                    }
                }
            }

            if (!succeed)
            {
                LogHelper.Warn(errmsg);
            }

            // Callers get false whether or not loading succeeded; the outcome only reaches the
            // log.
            return false;
        }
    }
}
