/*
 * WPF helpers. One gives a shortcut key's display label. Another selects and focuses a list item,
 * even before its container exists. Another hands a list's mouse wheel to its parent so that an
 * outer ScrollViewer scrolls. The last masks a TextBox with drawn dots. For the mask, the real
 * text stays in the TextBox with a transparent foreground, and a PasswordAdorner on the adorner
 * layer draws the dots once that layer is available.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace lorverel.util
{
    /// <summary>
    /// 界面工具
    /// </summary>
    public static class ViewUtils
    {
        /// <summary>
        /// 快捷键的显示文字, 如 D1、NumPad1 为 "1", Add 为 "+", None 为空
        /// </summary>
        public static string GetStringByKey(Key key)
        {
            // The offset from the 0 key works because D0–D9 and NumPad0–NumPad9 are consecutive in
            // the Key enum; Key.D7 − Key.D0 = 7.
            if (key >= Key.D0 && key <= Key.D9) return (key - Key.D0).ToString();
            if (key >= Key.NumPad0 && key <= Key.NumPad9) return (key - Key.NumPad0).ToString();
            switch (key)
            {
                case Key.None: return "";
                // Keypad and main-keyboard keys can share one label; Add and OemPlus both give
                // "+".
                case Key.Add:
                case Key.OemPlus: return "+";
                case Key.Subtract:
                case Key.OemMinus: return "-";
                case Key.Multiply: return "*";
                case Key.Divide:
                case Key.OemQuestion: return "/";
                case Key.Decimal:
                case Key.OemPeriod: return ".";
                case Key.OemComma: return ",";
                case Key.OemSemicolon: return ";";
                case Key.OemQuotes: return "'";
                case Key.OemOpenBrackets: return "[";
                case Key.OemCloseBrackets: return "]";
                case Key.OemPipe: return "\\";
                case Key.OemTilde: return "`";
                case Key.Return: return "Enter";
                case Key.Escape: return "Esc";
                case Key.Back: return "Backspace";
                case Key.Space: return "空格";
                case Key.PageUp: return "PageUp";
                // Key.Next and Key.PageDown are the same enum value.
                case Key.Next: return "PageDown";
                case Key.Up: return "↑";
                case Key.Down: return "↓";
                case Key.Left: return "←";
                case Key.Right: return "→";
                // Any other key falls back to its enum name; F5 gives "F5".
                default: return key.ToString();
            }
        }

        /// <summary>
        /// 选中并聚焦列表的第 index 项
        /// </summary>
        public static void Focus(Selector list, int index)
        {
            // A null list or an out-of-range index is ignored, and the selection stays unchanged.
            if (list == null || index < 0 || index >= list.Items.Count) return;
            list.SelectedIndex = index;
            // With virtualization, only realized items have containers, so this is null for an
            // item off screen or before layout.
            if (list.ItemContainerGenerator.ContainerFromIndex(index) is UIElement item)
            {
                item.Focus();
            }
            else
            {
                // 列表项还没生成时, 等生成后再聚焦
                list.Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    // Runs at Loaded priority, after layout has had a chance to create containers.
                    // If there is still no container, the list itself gets focus.
                    if (list.ItemContainerGenerator.ContainerFromIndex(index) is UIElement container)
                        container.Focus();
                    else
                        list.Focus();
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        /// <summary>
        /// 关掉列表自身的滚动, 让外层 ScrollViewer 一起滚动
        /// </summary>
        public static void DisableListScroll(ItemsControl[] lists)
        {
            if (lists == null) return;
            foreach (var list in lists)
            {
                if (list == null) continue;
                // With its own scroll bars and logical scrolling turned off, the list measures its
                // full content height and leaves scrolling to the outer ScrollViewer.
                ScrollViewer.SetVerticalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
                ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
                ScrollViewer.SetCanContentScroll(list, false);
                // 滚轮事件转给父元素
                list.PreviewMouseWheel += (sender, e) =>
                {
                    // Events that are already handled are left alone.
                    if (e.Handled) return;
                    // Marking the original event handled stops the list's inner ScrollViewer from
                    // using up the wheel.
                    e.Handled = true;
                    // The list's visual parent receives a new bubbling MouseWheel event with the
                    // same delta, which then reaches the enclosing ScrollViewer. If there is no
                    // UIElement parent, the wheel is simply dropped.
                    var parent = VisualTreeHelper.GetParent((DependencyObject)sender) as UIElement;
                    parent?.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                    {
                        RoutedEvent = UIElement.MouseWheelEvent,
                        Source = sender
                    });
                };
            }
        }

        /// <summary>
        /// 输入框显示为密码: 文字透明, 上面逐字画圆点, Text 仍是原文
        /// </summary>
        public static void SetPasswordType(TextBox textBox)
        {
            if (textBox == null) return;
            // Turns off the input method so that typing goes straight into Text, without a
            // composition window showing the characters.
            InputMethod.SetIsInputMethodEnabled(textBox, false);
            var foreground = textBox.Foreground;
            // The caret keeps the original colour, because the next line makes the text colour
            // transparent.
            textBox.CaretBrush = foreground;
            textBox.Foreground = Brushes.Transparent;
            // A control that is not yet in a visual tree has no adorner layer, so the adorner is
            // added on Loaded instead.
            if (!AddPasswordAdorner(textBox, foreground))
            {
                // This handler stays attached and runs on every load; the duplicate check in
                // AddPasswordAdorner keeps one adorner per TextBox.
                textBox.Loaded += (sender, e) => AddPasswordAdorner(textBox, foreground);
            }
        }

        /// <summary>
        /// Returns false only when no adorner layer exists. An existing PasswordAdorner counts as
        /// success, and no second one is added.
        /// </summary>
        private static bool AddPasswordAdorner(TextBox textBox, Brush foreground)
        {
            var layer = AdornerLayer.GetAdornerLayer(textBox);
            if (layer == null) return false;
            var adorners = layer.GetAdorners(textBox);
            if (adorners != null)
            {
                foreach (var adorner in adorners)
                {
                    if (adorner is PasswordAdorner) return true;
                }
            }

            layer.Add(new PasswordAdorner(textBox, foreground));
            return true;
        }

        /// <summary>
        /// 在 TextBox 的文字位置画与字数相同的圆点
        /// </summary>
        private class PasswordAdorner : Adorner
        {
            private readonly TextBox mTextBox;
            private readonly Brush mForeground;

            public PasswordAdorner(TextBox textBox, Brush foreground) : base(textBox)
            {
                mTextBox = textBox;
                mForeground = foreground;
                // The adorner is not hit-testable, so clicks and text selection reach the TextBox
                // underneath.
                IsHitTestVisible = false;
                // Redraws on every text change, so the number of dots follows the text length.
                textBox.TextChanged += (sender, e) => InvalidateVisual();
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                var text = mTextBox.Text ?? "";
                if (text.Length == 0) return;
                // Dots start at the rectangle of the first character; if that rectangle is empty,
                // nothing is drawn.
                var start = mTextBox.GetRectFromCharacterIndex(0);
                if (start.IsEmpty) return;
                // Draws one dot per char of Text, using the saved foreground brush and the TextBox
                // font.
                var formatted = new FormattedText(new string('●', text.Length), CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(mTextBox.FontFamily, mTextBox.FontStyle, mTextBox.FontWeight,
                        mTextBox.FontStretch),
                    mTextBox.FontSize, mForeground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // Clipping to the adorner's size keeps a long row of dots from drawing past the
                // TextBox edge.
                drawingContext.PushClip(new RectangleGeometry(new Rect(RenderSize)));
                drawingContext.DrawText(formatted, new Point(start.Left, start.Top));
                drawingContext.Pop();
            }
        }
    }
}
