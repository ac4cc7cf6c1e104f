/*
 * Number-pad key callbacks; CashierFragment also forwards physical digit, dot, Backspace and Enter
 * keys to open panels implementing this.
 */
namespace lorverel.view.control.keyboard
{
    /// <summary>
    /// 数字键盘(KeyboardControl、KeyboardControlForNumber、KeyboardControlNum)的按键回调
    /// </summary>
    public interface IKeyboardEventListener
    {
        void OnClickNum(string num);

        void OnClickDot();

        void OnClickBackspace();

        /// <summary>
        /// 功能键(文案由 SetFnText 设置)
        /// </summary>
        void OnClickFunctionButton();

        void OnClickConfirm();
    }
}
