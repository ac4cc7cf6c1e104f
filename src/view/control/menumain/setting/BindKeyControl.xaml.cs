/*
 * A single hotkey slot: clicking its border gives the control keyboard focus, which turns the
 * border blue, and losing focus turns it gray. The caller supplies the pressed key through
 * ReplaceKey. ReplaceKey always refreshes the shown text, but it notifies KeyBindListener only
 * when the key actually changes, passing the old key and then the new key.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using lorverel.util;

namespace lorverel.view.control.menumain.setting
{
    /// <summary>
    /// 一个快捷键的绑定框: 点击获得焦点后, 设置页把按下的键交给 ReplaceKey
    /// </summary>
    public partial class BindKeyControl : UserControl
    {
        /// <summary>
        /// 当前绑定的键, Key.None 为未绑定
        /// </summary>
        public Key HotKey { get; private set; } = Key.None;

        /// <summary>
        /// 键改变时回调(原来的键, 新的键)
        /// </summary>
        public Action<Key, Key> KeyBindListener { get; set; }

        public BindKeyControl()
        {
            InitializeComponent();
            ViewOnClick.OnClickDown(bdKey, (sender, args) =>
            {
                // The press is marked handled so that ancestors do not also act on it.
                Focus();
                args.Handled = true;
            });
            GotFocus += (sender, args) => bdKey.BorderBrush = Brushes.DodgerBlue;
            LostFocus += (sender, args) => bdKey.BorderBrush = Brushes.Gray;
        }

        /// <summary>
        /// 换成新的键并显示; 键有变化时通知 KeyBindListener
        /// </summary>
        public void ReplaceKey(Key key)
        {
            var originKey = HotKey;
            HotKey = key;
            tvKey.Text = ViewUtils.GetStringByKey(key);
            // Setting the same key again only redraws the text with no callback, so listeners see
            // real changes only.
            if (originKey != key)
                KeyBindListener?.Invoke(originKey, key);
        }
    }
}
