/*
 * Finds data bindings in a WPF visual tree for diagnostics. The walk goes depth-first from the
 * given element, and for each node of a recognized control type collects bound dependency
 * properties from the element's type plus attached properties from the markup writer, keeping only
 * bindings with a usable path. Each result pairs a binding with its element, parents before their
 * children.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace This.Modularity.Diagnostics
{
  internal static class DependencyObjectHelper
  {
    internal class BindingContext
    {
      public BindingBase Binding { get; set; }
      public DependencyObject Element { get; set; }
    }

    public static List<BindingContext> GetBindingsRecursive(DependencyObject dObj)
    {
      var bindingList = new List<BindingContext>();
      if (dObj == null) return bindingList;

      GetBindingsRecursive(dObj, bindingList);

      return bindingList;
    }

    private static void GetBindingsRecursive(DependencyObject dObj, List<BindingContext> bindingList)
    {
      GetBindingObjects(dObj, bindingList);

      // Only visual children are visited, so content not yet in the visual tree is not searched.
      int count = VisualTreeHelper.GetChildrenCount(dObj);
      if (count > 0)
      {
        for (int i = 0; i < count; i++)
        {
          DependencyObject obj = VisualTreeHelper.GetChild(dObj, i);
          GetBindingsRecursive(obj, bindingList);
        }
      }
    }

    public static void GetBindingObjects(DependencyObject element, List<BindingContext> bindingList)
    {
      var list = new List<DependencyProperty>();
      list.AddRange(EnumerateDependencyProperties(element));
      list.AddRange(GetAttachedProperties(element));

      if (!IsValidBindingElement(element)) return;

      foreach (var prop in list)
      {
        var bindingbase = BindingOperations.GetBindingBase(element, prop);

        if (IsValidBinding(bindingbase))
          bindingList.Add(new BindingContext()
          {
            Binding = bindingbase,
            Element = element
          });
      }
    }

    private static bool IsValidBinding(BindingBase bindingbase)
    {
      if (bindingbase == null) return false;

      // Bindings other than Binding, such as MultiBinding, pass unchecked; a Binding is dropped
      // when its path is missing, blank, or just "(0)", a path that only refers to its first path
      // parameter.
      var binding = bindingbase as Binding;
      if (binding != null)
      {
        if (binding.Path == null) return false;
        if (binding.Path.Path == "(0)") return false;
        if (string.IsNullOrWhiteSpace(binding.Path.Path)) return false;
      }

      return true;
    }

    private static bool IsValidBindingElement(DependencyObject element)
    {
      if (element == null) return false;
      if (element is TextBox) return true;
      if (element is CheckBox) return true;
      if (element is ListBox) return true;
      if (element is ListBoxItem) return true;
      if (element is CheckBox) return true;
      if (element is RadioButton) return true;

      if (ContainsTypeName(element.GetType(), "FastTableView")) return true;
      if (ContainsTypeName(element.GetType(), "LineChartMatrixControl")) return true;
      if (ContainsTypeName(element.GetType(), "ChartItemsControlBase")) return true;
      if (ContainsTypeName(element.GetType(), "ChartControlBase")) return true;

      return false;
    }

    /// <summary>
    /// Matches by simple Name up the base-type chain, ignoring namespace; a class derived from one
    /// named ChartControlBase matches, as does any unrelated type with that same name.
    /// </summary>
    private static bool ContainsTypeName(System.Type type, string name)
    {
      if (type == null || name == null) return false;
      if (type.Name == name) return true;
      return ContainsTypeName(type.BaseType, name);
    }

    public static IEnumerable<DependencyProperty> EnumerateDependencyProperties(DependencyObject obj)
    {
      // Only public fields typed DependencyProperty are taken, inherited statics included via
      // FlattenHierarchy; each is kept only when that property is data bound on obj.
      var fields = obj.GetType()
        .GetFields(BindingFlags.Static |
                   BindingFlags.Public |
                   BindingFlags.FlattenHierarchy | BindingFlags.Instance)
        .Where(f => f.FieldType == typeof(DependencyProperty));

      foreach (var field in fields)
      {
        DependencyProperty prop = (DependencyProperty)field.GetValue(null);
        if (BindingOperations.IsDataBound(obj, prop))
        {
          yield return prop;
        }
      }
    }

    public static List<DependencyProperty> GetAttachedProperties(object element)
    {
      var result = new List<DependencyProperty>();
      // Asks the XAML markup writer which properties are set on the element and keeps the attached
      // ones, such as Grid.Row, which the field scan of the element's own type cannot find.
      var markupObject = System.Windows.Markup.Primitives.MarkupWriter.GetMarkupObjectFor(element);
      if (markupObject != null)
      {
        foreach (var property in markupObject.Properties)
        {
          if (property.IsAttached)
          {
            result.Add(property.DependencyProperty);
          }
        }
      }

      return result;
    }
  }
}
