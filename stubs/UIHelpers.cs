// Stand-in for the outside class Hardcodet.Wpf.Util.UIHelpers, which no package serves. It holds
// only the two members that MainWindow's drag & drop handlers call, written from those callers.
using System.Windows;
using System.Windows.Media;

namespace Hardcodet.Wpf.Util
{
  public static class UIHelpers
  {
    /// <summary>
    /// Hit-tests the reference element at the point and walks up from the element hit to the first
    /// one of type T; null when nothing is hit or no element on the way up is a T.
    /// </summary>
    public static T TryFindFromPoint<T>(UIElement reference, Point point) where T : DependencyObject
    {
      DependencyObject element = reference.InputHitTest(point) as DependencyObject;
      while (element != null && !(element is T))
      {
        element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
      }
      return element as T;
    }

    /// <summary>
    /// Returns the first descendant of type T, searched depth first; null when there is none.
    /// </summary>
    public static T GetVisualChild<T>(Visual parent) where T : Visual
    {
      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
      {
        Visual child = VisualTreeHelper.GetChild(parent, i) as Visual;
        T result = child as T ?? (child != null ? GetVisualChild<T>(child) : null);
        if (result != null)
          return result;
      }
      return null;
    }
  }
}
