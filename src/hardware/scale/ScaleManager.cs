/*
 * Routes weight readings from one brand-specific Scale driver to registered watchers through a
 * lazily created singleton. Each registration closes the current driver, picks a new one from the
 * ScaleBrand device setting, makes the manager its listener and opens it. Driver callbacks are
 * fanned out to each non-null watcher, but only while a driver exists and reports running. Zero,
 * tare and cash-box calls pass straight to the current driver and do nothing when there is none.
 */
using System.Collections.Generic;
using lorverel.hardware.scale.bls;
using lorverel.hardware.scale.dh;
using lorverel.hardware.scale.dj;
using lorverel.hardware.scale.hh;
using lorverel.hardware.scale.hs;
using lorverel.hardware.scale.qh;
using lorverel.hardware.scale.qhV2;
using lorverel.hardware.scale.tld;
using lorverel.hardware.scale.zkyt;
using lorverel.hardware.scale.zq;
using lorverel.module.setting;

namespace lorverel.hardware.scale
{
    public class ScaleManager : ScaleWeighListener
    {
        /// <summary>
        /// Set back to null when UnregisterWatcher closes the scale, so the next Get builds a fresh
        /// manager with an empty watcher list.
        /// </summary>
        private static ScaleManager mInstance;

        private Scale mScale;
        private List<ScaleWeighListener> mListWatcher;

        public static ScaleManager Get()
        {
            return mInstance ?? (mInstance = new ScaleManager());
        }

        private ScaleManager()
        {
            mListWatcher = new List<ScaleWeighListener>();
        }

        private void Open()
        {
            if (mScale == null) return;
            // An already running driver is not opened again, so repeated registrations do not
            // start a second read loop or timer.
            if (!mScale.isRunning()) mScale.open();
        }

        public void OpenCashBox()
        {
            mScale?.openCashBox();
        }

        private void Close()
        {
            if (mScale == null) return;
            if (mScale.isRunning()) mScale.close();
        }

        public void RegisterWatcher(ScaleWeighListener watcher)
        {
            // Registration replaces rather than adds: earlier watchers are dropped, leaving one
            // watcher after this call.
            mListWatcher.Clear();

            // The old driver is closed before a new one may be assigned, so its reader stops
            // before the replacement opens the device.
            Close();
            var brandName = GlobalSetting.Get().DeviceSetting.ScaleBrand;
            // An unrecognised brand name keeps the current driver, possibly null; that instance
            // was just closed above and is reopened by Open below.
            mScale = brandName switch
            {
                "顶尖" => new DjScale(),
                "大华通讯称" => new DHScale(),
                "大华通讯协议(净重：5位,单价：5位,总价：6位)" => new DHFourScale(),
                "大华通讯协议(净重：5位)" => new DHTwoScale(),
                "大华通讯协议(计价通讯)" => new DHThreeScale(),
                "大华应答式协议" => new DHFiveScale(),
                "托利多" => new TldScale(),
                "海石" => new HsScale(),
                "七华" => new QhScale(),
                "七华(新)" => new NewQhScale(),
                "中崎" => new ZqScale(),
                "佰伦斯" => new BLSScale(),
                "中科英泰" => new ZkytScale(),
                "辉宏" => new HhScale(),
                _ => mScale
            };
            // Set after every Close because some drivers drop their listener when closed, as
            // ZkytScale does.
            mScale?.setListener(this);
            mListWatcher.Add(watcher);
            Open();
        }

        public void UnregisterWatcher(ScaleWeighListener watcher, bool isCloseScale = true)
        {
            if (watcher != null && mListWatcher.Contains(watcher)) mListWatcher.Remove(watcher);
            if (isCloseScale) return;
            Close();
            mListWatcher.Clear();
            mInstance = null;
        }

        public void OnGet(float gWeight)
        {
            // Readings are dropped when no watcher is registered or the driver is not running,
            // such as a callback still arriving after Close.
            if (mListWatcher == null || mListWatcher.Count <= 0) return;
            if (!IsRunning()) return;
            mListWatcher.ForEach(listener =>
            {
                if (listener == null) return;
                listener.OnGet(gWeight);
            });
        }

        public void OnKeep(float gWeight)
        {
            if (mListWatcher == null || mListWatcher.Count <= 0) return;
            if (!IsRunning()) return;

            mListWatcher.ForEach(listener =>
            {
                if (listener == null) return;
                listener.OnKeep(gWeight);
            });
        }

        public void OnFloating()
        {
            if (mListWatcher == null || mListWatcher.Count <= 0) return;
            if (!IsRunning()) return;
            mListWatcher.ForEach(listener =>
            {
                if (listener == null) return;
                listener.OnFloating();
            });
        }

        public void Zero()
        {
            mScale?.zero();
        }

        public void RemoveThePeel()
        {
            mScale?.tare();
        }

        public bool IsRunning()
        {
            return mScale != null && mScale.isRunning();
        }
    }
}
