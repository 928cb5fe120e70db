/*
 * Argument guards: throw on null with a given name or with a text naming the calling method, and
 * reject a property expression whose reflected type does not fit T.
 */
using System;
using System.Diagnostics;

namespace This.Internal
{
  /// <summary>
  /// Quick verification of non-null-values
  /// </summary>
  public static class Guard
  {
    public static void ThrowArgumentNullException(object argument, string name)
    {
      if (argument == null)
        throw new ArgumentNullException(name);
    }

    public static void ThrowArgumentNullException(this object argument)
    {
      if (argument == null)
      {
        string name = null;
        var stack = new System.Diagnostics.StackTrace();
        // On null, frame 1 is the guard's caller; when that frame is a constructor rather than a
        // MethodInfo, name stays null.
        if (stack.FrameCount > 1)
        {
          StackFrame sf = stack.GetFrame(1);
          if (sf.GetMethod() is System.Reflection.MethodInfo method)
            name = $"Methode '{method.ReflectedType.FullName}.{method.Name}' gets argument with <null> value.";
        }

        throw new ArgumentNullException(name);
      }
    }

    public static void ThrowIfWrongReflectedType<T, P>(System.Linq.Expressions.Expression<Func<T, P>> propertyExpression)
    {
      var type = PropertySupport.ExtractPropertyReflectedType<T, P>(propertyExpression);
      var name = PropertySupport.ExtractPropertyName<T, P>(propertyExpression);
      // Passes when the reflected type is T itself or a base type or interface of T.
      if (type.IsAssignableFrom(typeof(T)) == false)
        throw new ArgumentException($"Property '{name}' must be part of '{typeof(T)}' instead of '{type}'.");
    }
  }
}
