using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Net.Sockets;
using System.Text;
using lorverel.hardware.scale.bls;
using lorverel.module.order.model;
using lorverel.module.product.model;
using lorverel.module.runnable;
using lorverel.module.runnable.task.result;
using lorverel.module.shop;
using lorverel.util;
using lorverel.view;

namespace lorverel.hardware.scale.aiscale.sfai
{
    /// <summary>
    /// AI识别系统 提供生鲜秤识别
    /// </summary>
    public class Sfai: AI
    {
        /// <summary>
        /// Opened by init on success. Every command method except active uses it and throws while
        /// it is still null.
        /// </summary>
        private NetworkStream mStream;
        private readonly object mStreamLock = new object();
        private TcpClient Client = new TcpClient();

        private bool ai_match_when_keep = false;
        bool initResult = false;
        bool firstInit = true;
        /// <summary>
        /// Minimum weight for aiMatch. It is also the number of framing characters removed from
        /// each reply: five from each end.
        /// </summary>
        private const int WEIGHT_ACTIVE = 10;
        public void init(bool force)
        {
            var tmp = initResult;
            // A repeat call without force returns once connected. With force the call continues,
            // but the firstInit check below still stops it after a completed setup.
            if (!force && tmp) return;

            if (!firstInit) return;
            try
            {
                Client.Connect("127.0.0.1", 5566);
            }
            catch (Exception e)
            {
                LogHelper.Error(e, "AI识别服务连接失败");
            }
            // Set after connecting, so a later read that gets no data within 3 seconds throws
            // instead of blocking.
            Client.ReceiveTimeout = 3000;
            initResult = Client.Connected;
            // On failure firstInit stays true, so a later init call tries to connect again.
            if (!initResult)
            {
                lorverel.view.Toast.Waring("连接服务失败，请检查是否安装或启动了AI识别服务", 2);
                LogHelper.Error("初始化AI识别连接服务失败");
                return;
            }
            mStream = Client.GetStream();
            InitCamera();
            // Cleared even when InitCamera has just set initResult to false, so later calls return
            // at the firstInit check without reconnecting.
            firstInit = false;
        }

        private void InitCamera()
        {
            JsonObject requestObj = new JsonObject
            {
                ["cmd"] = 210,
                ["cameraId"] = 0//默认取第1个摄像头
            };
            string requestData = JsonConvert.SerializeObject(requestObj);
            SendRequest(requestData);
            ReturnMessage resultMessage = AcceptRequest();
            //0 成功
            if(resultMessage?.status == 0)
            {
                return;
            }else{
                // A missing or non-zero status marks the service unusable, and aiMatch returns
                // null from then on.
                initResult = false;
                Toast.Waring("初始化摄像头失败", 2);
                LogHelper.Warn("初始化摄像头失败:"+ resultMessage?.message);
            }
        }

        public bool InitResult()
        {
            return initResult;
        }

        //该方法可多次不间断调用
        public ReturnProMessage aiMatch(bool stable, float weight)
        {
            // Example: a weight of 9.5, or any call before a successful init, returns null without
            // contacting the service.
            if (!InitResult() || weight < WEIGHT_ACTIVE) return null;
            ReturnProMessage returnProMessage = new ReturnProMessage();
            try
            {
                JsonObject requestObj = new JsonObject
                {
                    ["cmd"] = 200,
                    ["topK"] =5//默认返回前5个
                };
                string requestData = JsonConvert.SerializeObject(requestObj);
                // Send and receive stay paired under the lock, so a queued Request cannot consume
                // this reply.
                lock (mStreamLock)
                {
                    SendRequest(requestData);
                    returnProMessage = AcceptProRequest();
                }
                
            }
            catch (Exception e)
            {
                // On failure, the empty message created above is returned rather than null.
                LogHelper.Error(e, "AI识别商品异常");
            }
           
            return returnProMessage;
        }

        // 该方法慎重调用，调用后将把用户的称上商品信息传给AI作为结算后的校准数据
        public void aiLearn(string requestId,OrderPro pro)
        {
            var barcode = pro?.Barcode;
            var name = pro?.Name;

            if (StringExtensions.IsEmpty(barcode)) return;

            if (pro != null && pro.Type == "散称" && pro.Barcode.Length == 13)
            {
                barcode = barcode.Substring(2, 7);
            }
            JsonObject requestObj = new JsonObject
            {
                ["cmd"] = 201,
                ["requestId"] = requestId ?? "",
                ["data"] = new SubmitPro { code = barcode, name = name }
            };
            // The request is queued and not awaited. The empty callback discards both the reply
            // and any error.
            this.Request<ReturnMessage>(requestObj, (TaskResult<ReturnMessage> result) =>
            {
            });
        }

