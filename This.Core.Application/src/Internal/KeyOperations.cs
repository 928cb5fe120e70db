/*
 * Compares keys with Equals; any null key, even two nulls, compares unequal.
 */
using System;

namespace This.Internal
{
  public static class KeyOperations
  {
    public static bool IsKeyEqual(object key1, object key2)
    {
      if (key1 == null || key2 == null) return false;
      return key1.Equals(key2);
    }
  }
}
