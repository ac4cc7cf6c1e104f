/*
 * Single access point for the DAOs. One lazily created DaoManager holds at most one instance of
 * each DAO and builds it on first request. Building a DAO runs its CREATE TABLE, so the first
 * request for each DAO is what creates its table in the current shop's database. SetEmpty drops
 * the manager so that later calls start over with new instances.
 */
namespace lorverel.module.database.dbhelper
{
    /// <summary>
    /// Daoのオブジェクト取得は、コレから取得する
    /// </summary>
    public class DaoManager
    {
        /// <summary>
        /// Null until Get is first called, and null again after SetEmpty.
        /// </summary>
        private static DaoManager sInstance;

        private OfflineOrderDao _mDaoOfflineOrder;
        private ShopConfigDao _mDaoShopConfig;
        private PromotionActivityDao _mDaoPromotionActivity;
        private ShoppingCartProDao _mDaoShoppingCartPro;
        private OpLogDao _opLogDao;
        private OpDetailLogDao _opDetailLogDao;
        private PrinterDao _mDaoPrinter;
        private PromotionPlanDao _mDaoPromotionPlan;
        private ProductDao _mDaoProJson;
        private PrintTagDao _mPrintTagDao;
        private LocalStaffInfoDao _mLocalStaffInfoDao;
        private HangupOrderDao _mDaoHangupOrder;
        private BatchInStockDao _mBatchInStockDao;
        private LotCountDao _mLotCountDao;
        private InventoryAdjustDao _mInventoryAdjustDao;
        private ExceptionOrdersDao _mExceptionOrdersDao;
        private OrderNoDao _mOrderNoDao;

        private DaoManager() { }


        /// <summary>
        /// Returns the kept manager, or creates and keeps one. The same manager lasts until
        /// SetEmpty clears it.
        /// </summary>
        public static DaoManager Get()
        {
            return sInstance ?? (sInstance = new DaoManager());
        }

        /// <summary>
        /// Every accessor below follows this pattern. It returns the cached DAO, or constructs,
        /// stores and returns one, and construction runs that DAO's CREATE TABLE IF NOT EXISTS.
        /// </summary>
        public PrinterDao PrinterDao()
        {
            return _mDaoPrinter ?? (_mDaoPrinter = new PrinterDao());
        }
        public OrderNoDao OrderNoDao()
        {
            return _mOrderNoDao ?? (_mOrderNoDao = new OrderNoDao());
        }

        public HangupOrderDao HangupOrderDao()
        {
            return _mDaoHangupOrder ?? (_mDaoHangupOrder = new HangupOrderDao());
        }

        public BatchInStockDao BatchInStockDao()
        {
            return _mBatchInStockDao ?? (_mBatchInStockDao = new BatchInStockDao());
        }

        public LotCountDao LotCountDao()
        {
            return _mLotCountDao ?? (_mLotCountDao = new LotCountDao());
        }

        public InventoryAdjustDao InventoryAdjustDao()
        {
            return _mInventoryAdjustDao ?? (_mInventoryAdjustDao = new InventoryAdjustDao());
        }

        public LocalStaffInfoDao LocalStaffInfoDao()
        {
            return _mLocalStaffInfoDao ?? (_mLocalStaffInfoDao = new LocalStaffInfoDao());
        }

        public ProductDao ProductDao()
        {
            return _mDaoProJson ?? (_mDaoProJson = new ProductDao());
        }

        public ExceptionOrdersDao exceptionOrdersDao()
        {
            return _mExceptionOrdersDao ?? (_mExceptionOrdersDao = new ExceptionOrdersDao());
        }

        public PrintTagDao PrintTagDao()
        {
            return _mPrintTagDao ?? (_mPrintTagDao = new PrintTagDao());
        }
        public PromotionActivityDao PromotionActivityDao()
        {
            return _mDaoPromotionActivity ?? (_mDaoPromotionActivity = new PromotionActivityDao());
        }

        public ShoppingCartProDao ShoppingCartProDao()
        {
            return _mDaoShoppingCartPro ?? (_mDaoShoppingCartPro = new ShoppingCartProDao());
        }

        public PromotionPlanDao PromotionPlanDao()
        {
            return _mDaoPromotionPlan ?? (_mDaoPromotionPlan = new PromotionPlanDao());
        }

        public OpLogDao OpLogDao()
        {
            return _opLogDao ?? (_opLogDao = new OpLogDao());
        }
        public OpDetailLogDao OpDetailLogDao()
        {
            return _opDetailLogDao ?? (_opDetailLogDao = new OpDetailLogDao());
        }

        /// <summary>
        /// The config DAO is cached for one shop id only. Asking with a different id discards it
        /// and builds one for the new id, so alternating between two ids rebuilds it on every call.
        /// </summary>
        public ShopConfigDao ShopConfigDao(string shopId)
        {
            if (_mDaoShopConfig != null && !_mDaoShopConfig.ShopId.Equals(shopId))
            {
                _mDaoShopConfig = null;
            }

            return _mDaoShopConfig ?? (_mDaoShopConfig = new ShopConfigDao(shopId));
        }


        public OfflineOrderDao OfflineOrderDao()
        {
            return _mDaoOfflineOrder ?? (_mDaoOfflineOrder = new OfflineOrderDao());
        }




        /// <summary>
        /// Clears the cached DAOs and then the manager, so the next Get builds a new manager whose
        /// DAOs are created again on request. GetConn reads SHOP_ID on each call, so DAOs built
        /// after a shop change create their tables in that shop's file. Connections cached in
        /// BaseDBHelper are left open.
        /// </summary>
        public static void SetEmpty() //从店舖切换回登陆页面，或重登陆，重新构造单实例
        {
            if (sInstance != null)
            {
                sInstance._mExceptionOrdersDao = null;
                sInstance._mDaoOfflineOrder = null;
                sInstance._mOrderNoDao = null;
                sInstance._mDaoProJson = null;
                sInstance._mDaoHangupOrder = null;
                sInstance._mDaoShoppingCartPro = null;
                sInstance._mDaoPromotionActivity = null;
                sInstance._mDaoPromotionPlan = null;
                sInstance._mDaoPrinter = null;
                sInstance._mDaoShopConfig = null;
                sInstance._opLogDao = null;
                sInstance._opDetailLogDao = null;
                sInstance._mPrintTagDao = null;
                sInstance._mLotCountDao = null;

                sInstance._mBatchInStockDao = null;
                sInstance._mInventoryAdjustDao = null;
            }

            sInstance = null;
        }
    }
}
