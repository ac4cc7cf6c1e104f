/*
 * On-screen keyboard control that turns button clicks into callbacks by matching each button's
 * text against fixed labels. The label buttons hide the keyboard, switch between the two button
 * grids, or are reported to ActionFun; any other button text goes to ActionInput as typed input.
 * InitData picks a fixed size from the primary screen's resolution and stores the height-to-width
 * ratio. The SizeChanged handler set up in InitView uses that ratio to keep the aspect, resizes
 * both grids, and recomputes TextFontSize, raising PropertyChanged so bindings pick up the new
 * font size.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using lorverel.view.control;
using MessageBox = System.Windows.MessageBox;

namespace lorverel.view.dialog
{
    /// <summary>
    /// FullKeyboard.xaml 的交互逻辑
    /// </summary>
    public sealed partial class FullKeyboard : BaseUserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Height divided by Width as set in InitData, e.g. 230 / 840 ≈ 0.274; the resize handler
        /// reads it, so InitData must run before any resize.
        /// </summary>
        private double ratio;

        /// <summary>
        /// Assigning this directly raises no notification; only the resize handler announces
        /// changes, setting it to a fifteenth of the height.
        /// </summary>
        public int TextFontSize { get; set; } = 24;

        public FullKeyboard()
        {
            InitializeComponent();
        }

        /*输入输出绑定*/
        public Action<string> ActionInput;
        public Action<string> ActionFun;

        /// <summary>
        /// Re-entrancy guard: setting Height inside the SizeChanged handler raises SizeChanged
        /// again, and the nested call returns at once while this is true.
        /// </summary>
        private bool hold = false;


        void ButtonGrid_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A non-Button source or null Content throws here; the catch below swallows it and
                // the click does nothing.
                var b = (Button)e.OriginalSource;
                var s = b.Content.ToString();
                switch (s)
                {
                    case "收起":
                    case "关":
                        Visibility = Visibility.Collapsed; /*不让键盘从内存回收*/
                        break;
                    case "退格":
                    case "退":
                        ActionFun?.Invoke(s);
                        break;
                    case "确定":
                        ActionFun?.Invoke(s);
                        break;
                    case "清空":
                    case "清":
                        ActionFun?.Invoke(s);
                        break;
                    case "数字":
                    case "123":
                        // Shows the digit grid and still reports the label, so the host can react
                        // to the mode switch.
                        ButtonGrid1.Visibility = Visibility.Collapsed;
                        ButtonGrid2.Visibility = Visibility.Visible;
                        ActionFun?.Invoke(s);
                        break;
                    case "字母":
                        ButtonGrid2.Visibility = Visibility.Collapsed;
                        ButtonGrid1.Visibility = Visibility.Visible;
                        ActionFun?.Invoke(s);
                        break;
                    // Every unlisted label, such as a letter or digit key, is passed on as text.
                    default:
                        ActionInput?.Invoke(s);
                        break;
                }
            }
            catch (Exception)
            {
            }
            // Set even when an exception was swallowed, so the click never bubbles further.
            e.Handled = true;
        }

        protected override void InitData()
        {
            var screen = System.Windows.Forms.Screen.PrimaryScreen;
            var width = screen.Bounds.Width;
            var height = screen.Bounds.Height;

            // Bounds are integers, so a difference under 1 means an exact 1024x768 match.
            var is1024x768 = (Math.Abs(height - 768) < 1) && (Math.Abs((width - 1024)) < 1);
            if (is1024x768)
            {
                Height = 250;
                Width = 620;
            }
            else
            {
                Height = 230;
                Width = 840;
            }

            // For the 1024x768 case this gives 250 / 620 ≈ 0.403.
            ratio = Height / Width;
        }

        protected override void InitView()
        {
            SizeChanged += (sender, args) =>
            {
                if (hold)
                    return;
                hold = true;
                // Width drives the layout and height follows the stored ratio, e.g. width 840
                // gives height 230.
                Height = Width * ratio;
                ButtonGrid2.Height = ButtonGrid1.Height = Height - 10;
                ButtonGrid2.Width = ButtonGrid1.Width = Width - 10;
                // Font size is a fifteenth of the height, e.g. 230 / 15 = 15; PropertyChanged
                // fires only when the value differs.
                var num = (int)(Height / 15);
                if (num != TextFontSize)
                {
                    TextFontSize = num;
                    OnPropertyChanged(nameof(TextFontSize));
                }
                hold = false;
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
