/*
 * Picks one AI recognition backend when first used and forwards every call to it, so the rest of
 * the program talks to a single object whichever scale brand is configured. The constructor reads
 * the scale brand once: the one brand string it checks for selects BlsAi, and anything else
 * selects Sfai. Get creates the only instance on first use, so the backend is fixed from then on,
 * and changing the brand setting later does not switch it.
 */
using System;
using lorverel.hardware.scale.aiscale.blsai;
using lorverel.hardware.scale.aiscale.sfai;
using lorverel.module.order.model;
using lorverel.module.product.model;
using lorverel.module.setting;
using lorverel.view;

namespace lorverel.hardware.scale.aiscale
{
	public class AiScaleManager
	{
		/// <summary>
		/// Filled in by the first Get call, so the brand check in the constructor runs only once
		/// per process.
		/// </summary>
		private static AiScaleManager mInstance;
        private AI ai;

        public static AiScaleManager Get()
		{
			return mInstance ?? (mInstance = new AiScaleManager());
		}

		private AiScaleManager()
		{
            string scaleBrand = GlobalSetting.Get().DeviceSetting.ScaleBrand;

            if (scaleBrand.Equals("佰伦斯"))
            {
                ai = new BlsAi();
            }
            else
            {
                ai = new Sfai();
            }
        }

        public void Init()
        {
            // The backend is initialized only when it reports that it is not yet initialized, so
            // calling Init again has no effect.
            if (!ai.InitResult())
            {
                ai.init(false);
            }
        }

		/// <summary>
		/// 激活,
		/// storeNo 门店编码
		/// license            激活码
		/// </summary>
		public ReturnMessage AIActive(string storeNo, string license)
		{
			return ai.active(storeNo, license);
		}

		/// <summary>
		/// 判断是否激活
		/// </summary>
		public bool IsAIActive()
		{
			return ai.isActive();
		}

		/// <summary>
		/// 导出学习数据
		/// </summary>
		public ReturnEduceMessage EduceLearningData()
		{
			return ai.EduceLearningData();
		}

		/// <summary>
		/// 导入学习数据
		/// url 学习数据文件链接
		/// </summary>
		public string ImportLearningData(string url)
		{
			return ai.ImportLearningData(url);
		}

		/// <summary>
		/// 清除学习数据
		/// </summary>
		public bool CleatLearningData()
		{
            return ai.CleatLearningData();
		}

        /// <summary>
        /// 清除学习数据
        /// </summary>
        public bool CleatLearningDataByCode(string code)
        {
            return ai.CleatLearningDataByCode(code);
        }

        /// <summary>
        /// 解绑
        /// </summary>
        public void ReleaseRegister()
		{
			string result = ai.releaseRegister();
			// Only the exact text "Success" counts as unbound; any other returned text is shown to
			// the user after the failure prefix.
			if (result.Equals("Success"))
			{
				Toast.Success("解除绑定成功", ToastPosition.BOTTOM);
			}
			else
			{
				Toast.Waring("解绑失败：" + result, ToastPosition.BOTTOM);
			}
		}

		/// <summary>
		/// 上传称重信息学习
		/// </summary>
		public void AILearn(string requestId, OrderPro pro)
		{
			ai.aiLearn(requestId, pro);
		}

		/// <summary>
		/// AI识别商品
		/// stable 秤是否稳定状态
		///                weight 商品重量
		/// </summary>
		public ReturnProMessage AiMatch(bool stable, float weight)
		{
			return ai.aiMatch(stable, weight);
        }
    }
}
