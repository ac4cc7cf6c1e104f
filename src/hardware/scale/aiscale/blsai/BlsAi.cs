/*
 * Adapts a native recognition library to the AI interface. aiMatch pulls the latest result text
 * from the library and turns it into at most five code-and-confidence entries. aiLearn sends a
 * product's id and name back to the library as feedback. Initialization only sets a flag, and the
 * remaining interface members return fixed values without calling the library.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using lorverel.hardware.scale.bls;
using lorverel.module.order.model;
using lorverel.module.product.model;
using lorverel.util;
using static lorverel.hardware.scale.aiscale.sfai.Sfai;

namespace lorverel.hardware.scale.aiscale.blsai
{
    /// <summary>
    /// 百利盛AI识别系统
    /// </summary>
    public class BlsAi : AI
    {
        bool isRecognizing = false;
        private bool ai_match_when_keep = false;
        public bool initResult = false;
        private const int WEIGHT_ACTIVE = 10;
        private bool firstInit = true;
        public void init(bool force)
        {
            if (!firstInit) return;
            // Every call ends with initResult true; force is not consulted.
            initResult = firstInit = true;
           
        }

        public bool InitResult()
        {
            return initResult;
        }

        //该方法可多次不间断调用
        public ReturnProMessage aiMatch(bool stable,float weight)
        {
            char[] tag_ret = new char[512];
            StringBuilder tag_id = new StringBuilder(500);
            ReturnProMessage returnProMessage = new ReturnProMessage();
            BlsDll.get_result(tag_id, tag_ret);
            // The text is recovered by serializing the StringBuilder itself and reading its
            // m_StringValue member, so this depends on how the JSON serializer writes that type.
            string tag_str = JsonUtils.ToJson(tag_id);
            var json = JObject.Parse(tag_str);
            var jsonM_StringValue = (string)json["m_StringValue"];
            // A five-character value containing null is treated as no result and gives an empty
            // list instead of a parse attempt.
            if (jsonM_StringValue.Length == 5 && jsonM_StringValue.Contains("null"))
            {
                returnProMessage.requestId = "111";
                returnProMessage.data= new List<ReturnPro>();
                return returnProMessage;
            }
            List<ReturnBlsPro> resultList = JsonUtils.FromJson<List<ReturnBlsPro>>(jsonM_StringValue, false);
            // Example: seven entries become the first five, in the order the library returned
            // them.
            if(resultList.Count>5) resultList = resultList.GetRange(0, 5); //只截取前5项
            List<ReturnPro> returnProList = resultList.Select(returnBlsPro => new ReturnPro { 
                code = returnBlsPro.id,
                confidence = returnBlsPro.score 
            }).ToList();
            returnProMessage.requestId = "111";
            returnProMessage.data = returnProList;
            return returnProMessage;
        }

        public void aiLearn(string requestId,OrderPro pro)
        {
            var barcode = pro?.Barcode;
            if (StringExtensions.IsEmpty(barcode)) return;
            if (pro != null && pro.Type == "散称" && pro.Barcode.Length == 13)
            {
                // Example: the 13-character barcode 2012345678901 becomes 1234567, the 7
                // characters starting at index 2.
                barcode = barcode.Substring(2, 7);
            }
            char[] tag_ret = new char[512];
            StringBuilder tag_id = new StringBuilder();
            var data = new { id = barcode , name = pro.Name};
            string json = JsonConvert.SerializeObject(data);            tag_id.Append(json);
            // The same builder, holding the id and name JSON, is passed as both of the first two
            // arguments.
            BlsDll.result_feedback(tag_id, tag_id, tag_ret);
        }

        /// <summary>
        /// This member and those below call nothing and return fixed values: null, true, false, an
        /// empty message, or empty strings.
        /// </summary>
        public ReturnMessage active(string storeNo, string license)
        {
            return null;
        }

        public bool isActive()
        {
            return true;
        }

        public bool CleatLearningData()
        {
            return false;
        }
        public bool CleatLearningDataByCode(string code)
        {
            return false;
        }
        public ReturnEduceMessage EduceLearningData()
        {
            return new ReturnEduceMessage();
        }

        public string ImportLearningData(string url)
        {
            return "";
        }

        public string releaseRegister()
        {
            return "";
        }
    }
}