        private void Request<T>(object obj, Action<TaskResult<T>> callback)
        {
            // The work runs later as a TaskManager task. The callback is invoked on that worker
            // thread with either Data or the caught Exception and ErrCode 1.
            TaskManager.Get().Add2Stack(new SimpleTask(() =>
            {
                try
                {

                    var requestData = JsonConvert.SerializeObject(obj);
                    string resultString;
                    lock (mStreamLock)
                    {
                        SendRequest(requestData);
                        resultString = AcceptRequestFormat();
                    }
                    T data = JsonUtils.FromJson<T>(resultString, false);
                    callback.Invoke(new TaskResult<T>() { Data = data });
                }
                catch (Exception e)
                {
                    callback.Invoke(new TaskResult<T>() { Exception = e, ErrCode = "1" });
                }
            }), "SFAi", 50);
        }

        //对本计算机进行激活
        public ReturnMessage active(string storeNo, string license)
        {
            var shopName = ShopConfigUtils.Get().GetShop().name;
            var companyId = ShopConfigUtils.Get().GetShop().company_id;
            var posNo = "SN："+DeviceUtils.getSN();
            JsonObject requestObjBaby = new JsonObject
            {
                ["cmd"] = 202,
                ["data"] = new ActiveData { merchant = companyId, shopName = shopName, posNo =posNo , storeNo = storeNo, license = license }
            };
            ReturnMessage activeResultMessage = new ReturnMessage();
            TcpClient client = null;
            NetworkStream stream = null;
            try
            {
                // A separate connection is opened and closed on each call, independent of mStream
                // and of whether init has run.
                client = new TcpClient();
                client.Connect("127.0.0.1", 5566);
                stream = client.GetStream();

                string requestData = JsonConvert.SerializeObject(requestObjBaby);
                byte[] requestDataBytes = Encoding.UTF8.GetBytes("FEEE_" + requestData + "_EEEF");
                stream.Write(requestDataBytes, 0, requestDataBytes.Length);

                byte[] responseDaaBytes = new byte[1024];
                int bytesRead = stream.Read(responseDaaBytes, 0, responseDaaBytes.Length);
                string jsonString = Encoding.UTF8.GetString(responseDaaBytes, 0, bytesRead);
                // Same trimming as AcceptRequestFormat: 5 characters come off the front and 5 off
                // the end.
                jsonString = jsonString.Substring(5, jsonString.Length - WEIGHT_ACTIVE);
                activeResultMessage = JsonUtils.FromJson<ReturnMessage>(jsonString, false);
            }
            catch (Exception e)
            {
                // Any failure is only logged, and the empty ReturnMessage created above is
                // returned.
                LogHelper.Error(e,"食方AI激活失败");
            }
            finally
            {
                client?.Close();
                stream?.Close();
            }
            return activeResultMessage;
        }

        //查询本机是否已经激活
        public bool isActive()
        {
            JsonObject requestObj = new JsonObject
            {
                ["cmd"] = 203
            };
            string requestData = JsonConvert.SerializeObject(requestObj);
            SendRequest(requestData);
            ReturnActiveMessage resultMessage = AcceptActiveRequest();
            // Exact, case-sensitive match, so any other message returns false. A reply that parses
            // to null throws here.
            return resultMessage.message.Equals("activated");
        }

        //清空学习数据
        public bool CleatLearningData()
        {
            JsonObject requestObj = new JsonObject
            {
                ["cmd"] = 207
            };
            string requestData = JsonConvert.SerializeObject(requestObj);
            SendRequest(requestData);
            ReturnMessage resultMessage = AcceptRequest();
            // Success means the reply message equals Success exactly. Otherwise a warning is shown
            // and false is returned.
            bool isSucc = resultMessage.message.Equals("Success");
            if (!isSucc) Toast.Waring("清空失败" + resultMessage.message, 2);
            return isSucc;
        }

