using System.Windows;
using System.Windows.Input;

namespace lorverel.util
{
    /// <summary>
    /// 点击事件: 鼠标左键按下即触发
    /// </summary>
    public static class ViewOnClick
    {
        /// <summary>
        /// 左键按下时调用 handler。用的是 Preview 事件, 所以 TextBox 等自己处理按下的控件也能触发
        /// </summary>
        public static void OnClickDown(this UIElement element, MouseButtonEventHandler handler)
        {
            if (element == null || handler == null) return;
            element.PreviewMouseLeftButtonDown += handler;
        }
    }
}
