/*
 * Builds the in-memory product catalogue in ProPool and returns the product version it was built
 * from. Go first asks the server for the latest version id, then loads the no-barcode product
 * groups, and then either reuses the product rows cached in the local database (optionally topped
 * up with an incremental diff) or pages the full list down from the server. The products are then
 * indexed into several lookup maps and handed to ProPool together with the multi-barcode
 * relations. Local database writes run on a queued task. The new version id and update time are
 * stored in LocalData.
 */
using lorverel.hardware.printer.util;
using lorverel.module.database.dbhelper;
using lorverel.module.order;
using lorverel.module.order.model;
using lorverel.module.product;
using lorverel.module.product.model;
using lorverel.module.runnable.task.result;
using lorverel.module.shop.model;
using lorverel.net;
using lorverel.net.HttpRequester;
using lorverel.net.result;
using lorverel.util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace lorverel.module.runnable.task {
    public class LoadProListTask : BaseTask<LoadProTaskResult>  {

        /// <summary>
        /// Passed to each HttpRequester.PostSync call and used as the retry limit when a page after
        /// the first fails.
        /// </summary>
        private static readonly int MAX_ERROR_COUNT = 10;

        /// <summary>
        /// When true, Go skips the local cache and always pages the full list from the server.
        /// </summary>
        private bool mForceOnlineLoad = false;
        private bool mProcessCallback = true;
        private Action<int, int> mActionLoadProcess;
        private Action<LoadProTaskResult> mActionPreLoad;
        /// <summary>
        /// When true, the local cache is skipped as well, the same as a forced online load.
        /// </summary>
        private bool mIsActive = false;
        private bool mCanceled = false;
        /// <summary>
        /// True while Go runs. It is reset at the end of Go and when the first product page fails.
        /// </summary>
        public bool mLoading = false;

        /// <summary>
        /// Set by LoadOfLocal only when the incremental diff was fetched and merged. It is reported
        /// in the returned result.
        /// </summary>
        private bool mIsIncrLoaded = false;


        protected override LoadProTaskResult Go() {

            mLoading = true;

            bool isLocalPro = true;
            // The local version defaults to the last version the catalogue was built from. The
            // latest version falls back to it if the server cannot be asked.
            string localVersionId = LocalData.Get("PRO_VER_ID_LOCAL", "");
            string latestVersionId = localVersionId;
            string update_time = LocalData.Get("CUR_PRO_UPDATE_TIME", ""); ;

            if (!@global.Global.sOfflineMode)
            {
                try
                {
                    // In offline mode, or when this request fails or throws, the latest version
                    // stays equal to the local one. Any exception is swallowed so loading can
                    // continue.
                    LatestProVerResult verResult = HttpRequester.PostSync<LatestProVerResult>(ApiClient.GET_LATEST_PRO_VER, Map(), MAX_ERROR_COUNT, "");
                    if (verResult != null && verResult.IsSucceed())
                    {
                        latestVersionId = verResult.result.latest_version_id;
                        update_time = verResult.result.update_time;
                    }

                }
                catch (Exception) { }
            }
            // If the no-barcode loader returns false or throws, the groups are rebuilt from the
            // JSON cached under NOT_CODE_PRO_JSON.
            if (!LoadNocodeProList())
            {
                List<NoCodePro> listNoCode = LocalData.Get<List<NoCodePro>>("NOT_CODE_PRO_JSON");
                Map<string, List<NoCodePro>> mapRes = new Map<string, List<NoCodePro>>();
                foreach (NoCodePro noCode in listNoCode)
                {
                    // Frequently used items also go into the extra "-1" bucket. For example, an
                    // item with group_id "5" and is_used_often 1 ends up in both "-1" and "5".
                    if (noCode.is_used_often == 1)
                    {
                        if (mapRes.ContainsKey("-1"))
                        {
                            mapRes.Get("-1").Add(noCode);
                        }
                        else
                        {
                            mapRes.Put("-1", new List<NoCodePro>() { noCode }, KeyAlreadyExistAction.REPLACE);
                        }
                    }
                    string key = noCode.group_id;
                    // An item with an empty group_id gets no group bucket, but it still appears in
                    // "-1" if it is frequently used.
                    if (!key.NotEmpty()) continue;

                    if (mapRes.ContainsKey(key))
                    {
                        mapRes.Get(key).Add(noCode);
                    }
                    else
                    {
                        mapRes.Put(key, new List<NoCodePro>() { noCode }, KeyAlreadyExistAction.REPLACE);
                    }
                }
                ProPool.Get().Replace(mapRes);
            }
            
           
            List<Product> listProduct = new List<Product>();
            // The local path is tried only when not forced, not active, and both version ids are
            // non-empty. Otherwise isLocalPro stays true and the full online load below runs.
            if(!mForceOnlineLoad && !mIsActive && !string.IsNullOrEmpty(latestVersionId) && !string.IsNullOrEmpty(localVersionId))
            {
                try
                {
                    isLocalPro = LoadOfLocal(latestVersionId, localVersionId, listProduct);
                }
                catch (Exception ex)
                {
                    LogHelper.Error(ex, "本地加载商品异常");
                    // A failure while reading the cache falls back to a full online load.
                    isLocalPro = true;
                }
            }
          
            // The online list replaces whatever the local path collected. This happens when
            // forced, when LoadOfLocal asked for a full load (for example, the diff failed), or
            // when nothing was collected.
            if (mForceOnlineLoad | isLocalPro | listProduct.Count == 0)
                listProduct = LoadProList();

            mActionLoadProcess?.Invoke(10000, 10000);

            // Every map uses REPLACE, so for duplicate keys the product appearing later in
            // listProduct wins. After an incremental load, diff products come after the cached
            // ones and therefore override them.
            Map<string, Product>          mapProductBarcode              = new Map<string, Product>();
            Map<string, Product>          mapProductBarcodeFull          = new Map<string, Product>();
            Map<string, List<Product>>    mapProductCateGory             = new Map<string, List<Product>>();
            Map<string, Product>          weigthProByProNo               = new Map<string, Product>();
            Map<string, Product>          weigthProByBarcode             = new Map<string, Product>();

            foreach (Product product in listProduct)
            {
                string barCode = product.bar_code;
                string cateId  = product.cate_id;
                string proNo   = product.no;
                string proId   = product.proid;
                if( proId.NotEmpty() )mapProductBarcodeFull.Put(proId, product, KeyAlreadyExistAction.REPLACE);
                if ( !IsEmpty(barCode)  ) mapProductBarcode.Put(barCode, product, KeyAlreadyExistAction.REPLACE);
                if ( !IsEmpty(proNo)    ) weigthProByProNo.Put(proNo, product, KeyAlreadyExistAction.REPLACE);
                if ( !IsEmpty(cateId)   ) {
                    if (!mapProductCateGory.ContainsKey(cateId))
                        mapProductCateGory.Put(cateId, new List<Product>(), KeyAlreadyExistAction.REPLACE);
                    mapProductCateGory[cateId].Add(product);
                }
                // Products of this type are indexed by bar_code without the empty check used
                // above.
                if( product.type.Equals( "散称" ) ) weigthProByBarcode.Put( barCode,product,KeyAlreadyExistAction.REPLACE );
            }

            mActionLoadProcess?.Invoke(20000, 20000);

            Map<string, List<string>> multiBarocdeRelation = new Map<string, List<string>>();
            try
            {
                // A failure here is only logged, and the empty map created above is passed to
                // ProPool instead.
                multiBarocdeRelation = LoadMultiBarcodeProRelation();
            }catch( Exception ex ) { LogHelper.Error( ex,"多品码加载失败" ); }
            
            ProPool.Get().Replace(mapProductBarcode, mapProductCateGory, weigthProByProNo, multiBarocdeRelation,
                weigthProByBarcode,mapProductBarcodeFull);
            mActionLoadProcess?.Invoke(30000, 30000);


            // Stores the version the catalogue was built from in both version keys. If the server
            // gave no version, the previous local one is kept.
            if (IsEmpty(latestVersionId)) latestVersionId = localVersionId;
            LocalData.Put("PRO_VER_ID_TEMP", latestVersionId, 0f);
            LocalData.Put("PRO_VER_ID_LOCAL", latestVersionId, 0f);
            LocalData.Put("CUR_PRO_UPDATE_TIME", update_time, 0f);

            mLoading = false;
            return new LoadProTaskResult(latestVersionId, update_time, mIsIncrLoaded);
        }

        /// <returns>是否需要加载全量数据</returns>
        private bool LoadOfLocal(string latestVersionId, string curVersionId, List<Product> proList)
        {

            bool isLocalPro = true;
            // When the difference between the two versions, as computed by DecimalUtils.Diff,
            // exceeds 1000, the cache is not read at all and a full load is requested.
            if( DecimalUtils.Diff( DecimalUtils.ParseInt( latestVersionId ), DecimalUtils.ParseInt( curVersionId ), 2 ) > 1000 ) {
                LogHelper.Warn( "版本差异过大时，放弃本地数据："+latestVersionId+","+curVersionId );
                return isLocalPro;
            }

            ProductDao productDao = DaoManager.Get().ProductDao();
            var list = productDao.QueryAll();
            if( list != null && list.Count > 0 ) {
                // Each database row holds one JSON array of products, one per page saved by
                // LoadProList. Rows that do not parse are skipped.
                foreach( var listLocalProPart in list.Select(json=>JsonUtils.FromJson<List<Product>>( json,false))
                    .Where(listLocalProPart=>listLocalProPart!=null) ) {
                    proList.AddRange( listLocalProPart );
                }
            }

            // Matching versions mean the cache is current and no download is needed.
            if( latestVersionId.Equals( curVersionId ) ) {
                isLocalPro = false;
            }
            else {
                if( proList.Count > 0 ) {
                    int cur = DecimalUtils.ParseInt( curVersionId );
                    int latest = DecimalUtils.ParseInt( latestVersionId );
                    FetchDiffProListTask task = new FetchDiffProListTask( cur, latest );
                    TaskResult<FetchDiffProListResult> result = task.Exec();
                    // The diff products are appended after the cached ones, so they override them
                    // when Go builds the maps. If the diff fails, true is returned, which triggers
                    // a full online load.
                    if( result.IsSucceed && result?.Data?.pro_list != null ) { // 成功获取到二次更新数据
                        mIsIncrLoaded = true;
                        FetchDiffProListResult incrRes = result.Data;
                        proList.AddRange(incrRes.pro_list);
                        isLocalPro = false; // 因为已经加载了
                        LogHelper.Info( $"增量更新商品，商品版本号跨度：{curVersionId}~{latestVersionId}，数量：{incrRes.pro_list.Count}" );

                        if( list != null ) {
                            // The diff is stored as one more JSON row, and all rows are rewritten,
                            // so the next start can reuse them.
                            list.Add( JsonUtils.ToJson( incrRes.pro_list ) );
                            Save2db( list );
                        }
                        
                    }else {
                        LogHelper.Warn( "增量加载商品失败" );
                    }
                }
            }

            return isLocalPro;
        }

        private bool LoadNocodeProList()
        {
            try
            {
                return LoadNocodeProListUtil.LoadNocodeProList();

            }
            catch (Exception)
            {
                return false;
            }
        }

        private List<Product> LoadProList()
        {
            List<Product> list = new List<Product>();
            List<string> listProJson = new List<string>();
            // The loop starts with last_page 2 so it always runs at least once. After each page,
            // the server's last_page bounds it.
            int _page = 1;
            int last_page = 2;
            ParamsMap map = Map();
            int errCount = 0;
            while (_page <= last_page)
            {
                // Cancellation is checked before every page request.
                if( mCanceled ) Error( "商品加载已取消", "1" );
                map.Clear();
                map.Put("_page_size", "2000");
                map.Put("_page", _page + "");
                ProListResult result = HttpRequester.PostSync<ProListResult>(ApiClient.GET_PRODUCT_LIST, map, MAX_ERROR_COUNT,"");
                try
                {
                    CheckResult(result);
                }
                catch (Exception)
                {
                    // A failed first page ends the load with an error. Later pages are retried
                    // every 2 seconds, and errCount is reset after each good page.
                    if (_page > 1 && errCount <= MAX_ERROR_COUNT)
                    {
                        errCount++;
                        Sleep(2000);
                        continue;
                    }
                    else {
                        mLoading = false;
                        Error(result.getErrMsg(), "1");
                    }

                }
                List<Product> data = result?.result?.data;
                if (data != null)
                {
                    list.AddRange(data);
                    listProJson.Add(JsonUtils.ToJson( data) );

                }
                // A page with missing or empty data ends paging, even before last_page is reached.
                if (!(result?.result?.data?.Count>0))
                {
                    break;
                }
                errCount = 0;
                last_page = result.result.last_page;
                if (mProcessCallback) mActionLoadProcess?.Invoke(_page, last_page);
                // The next page follows the server's current_page. For example, current_page 1
                // with last_page 3 gives _page 2, then 3, and the loop ends after page 3.
                _page = ++result.result.current_page;
            }
            // Each downloaded page becomes one database row in the same shape that LoadOfLocal
            // reads back.
            Save2db(listProJson);
            return list;
        }

        private void Save2db(List<string> listProJson)
        {
            // The rewrite runs on TaskManager's queue, so Go does not wait for it. DeleteAll
            // followed by Insert replaces the whole cache.
            TaskManager.Get().Enqueue(new SimpleTask(() =>
            {
                lock ("Save2db")
                {
                    DaoManager.Get().ProductDao().DeleteAll();
                    DaoManager.Get().ProductDao().Insert(listProJson);
                }

            }));
        }

        public Map<string, List<string>> LoadMultiBarcodeProRelation()
        {
            List<MultiBarcodeProRelation> multiBarcodeProRelations = new List<MultiBarcodeProRelation>();
            Map<string, string> mapParams = new Map<string, string>();
            mapParams.Put("_page_size", "2000", KeyAlreadyExistAction.REPLACE);
            int curPage = 1;
            int lastPage = 2;
            int errCount = 0;
            // Pages through the multi-barcode relations the same way LoadProList pages through
            // products, 2000 per page.
            while(curPage <= lastPage)
            {
                if( mCanceled ) Error( "cancel task","1" );
                mapParams.Put("_page",curPage.ToString(),KeyAlreadyExistAction.REPLACE);

                MultiBarcodeProRelationListResult result = HttpRequester.PostSync<MultiBarcodeProRelationListResult>(
                    ApiClient.GET_MULTI_BARCODE_PRO_RELATION_LIST, mapParams, MAX_ERROR_COUNT, "");
                if( result == null || result.result == null ) {
                    errCount++;
                    // A missing result on the first page reports an error. On later pages it is
                    // retried after 1 second, up to MAX_ERROR_COUNT times in a row.
                    if( curPage > 1 && errCount <= MAX_ERROR_COUNT ) {
                        Sleep( 1000 );
                        continue;
                    }
                    else {
                        Error( "多品码载失败，请重试", "1" );
                    }

                }
                // A response that arrives but reports failure is raised with the server's message.
                if( result != null && !result.IsSucceed() )
                    Error( result.getErrMsg(), "1" );
                errCount = 0;

                
                if( result != null && result.result == null ) {
                    continue;
                }
                lastPage = result.result.last_page;
                curPage = ++result.result.current_page;
                List<MultiBarcodeProRelation> datas = result.result.data;
                multiBarcodeProRelations.AddRange(datas);
            }
            // The relations are grouped by multi-barcode. For example, (A,111) and (A,222) become
            // A → [111, 222].
            Map<string, List<string> > mapRelation = new Map<string, List<string>>();
            if (multiBarcodeProRelations.Count <= 0) return mapRelation;

            foreach(MultiBarcodeProRelation multiBarcodeProRelation in multiBarcodeProRelations)
            {
                string multiBarcode = multiBarcodeProRelation.multi_bar_code;
                if (!mapRelation.ContainsKey(multiBarcode))
                    mapRelation.Put(multiBarcode, new List<string>(),KeyAlreadyExistAction.REPLACE);
                mapRelation.Get(multiBarcode).Add(multiBarcodeProRelation.bar_code);
            }

            return mapRelation;
        }
        

        /// <summary>
        /// The callback receives (current, total) page progress from LoadProList, plus fixed equal
        /// pairs from Go after each stage.
        /// </summary>
        public void SetProcessListener(Action<int, int> action)
        {
            mActionLoadProcess = action;
        }

        public LoadProListTask setIsActive( bool active ) {
            mIsActive = active;
            return this;
        }

        public LoadProListTask setForceOnlineLoad(bool incr)
        {
            mForceOnlineLoad = incr;
            return this;
        }

        public LoadProListTask setProcessCallback(bool processCallback)
        {
            mProcessCallback = processCallback;
            return this;
        }

        /// <summary>
        /// Only sets a flag. It takes effect at the next page request in either paging loop.
        /// </summary>
        public void Cancel() {
            mCanceled = true;
        }
    }

}
