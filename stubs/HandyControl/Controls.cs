// Stand-in for the HandyControl WPF library (no registry here serves it): the controls that
// lorverel's XAML names, each the WPF control of the same kind, plus the attached properties it sets.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Data
{
    /// <summary>What a Growl notice shows and for how long (seconds).</summary>
    public class GrowlInfo
    {
        public string Message { get; set; }
        public int WaitTime { get; set; } = 6;
    }

    /// <summary>The kind of text a HandyControl TextBox holds.</summary>
    public enum TextType
    {
        Common,
        Number
    }
}


namespace HandyControl.Controls
{
    public class Window : System.Windows.Window { }

    public class TextBox : System.Windows.Controls.TextBox
    {
        /// <summary>The kind of text the box holds; this stand-in only keeps the value.</summary>
        public HandyControl.Data.TextType TextType { get; set; } = HandyControl.Data.TextType.Common;
    }

    public class ComboBox : System.Windows.Controls.ComboBox { }

    public class DatePicker : System.Windows.Controls.DatePicker { }

    public class Card : ContentControl { }

    /// <summary>A spinning busy mark; NeedHidden says whether it hides itself when not visible.</summary>
    public class LoadingCircle : ProgressBar
    {
        public bool NeedHidden { get; set; } = true;

        public LoadingCircle()
        {
            IsIndeterminate = true;
            Width = 40;
            Height = 40;
        }
    }

    /// <summary>A button with a drop-down part shown while IsDropDownOpen is set.</summary>
    public class SplitButton : ContentControl
    {
        private readonly Popup mPopup = new Popup { StaysOpen = false };

        public object DropDownContent
        {
            get => mPopup.Child;
            set => mPopup.Child = value as UIElement;
        }

        public bool IsDropDownOpen
        {
            get => mPopup.IsOpen;
            set
            {
                mPopup.PlacementTarget = this;
                mPopup.IsOpen = value;
            }
        }
    }

    /// <summary>Shows its items one at a time, moving on every Interval while AutoRun is set.</summary>
    public class Carousel : ItemsControl
    {
        private readonly DispatcherTimer mTimer = new DispatcherTimer();
        private readonly ContentControl mPresenter = new ContentControl();

        public Carousel()
        {
            mTimer.Interval = TimeSpan.FromSeconds(5);
            mTimer.Tick += (s, e) => PageIndex = Items.Count == 0 ? 0 : (PageIndex + 1) % Items.Count;
        }

        public TimeSpan Interval
        {
            get => mTimer.Interval;
            set => mTimer.Interval = value;
        }

        public bool AutoRun
        {
            get => mTimer.IsEnabled;
            set => mTimer.IsEnabled = value;
        }

        private int mPageIndex;

        public int PageIndex
        {
            get => mPageIndex;
            set
            {
                mPageIndex = value;
                UpdatePageButtons();
            }
        }

        /// <summary>Shows the item at PageIndex.</summary>
        public void UpdatePageButtons()
        {
            for (var i = 0; i < Items.Count; i++)
            {
                if (Items[i] is UIElement element)
                {
                    element.Visibility = i == mPageIndex ? Visibility.Visible : Visibility.Collapsed;
                }
            }
        }
    }

    public static class InfoElement
    {
        public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached(
            "Placeholder", typeof(string), typeof(InfoElement), new PropertyMetadata(null));

        public static void SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);

        public static string GetPlaceholder(DependencyObject element) => (string)element.GetValue(PlaceholderProperty);
    }

    public static class BackgroundSwitchElement
    {
        public static readonly DependencyProperty MouseHoverBackgroundProperty = DependencyProperty.RegisterAttached(
            "MouseHoverBackground", typeof(Brush), typeof(BackgroundSwitchElement), new PropertyMetadata(null));

        public static readonly DependencyProperty MouseDownBackgroundProperty = DependencyProperty.RegisterAttached(
            "MouseDownBackground", typeof(Brush), typeof(BackgroundSwitchElement), new PropertyMetadata(null));
    }
}
