using System;
using System.Linq.Expressions;
using System.Reflection;

namespace This.Internal
{
  /// <summary>
  /// Contains helperfunction to access properties within expressions.
  /// </summary>
  public class PropertySupport
  {
    /// <summary>
    /// Extracts the property name in the form of a string from a given <see cref="Expression{TDelegate}"/>.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The <see cref="Expression.Body"/> property of <paramref name="propertyExpression"/> is not a <see cref="MemberExpression"/>.<br />
    /// The <see cref="Expression.Body"/> property of <paramref name="propertyExpression"/> evaluates a static field.
    /// </exception>
    /// <exception cref="ArgumentNullException"><paramref name="propertyExpression"/> is <see langword="null"/>.</exception>
    public static string ExtractPropertyName<T>(Expression<Func<T>> propertyExpression)
    {
      // All three extractors run the same checks, in this order: null, member access, property,
      // non-static getter.
      if (propertyExpression == null)
        throw new ArgumentNullException("propertyExpression");

      var memberExpression = propertyExpression.Body as MemberExpression;
      if (memberExpression == null)
        throw new ArgumentException("PropertySupport_NotMemberAccessExpression_Exception", "propertyExpression");

      var property = memberExpression.Member as PropertyInfo;
      if (property == null)
        throw new ArgumentException("PropertySupport_ExpressionNotProperty_Exception", "propertyExpression");

      // Passing true also finds a non-public getter. A property with only a setter has no getter,
      // so getMethod is null and the next line throws.
      var getMethod = property.GetGetMethod(true);
      if (getMethod.IsStatic)
        throw new ArgumentException("PropertySupport_StaticExpression_Exception", "propertyExpression");

      return memberExpression.Member.Name;
    }

    /// <summary>
    /// Extracts the property name in the form of a string from a given <see cref="Expression{TDelegate}"/>.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The <see cref="Expression.Body"/> property of <paramref name="propertyExpression"/> is not a <see cref="MemberExpression"/>.<br />
    /// The <see cref="Expression.Body"/> property of <paramref name="propertyExpression"/> evaluates a static field.
    /// </exception>
    /// <exception cref="ArgumentNullException"><paramref name="propertyExpression"/> is <see langword="null"/>.</exception>
    public static string ExtractPropertyName<T, R>(Expression<Func<T, R>> propertyExpression)
    {
      if (propertyExpression == null)
        throw new ArgumentNullException("propertyExpression");

      var memberExpression = propertyExpression.Body as MemberExpression;
      if (memberExpression == null)
        throw new ArgumentException("PropertySupport_NotMemberAccessExpression_Exception", "propertyExpression");

      var property = memberExpression.Member as PropertyInfo;
      if (property == null)
        throw new ArgumentException("PropertySupport_ExpressionNotProperty_Exception", "propertyExpression");

      var getMethod = property.GetGetMethod(true);
      if (getMethod.IsStatic)
        throw new ArgumentException("PropertySupport_StaticExpression_Exception", "propertyExpression");

      return memberExpression.Member.Name;
    }

    /// <summary>
    /// Extracts the reflected type of the property from a given <see cref="Expression{TDelegate}"/>.
    /// </summary>
    /// <exception cref="ArgumentException">
    /// The <see cref="Expression.Body"/> property of <paramref name="propertyExpression"/> is not a <see cref="MemberExpression"/>.<br />
    /// The <see cref="Expression.Body"/> property of <paramref name="propertyExpression"/> evaluates a static field.
    /// </exception>
    /// <exception cref="ArgumentNullException"><paramref name="propertyExpression"/> is <see langword="null"/>.</exception>
    public static Type ExtractPropertyReflectedType<T, R>(Expression<Func<T, R>> propertyExpression)
    {
      if (propertyExpression == null)
        throw new ArgumentNullException("propertyExpression");

      var memberExpression = propertyExpression.Body as MemberExpression;
      if (memberExpression == null)
        throw new ArgumentException("PropertySupport_NotMemberAccessExpression_Exception", "propertyExpression");

      var property = memberExpression.Member as PropertyInfo;
      if (property == null)
        throw new ArgumentException("PropertySupport_ExpressionNotProperty_Exception", "propertyExpression");

      var getMethod = property.GetGetMethod(true);
      if (getMethod.IsStatic)
        throw new ArgumentException("PropertySupport_StaticExpression_Exception", "propertyExpression");

      // ReflectedType is the type the member was obtained through, which can differ from
      // DeclaringType.
      return property.ReflectedType;
    }
  }
}
