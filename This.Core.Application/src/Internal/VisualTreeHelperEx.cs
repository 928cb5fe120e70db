using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace This.Internal
{
  public static class VisualTreeHelperEx
  {
    /// <summary>
    /// The nearest ancestor of type T, not the element itself; the logical parent is taken where
    /// there is no visual one. Null when none is found.
    /// </summary>
    public static T GetParent<T>(this DependencyObject element) where T : DependencyObject
    {
      DependencyObject parent = GetParentObject(element);
      while (parent != null && !(parent is T))
        parent = GetParentObject(parent);
      return (T)parent;
    }

    private static DependencyObject GetParentObject(DependencyObject element)
    {
      DependencyObject parent = element is Visual || element is Visual3D ? VisualTreeHelper.GetParent(element) : null;
      return parent ?? LogicalTreeHelper.GetParent(element);
    }
  }
}
