using System.ComponentModel;
using System.Windows;

namespace This.Internal
{
  internal static class SystemInfo
  {
    /// <summary>
    /// Determines whether the application is running in design mode or not.
    /// </summary>
    public static bool IsInDesignMode(DependencyObject element)
    {
      return (DesignerProperties.GetIsInDesignMode(element) || Application.Current == null) || Application.Current.GetType() == typeof(Application);
    }
  }
}