        //清空学习数据
        public bool CleatLearningDataByCode(string code)
        {
            // An empty code returns false before anything is sent. Otherwise the flow matches
            // CleatLearningData and also logs the reply.
            if (StringExtensions.IsEmpty(code)) return false;
            JsonObject requestObj = new JsonObject
            {
                ["cmd"] = 207,
                ["code"] = code
            };
            string requestData = JsonConvert.SerializeObject(requestObj);
            SendRequest(requestData);
            ReturnMessage resultMessage = AcceptRequest();
            string jsonString = JsonUtils.ToJson(resultMessage);
            LogHelper.Info(jsonString);
            bool isSucc = resultMessage.message.Equals("Success");
            if (!isSucc) Toast.Waring("清空失败" + resultMessage.message, 2);
            return isSucc;
        }

        //导出学习数据
        public ReturnEduceMessage EduceLearningData()
        {
            // The output directory is fixed at C:/, and the parsed reply is returned unchecked.
            JsonObject requestObj = new JsonObject
            {
                ["cmd"] = 211,
                ["outputDir"] = "C:/"
            };
            string requestData = JsonConvert.SerializeObject(requestObj);
            SendRequest(requestData);
            var resultMessage = AcceptEduceRequest();
            return resultMessage;
        }

        //导入学习数据
        public string ImportLearningData(string url)
        {
            JsonObject requestObj = new JsonObject
            {
                ["cmd"] = 212,
                ["file"] = url
            };
            string requestData = JsonConvert.SerializeObject(requestObj);
            SendRequest(requestData);
            ReturnMessage resultMessage = AcceptRequest();
            return resultMessage.message;
        }

        //释放激活码
        public string releaseRegister()
        {
            JsonObject requestObj = new JsonObject
            {
                ["cmd"] = 208
            };
            string requestData = JsonConvert.SerializeObject(requestObj);
            SendRequest(requestData);
            ReturnMessage resultMessage = AcceptRequest();
            return resultMessage.message;
        }

        private void SendRequest(string requestData)
        {
            // Example: {"cmd":203} goes out as FEEE_{"cmd":203}_EEEF, encoded as UTF-8.
            byte[] requestDataBytes = Encoding.UTF8.GetBytes("FEEE_" + requestData + "_EEEF");
            mStream.Write(requestDataBytes, 0, requestDataBytes.Length);
        }

        private ReturnMessage AcceptRequest()
        {
            string jsonString = AcceptRequestFormat();
            var returnMessage = JsonUtils.FromJson<ReturnMessage>(jsonString, false);
            return returnMessage;
        }
        private ReturnEduceMessage AcceptEduceRequest()
        {
            string jsonString = AcceptRequestFormat();
            var returnMessage = JsonUtils.FromJson<ReturnEduceMessage>(jsonString, false);
            return returnMessage;
        }

        private ReturnActiveMessage AcceptActiveRequest()
        {
            string jsonString = AcceptRequestFormat();
            var returnMessage = JsonUtils.FromJson<ReturnActiveMessage>(jsonString, false);
            return returnMessage;
        }

        private ReturnProMessage AcceptProRequest()
        {
            string jsonString = AcceptRequestFormat();
            var returnMessage = JsonUtils.FromJson<ReturnProMessage>(jsonString, false);
            return returnMessage;
        }

        /// <summary>
        /// Public generic form of the typed readers above. Like them, it reads without taking
        /// mStreamLock.
        /// </summary>
        public T AcceptRequet<T>()
        {
            string jsonString = AcceptRequestFormat();
            var returnMessage = JsonUtils.FromJson<T>(jsonString, false);
            return returnMessage;
        }

        private string AcceptRequestFormat()
        {
            byte[] responseDaaBytes = new byte[1024];
            // Only one Read is made, so the reply is whatever arrives in it, up to 1024 bytes.
            int bytesRead = mStream.Read(responseDaaBytes, 0, responseDaaBytes.Length);
            string jsonString = Encoding.UTF8.GetString(responseDaaBytes, 0, bytesRead);
            // Example: FEEE_{"status":0}_EEEF is 22 characters, so Substring(5, 12) leaves
            // {"status":0}. A read of fewer than 10 characters makes Substring throw.
            jsonString = jsonString.Substring(5, jsonString.Length - WEIGHT_ACTIVE);
            return jsonString;
        }

    }
}
