/*
 * Provides the shared base for hot-key settings pages, tracking which BindKeyControl has focus and
 * writing pressed keys into it. The focus handlers set and clear mCurFocus, and HandleKeyDown
 * filters each key through CheckKeyEnable before writing it into that control. The two duplicate
 * checks search mListMainAllBindControl or mListPayAllBindControl, which this class reads but
 * never fills.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

using lorverel.util;


namespace lorverel.view.control.menumain.setting
{
  public abstract class BaseHotKeySettingControl : BaseUserControl
  {
    /// <summary>
    /// Null when no binding control has focus, in which case HandleKeyDown ignores every key.
    /// </summary>
    protected BindKeyControl?                     mCurFocus;
    protected List<BindKeyControl>                mListMainAllBindControl;
    protected List<BindKeyControl>                mListPayAllBindControl;

    protected abstract void Reset();

    /// <summary>
    /// Key.None never counts as a clash, and self is excluded, so a control keeping its own key
    /// passes; on a clash, e.g. F2 already held by another control, self reverts to originKey and
    /// true is returned.
    /// </summary>
    protected bool CheckMainAlreadyExits(Key originKey,Key key,BindKeyControl self)
    {
      if (key == Key.None) return false;
      if (!mListMainAllBindControl.Any(control => control.HotKey == key && control != self))
        return false;
      Toast.Waring("快捷键" + key + "已被使用");
      self.ReplaceKey(originKey);
      return true;
    }
    protected bool CheckPayAlreadyExits(Key originKey,Key key,BindKeyControl self)
    {
      if (key == Key.None) return false;
      if (!mListPayAllBindControl.Any(control => control.HotKey == key && control != self))
        return false;
      Toast.Waring("快捷键" + key + "已被使用");
      self.ReplaceKey(originKey);
      return true;
    }

    protected  void OnGotFocus(object sender, RoutedEventArgs e) {
      mCurFocus = (BindKeyControl)sender;
    }

    protected  void OnLostFocus(object sender, RoutedEventArgs e) {
      // Clears only when the control losing focus is the tracked one, so a late LostFocus from an
      // earlier control cannot wipe a newer focus.
      if (Equals(sender, mCurFocus))
        mCurFocus = null;
    }

    public void OnPreviewKeyDown(KeyEventArgs e)
    {
      HandleKeyDown(e);
    }

    public void HandleKeyDown(KeyEventArgs e) {
      if (mCurFocus == null) return;
      Key key = e.Key;
      if (!CheckKeyEnable(e)) return;
      // Backspace unbinds the control by writing Key.None, and unlike other accepted keys it
      // leaves e.Handled false.
      if (key == Key.Back) {
        mCurFocus.ReplaceKey(Key.None);
        return;
      }
      mCurFocus.ReplaceKey(key);
      e.Handled = true;
    }


    /// <summary>
    /// Digits from both the main row and the numpad are refused with a warning, while Escape is
    /// refused silently; subclasses may override this filter.
    /// </summary>
    protected virtual bool CheckKeyEnable(KeyEventArgs e)
    {
      Key key = e.Key;
      switch (key)
      {
        case >= Key.D0 and <= Key.D9:
        case >= Key.NumPad0 and <= Key.NumPad9:
          Toast.Waring($"不能将{key}作为快捷键");
          return false;
        case Key.Escape:
          return false;
      }
      return true;
    }
  }
}
