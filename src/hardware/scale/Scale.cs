/*
 * Contract for an electronic scale: open, close, pause and continue weighing, zero and tare, open
 * a cash box, and report weights to a ScaleWeighListener through got, stable and floating
 * callbacks.
 */
namespace lorverel.hardware.scale
{

    /*电子秤*/
    public interface Scale
    {

        void open();

        void openCashBox();

        void close();

        void reset();

        void destroy();

        void pause();

        void @continue();

        //过程中称重数据回传监听
        void setListener(ScaleWeighListener listener);

        void tare();


        /**
         * 去皮
         */
        void zero();
        /**
         * 是否称重稳定
         */
        bool isWeighKeep();

        void resetWeighKeep();

        /**
         * 是否开启称重的子线程
         */
        bool isRunning();
    }

    /*电子秤监听*/
    public interface ScaleWeighListener
    {

        void OnGet(float gWeight);
        void OnKeep(float weight);
        void OnFloating();
    }
}
