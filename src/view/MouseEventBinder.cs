/*
 * Turns left-button presses or releases on a ListBox into typed item callbacks. Each handler finds
 * the ListBoxItem that contains the clicked element and passes its DataContext when it is a T.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace lorverel.view
{
    public class MouseEventBinder
    {
        public static void BindListBoxClickEvent<T>(ListBox lv, Action<T> action)
        {
            lv.PreviewMouseLeftButtonDown += (o, e) =>
            {
                // Clicks outside any item return here without marking the event handled.
                if (!(ItemsControl.ContainerFromElement(lv, e.OriginalSource as DependencyObject) is ListBoxItem
                        item)) return;
                if (item.DataContext is T data)
                    action?.Invoke(data);

                // Set even when DataContext is not a T, so a press on any item stops the preview
                // event from reaching later handlers that ignore handled events.
                e.Handled = true;
            };
        }

        public static void BindListBoxButtonUpEvent<T>(ListBox lv, Action<T> action)
        {
            lv.PreviewMouseLeftButtonUp += (o, e) =>
            {
                if (!(ItemsControl.ContainerFromElement(lv, e.OriginalSource as DependencyObject) is ListBoxItem
                        item)) return;
                if (item.DataContext is T data)
                    action?.Invoke(data);

                e.Handled = true;
            };
        }

        /// <summary>
        /// Same as the first overload, but also passes the ListBoxItem container to the callback.
        /// </summary>
        public static void BindListBoxClickEvent<T>(ListBox lv, Action<ListBoxItem, T> action)
        {
            lv.PreviewMouseLeftButtonDown += (o, e) =>
            {
                if (ItemsControl.ContainerFromElement(lv, e.OriginalSource as DependencyObject) is ListBoxItem
                    item)
                {
                    if (item.DataContext is T data)
                        action?.Invoke(item, data);

                    e.Handled = true;
                }
            };
        }
    }
}
