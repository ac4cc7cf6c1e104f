/*
 * Keeps one shared websocket connection to the push server and forwards its events to registered
 * watchers. Open enables reconnecting and calls Connect. Connect builds the URL from the device SN
 * and shop id, replaces any previous socket, wires its events and connects on a thread-pool task.
 * After a close, or while no shop is available, it reschedules itself with a growing delay until
 * Disconnect turns reconnecting off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using Newtonsoft.Json;
using lorverel.module.shop;
using lorverel.module.shop.model;
using lorverel.util;
using WebSocketSharp;
using ErrorEventArgs = WebSocketSharp.ErrorEventArgs;
using Logger = lorverel.util.Logger;

namespace lorverel.net.websocket {
    public class WebSocketManager {
        private static WebSocketManager sInstance = null;
        public const int STATUS_CONNECTED = 0;
        public const int STATUS_CONNECTING = 1;
        public const int STATUS_RECONNECT = 2;
        public const int STATUS_DISCONNECTED = 3;
        /// <summary>
        /// Static and shared; the code here only ever sets CONNECTED or DISCONNECTED.
        /// </summary>
        public static int mCurrentStatus = WebSocketManager.STATUS_DISCONNECTED;
        private WebSocket mWebSocket;
        private int mCountRetry = 0;
        /// <summary>
        /// Retry n waits n × 10 s, capped by RECONNECT_MAX_TIME: 10, 20, 30, 40, then 40 s for
        /// every later retry.
        /// </summary>
        private static int RECONNECT_INTERVAL = 10 * 1000;
        private static int RECONNECT_MAX_TIME = 40 * 1000;
        private bool mNeedReconnect = true;
        private List<WebSocketWatcher> mListWatcher = new List<WebSocketWatcher>();
        private static string BASE_URL = "ws://ws.brabera.com/ws";
        private static int MAX_MSG_LIMIT = 80;

        public static WebSocketManager Get() {
            // The instance is created on the first call and returned on every later one.
            return sInstance = sInstance ?? (sInstance = new WebSocketManager());
        }

        private WebSocketManager() {
        }

        private void Connect() {
            if (mCurrentStatus == STATUS_CONNECTED) return;

            Map<string, string> mapParam = new Map<string, string>();
            mapParam.Put("sn", DeviceUtils.getSN());

            Shop shop = ShopConfigUtils.Get().GetShop();


            // Without a shop id there is nothing to connect with, so outside debug it retries
            // later using the same backoff as OnClose.
            if (shop == null && !Debug.debug) {
                mCurrentStatus = WebSocketManager.STATUS_DISCONNECTED;
                if (!mNeedReconnect) return;
                mCountRetry++;
                int delayTime = mCountRetry * RECONNECT_INTERVAL;
                PostDelay(Connect, delayTime > RECONNECT_MAX_TIME ? RECONNECT_MAX_TIME : delayTime);
                return;
            }

            mapParam.Put("shop_id", shop.id);

            String url = BASE_URL;
            // 设置了 api_host 时推送也走该地址（http -> ws, https -> wss）
            var apiHost = lorverel.net.util.DomainUtils.API_HOST;
            if (!string.IsNullOrEmpty(apiHost)) url = "ws" + apiHost.Substring(4) + "/ws";
            if (mapParam.Count > 0) {
                url += "?";
                // Each pair is prefixed with "&", and Substring(1) then removes the first one,
                // giving "sn=…&shop_id=…".
                String paramStr = mapParam.Aggregate("", (current, pair) => current + "&" + pair.Key + "=" + pair.Value);
                url += paramStr.Substring(1);
            }

            Logger.Log("WebSocketEvent >>>>>  TryConnect Url:" + url);

            mWebSocket?.Close();
            mWebSocket = new WebSocket(url);
            mWebSocket.OnClose += (sender, args) => {
                Logger.Log("WebSocketEvent >>>>> OnClose  Reason:" + args.Reason);
                mCurrentStatus = WebSocketManager.STATUS_DISCONNECTED;
                if (mNeedReconnect) {
                    mCountRetry++;
                    int delayTime = mCountRetry * RECONNECT_INTERVAL;
                    PostDelay(Connect, delayTime > RECONNECT_MAX_TIME ? RECONNECT_MAX_TIME : delayTime);
                }

                foreach (WebSocketWatcher watcher in mListWatcher) {
                    watcher.OnClose();
                }
            };
            mWebSocket.EmitOnPing = true;
            mWebSocket.OnOpen += (sender, args) => {
                Logger.Log("WebSocketEvent >>>>> OnOpen  Url:" + url);
                // Resetting the count makes the next disconnect start again at a 10 s delay.
                mCountRetry = 0;
                mCurrentStatus = WebSocketManager.STATUS_CONNECTED;
                foreach (WebSocketWatcher watcher in mListWatcher) {
                    watcher.OnOpen();
                }
            };
            mWebSocket.OnMessage += (sender, args) => {
                String msg = args.Data;
                Logger.Log("WebSocketEvent >>>>> OnMessage Msg:" + msg);
                if (string.IsNullOrEmpty(msg)) {
                    return;
                }

                // Any non-empty message also counts as proof the link is up.
                mCurrentStatus = WebSocketManager.STATUS_CONNECTED;
                foreach (WebSocketWatcher watcher in mListWatcher) {
                    watcher.OnMessage(msg);
                }
            };
            mWebSocket.OnError += (sender, args) => {
                Logger.Error("WebSocketEvent >>>>> OnError ErrMsg:" + JsonUtils.ToJson(args.Message));
                mCurrentStatus = WebSocketManager.STATUS_DISCONNECTED;
                foreach (WebSocketWatcher watcher in mListWatcher) {
                    watcher.OnError(args.Exception);
                }
            };

            // WebSocketSharp's ConnectAsync/CloseAsync use delegate BeginInvoke, which .NET (Core) does not support
            var webSocket = mWebSocket;
            System.Threading.Tasks.Task.Run(() => webSocket.Connect());
        }

        public void Disconnect() {
            // Cleared first so OnClose schedules nothing and any pending PostDelay timer skips its
            // action.
            mNeedReconnect = false;
            mCountRetry = 0;
            var webSocket = mWebSocket;
            if (webSocket != null) System.Threading.Tasks.Task.Run(() => webSocket.Close());
        }

        public void Open() {
            mCountRetry = 0;
            mNeedReconnect = true;
            Connect();
        }

        /// <summary>
        /// One-shot timer: it stops on the first tick, and mNeedReconnect is checked at firing
        /// time, so a Disconnect in the meantime cancels the call.
        /// </summary>
        private void PostDelay(Action action, int delay = 100) {
            Timer timer = new Timer(delay);
            timer.Elapsed += (o, e) => {
                timer.Stop();
                if (mNeedReconnect) action.Invoke();
            };
            timer.Start();
        }

        public void RegisterWatcher(WebSocketWatcher watcher) {
            // Registering the same watcher again has no effect.
            if (!mListWatcher.Contains(watcher)) mListWatcher.Add(watcher);
        }

        public void UnRegisterAll() {
            mListWatcher.Clear();
        }
    }
}
