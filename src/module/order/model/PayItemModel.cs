/*
 * Describes one selectable payment-option tile: its name, icon path and hot key, plus brushes that
 * switch with Selected. PayDetail and DiscountDetail are plain name-and-amount pairs kept as
 * strings. Every UI getter recomputes from the current state, so a change to Selected or Url takes
 * effect the next time a binding reads it.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using lorverel.module.setting.model;
using lorverel.util;

namespace lorverel.module.order.model
{
    public class PayDetail
    {
        public string pay_method { get; set; }
        public string price { get; set; }
    }

    public class DiscountDetail
    {
        public string name { get; set; }
        public string price { get; set; }
    }

    public class PayItemModel
    {
        //选中
        public bool Selected { get; set; }

        //支付类型名称
        public string Name { get; set; }

        //小图标
        public string Url { get; set; }

        public ImageSource UIImageSource { get => ConvertPathToImageSource(); }

        //快捷键
        public Key HotKey { get; set; }

        /// <summary>
        /// The setter ignores its value, so the text always comes from HotKey through
        /// ViewUtils.GetStringByKey.
        /// </summary>
        public string UIHotKey { get => ViewUtils.GetStringByKey(this.HotKey); set { } }
       
        /// <summary>
        /// Each instance creates its own brushes. When selected, UIBackground and UIBorderColor
        /// share BrushSelect, while UIBorderColorV2 uses BrushSelectV2 instead.
        /// </summary>
        private SolidColorBrush BrushUnselect = new SolidColorBrush
        {
            Color = Color.FromRgb(238, 238, 238)
        };

        private SolidColorBrush BrushSelect = new SolidColorBrush
        {
            Color = Color.FromRgb(15, 125, 255)
        };

        private SolidColorBrush BrushSelectV2 = new SolidColorBrush
        {
            Color = Color.FromRgb(255, 102, 51)
        };


        private SolidColorBrush Brush6c = new SolidColorBrush
        {
            Color = Color.FromRgb(204, 204, 204)
        };

        public PayItemModel(string name, Key hotKey)
        {
            this.Name = name;
            this.HotKey = hotKey;
        }

        public PayItemModel(string name)
        {
            this.Name = name;
        }
        public PayItemModel()
        {
        }

        public Brush UIBackground { get => Selected ? BrushSelect : BrushUnselect; }

        public Brush UIBorderColor { get => Selected ? BrushSelect : Brush6c; }
        public Brush UIBorderColorV2 { get => Selected ? BrushSelectV2 : Brush6c; }
        public Brush UITextColor { get => new SolidColorBrush { Color = Selected ? Colors.White : Color.FromRgb(153, 153, 153) }; }

        /// <summary>
        /// Url is resolved against the process's current working directory, not the executable's
        /// folder; if Url is already absolute, Path.Combine returns it unchanged. A new BitmapImage
        /// is built on every read of UIImageSource.
        /// </summary>
        private ImageSource ConvertPathToImageSource()
        {
            string currentDirectory = System.IO.Directory.GetCurrentDirectory();
            string fullPath = System.IO.Path.Combine(currentDirectory, this.Url);
            var imageSource = new System.Windows.Media.Imaging.BitmapImage();
            imageSource.BeginInit();
            imageSource.UriSource = new Uri(fullPath, UriKind.Absolute);
            imageSource.EndInit();

            return imageSource;
        }
}
}
