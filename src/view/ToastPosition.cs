/*
 * Three vertical placements a toast can take inside the current window.
 */
namespace lorverel.view
{
    /// <summary>
    /// 提示文字在当前窗口中的位置
    /// </summary>
    public enum ToastPosition
    {
        TOP,
        CENTER,
        BOTTOM
    }
}
