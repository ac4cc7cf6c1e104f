/*
 * Keeps the current staff member's suspended orders in memory, keyed by the seconds timestamp
 * string at which each order was hung up. It mirrors the whole map into one database row per staff
 * number as JSON. Get builds the single instance lazily, and its constructor loads that row
 * through Init. Each call that changes the map ends with Save2db, which copies the map and hands
 * the write to an asynchronous task. SetEmpty drops the instance, so the next Get reloads from the
 * database.
 */
using System.Collections.Generic;
using lorverel.module.database.dbhelper;
using lorverel.module.order.model;
using lorverel.module.order.model.hanguporder;
using lorverel.module.runnable.task.result;
using lorverel.module.shop;
using lorverel.net;
using lorverel.net.util;

namespace lorverel.util
{
    public class HangupOrderManager
    {
        private static HangupOrderManager sInstance;

        private Map<string,HangupOrder> mMapHangupOrder;
        private HangupOrderManager()
        {
            mMapHangupOrder = new Map<string, HangupOrder>();
            Init();
        }

        public static HangupOrderManager Get()
        {
            return sInstance ?? (sInstance = new HangupOrderManager());
        }

        private void Init()
        {
            var list = Dao().QueryByStaffNo(StaffNo());
            if (list != null && list.Count > 0)
            {
                var tableModel = list[0];
                var json = tableModel.content_json;
                // A null or unparsable content_json leaves the map empty, because FromJson returns
                // null on failure.
                var map = JsonUtils.FromJson<Map<string, HangupOrder>>(json);
                if (map != null)
                {
                    mMapHangupOrder.Clear();
                    mMapHangupOrder.PutAll(map);
                }
                //防止表格数据重复
                if (list.Count > 1)
                {
                    // Only the first row's content was loaded, so deleting every row for this
                    // staff and saving the loaded map leaves exactly one row.
                    Dao().DeleteByStaffNo(StaffNo());
                    Save2db();
                }
            }
        }

        public void hangUp(Order order)
        {
            //1、备份订单
            var time = DateUtils.getTimeStampSeconds() + "";
            // Two orders hung up within the same second get the same key, and Put replaces the
            // earlier backup.
            var hangUpOrder = new HangupOrder();
            hangUpOrder.Swap(order);
            hangUpOrder.hang_up_id = time;
            hangUpOrder.hangup_no = order.getHangUpNoStr();
            ShopConfigUtils.Get().saveHangUpNo(order.getSerialNoInt());
            hangUpOrder.order_no = order.getNo();
            mMapHangupOrder.Put(time, hangUpOrder);
            Reporter.Get().put("挂单", "挂起订单：" + JsonUtils.ToJson(hangUpOrder));
            Save2db();
        }

        public HangupOrder fetch(string key)
        {
            //2、恢复备份
            var order = new HangupOrder();
            // An unknown key returns the empty HangupOrder created above, never null, and nothing
            // is saved.
            if (mMapHangupOrder.ContainsKey(key))
            {
                order = mMapHangupOrder.Get(key);
                mMapHangupOrder.Remove(key);
                Save2db();
            }
            return order;
        }

        public void remove(string time)
        {
            if (mMapHangupOrder.ContainsKey(time))
            {
                var order = mMapHangupOrder.Get(time);
                mMapHangupOrder.Remove(time);
                Save2db();
            }
        }

        /// <summary>
        /// Returns the live map, so changes made through it reach the database only on the next
        /// Save2db.
        /// </summary>
        public Map<string, HangupOrder> getMap()
        {
            return mMapHangupOrder;
        }

        public void clear()
        {
            var size = mMapHangupOrder.Count;
            if (size > 0)
            {
                Reporter.Get().clearHangupOrder(mMapHangupOrder);
            }
            mMapHangupOrder.Clear();
            Save2db();
        }

        private void Save2db()
        {
            var staffNo = StaffNo();
            var snapshot = new Map<string, HangupOrder>();
            snapshot.PutAll(mMapHangupOrder);
            // The staff number and snapshot are captured now, so later edits or a staff change do
            // not alter what this task writes. The HangupOrder objects themselves are shared, not
            // copied.
            var task=new SimpleTask(()=>{Dao().UpdateByStaffNo(staffNo,snapshot);});
            task.ExecAsync();
        }

        private HangupOrderDao Dao()
        {
            return DaoManager.Get().HangupOrderDao();
        }

        private string StaffNo()
        {
            return ShopConfigUtils.Get().GetCurStaff().no;
        }

        public int getSize()
        {
            return mMapHangupOrder.Count;
        }

        public static void SetEmpty()
        {
            // Only memory is cleared; the database row stays and is reloaded by the next Get for
            // whichever staff is current then.
            sInstance?.mMapHangupOrder.Clear();
            sInstance = null;
        }
    }
}
