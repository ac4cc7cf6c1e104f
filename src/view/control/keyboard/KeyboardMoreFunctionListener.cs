/*
 * Callbacks a multi-function number pad raises: digits, dot and confirm, plus a lower-left key and
 * three numbered function keys, one method each.
 */
namespace lorverel.view.control.keyboard
{
    /// <summary>
    /// 多功能数字键盘(KeyboardMoreFunction)的按键回调
    /// </summary>
    public interface KeyboardMoreFunctionListener
    {
        void OnClickNum(string num);

        void OnClickDot();

        /// <summary>
        /// 左下角功能键
        /// </summary>
        void OnClickLeftLowerFn();

        void OnClickFristFunctionButton();

        void OnClickSecondFunctionButton();

        void OnClicktTirdlyFunctionButton();

        void OnClickConfirm();
    }
}
