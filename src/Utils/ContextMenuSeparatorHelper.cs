/*
 * Hides redundant separators in WPF menus each time a context menu opens. A separator is collapsed
 * when it leads the menu, when it follows another shown separator, or when it ends the menu; any
 * other separator is made visible again.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Utils
{
    // helper for auto hiding separators in context menus
    public static class ContextMenuSeparatorHelper
    {
        public static void AutoRemoveSeparators(this ContextMenu menu)
        {
            // The handler is static and is attached on every call, so calling this twice makes
            // each opening trim twice.
            menu.Opened += Menu_Opened;
        }

        private static void Menu_Opened(object sender, RoutedEventArgs e)
        {
            TrimSeparators(sender as ItemsControl);
        }

        public static void TrimSeparators(ItemsControl itemsControl)
        {
            if (itemsControl == null)
                return;

            UIElement lastElement = null;
            // Only UIElement items are checked; data items that are not elements are ignored.
            foreach (UIElement element in itemsControl.Items.OfType<UIElement>())
            {
                if (element is Separator)
                {
                    var separator = element as Separator;
                    // lastElement holds only visible non-separator items and shown separators, so
                    // a run of separators keeps just the first.
                    if (lastElement == null || lastElement is Separator)
                        separator.Visibility = Visibility.Collapsed;
                    else
                    {
                        separator.Visibility = Visibility.Visible;
                        lastElement = element;
                    }
                }
                else
                {
                    // Hidden items are not counted, so a separator beside them is judged by the
                    // nearest visible item.
                    if (element.IsVisible)
                        lastElement = element;
                }
            }

            // A separator left as the last counted item would trail the menu, so it is collapsed.
            if (lastElement is Separator)
                (lastElement as Separator).Visibility = Visibility.Collapsed;
        }
    }
}
