/*
 * Contract for a weight-based product matcher: initialise, activate with store number and license,
 * match at a weight and stability, learn from a sold item, and clear, export, import or release
 * learning data.
 */
using lorverel.module.order.model;
using lorverel.module.product.model;

namespace lorverel.hardware.scale.aiscale
{
    public interface AI
    {

        void init(bool force);

        bool InitResult();

        ReturnProMessage aiMatch(bool stable, float weight);

        void aiLearn(string requestId, OrderPro pro);

        ReturnMessage active(string storeNo, string license);

        bool isActive();

        bool CleatLearningData();

        bool CleatLearningDataByCode(string code);

        ReturnEduceMessage EduceLearningData();

        string ImportLearningData(string url);

        string releaseRegister();

    }
}
