/*
 * Searches a WPF visual tree depth-first for the first descendant of a given type.
 */
using System.Windows;
using System.Windows.Media;

namespace Sydevan.ALDETIX
{
    public static class UIHelper
    {
        /// <summary>
        /// Each child is tested before its own children, in index order, so the first match down
        /// the earliest branch wins; obj itself is never tested. Returns null for a null obj or
        /// when nothing matches.
        /// </summary>
        public static childItem FindVisualChild<childItem>(DependencyObject obj)
            where childItem : DependencyObject
        {
            if (obj is null)
            {
                return null;
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);

                if (child is not null && child is childItem)
                    return (childItem)child;
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);

                    if (childOfChild is not null)
                        return childOfChild;
                }
            }
            return null;
        }
    }
}
