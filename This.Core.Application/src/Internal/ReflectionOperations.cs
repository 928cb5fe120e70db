/*
 * Collects types from loaded assemblies, skipping dynamic assemblies and those whose full name
 * starts with "cef" in any letter case. Public overloads return only exported types; private ones
 * can return all types, which the DEBUG-only check uses to warn about attributed types that are
 * not public. A failing assembly is logged and contributes nothing rather than aborting the scan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using This.Logging;

namespace This.Internal
{
  internal static class ReflectionOperations
  {
    /// <summary>
    /// Calls to this method are compiled away unless the calling code defines DEBUG. Types carrying
    /// attribute T, inherited attributes included, are gathered twice, once exported and once all;
    /// a count difference means some attributed types are not public, and each is logged as a
    /// warning.
    /// </summary>
    [Conditional("DEBUG")]
    internal static void CheckExportedTypes<T>(ILoggerFacade logger, IEnumerable<Assembly> assemblies)
    {
      var exportedTypes = new HashSet<Type>
          (from t in GetTypes(logger, assemblies)
                let attributes = t.GetCustomAttributes(typeof(T), true)
                where (attributes != null && attributes.Length > 0)
                select t);

      var allTypes = new HashSet<Type>
          (from t in GetTypes(logger, assemblies, false)
                let attributes = t.GetCustomAttributes(typeof(T), true)
                where (attributes != null && attributes.Length > 0)
                select t);

      if (exportedTypes.Count != allTypes.Count)
      {
        var notExportedTypes = allTypes.Where(t => exportedTypes.Contains(t) == false).ToList();
        foreach (var notExportedType in notExportedTypes)
        {
          logger?.Warning($"Type '{notExportedType}' is not public but registered as part of UseCases.");
        }
      }
    }

    public static IEnumerable<System.Type> GetTypes(ILoggerFacade logger, IEnumerable<Assembly> assemblies)
    {
      return GetTypes(logger, assemblies, true);
    }

    private static IEnumerable<System.Type> GetTypes(ILoggerFacade logger, IEnumerable<Assembly> assemblies, bool onlyExported)
    {
      var exportedTypes = new List<Type>();
      if (assemblies == null) return exportedTypes;

      // Filtered here and again in the per-assembly overload; a null result from that overload
      // marks a skipped or failed assembly and is simply left out.
      foreach (var assembly in assemblies.Where(a => a.IsDynamic == false && a.FullName.ToLower().StartsWith("cef") == false))
      {
        var types = GetTypes(logger, assembly, onlyExported);
        if (types != null)
          exportedTypes.AddRange(types);
      }
      return exportedTypes;
    }

    public static IEnumerable<Type> GetTypes(ILoggerFacade logger, Assembly assembly)
    {
      return GetTypes(logger, assembly, true);
    }

    private static IEnumerable<Type> GetTypes(ILoggerFacade logger, Assembly assembly, bool onlyExported)
    {
      if (assembly == null || assembly.IsDynamic || assembly.FullName.ToLower().StartsWith("cef")) return null;

      try
      {
        return onlyExported ? assembly.GetExportedTypes() : assembly.GetTypes();
      }
      catch (ReflectionTypeLoadException ex)
      {
        // After a ReflectionTypeLoadException the types that did load are not used; only the
        // loader exceptions are logged, one entry each.
        logger?.Error(ex, "GetExportedTypes failed.");
        if (ex.LoaderExceptions != null)
        {
          foreach (var loaderException in ex.LoaderExceptions)
          {
            logger?.Error(loaderException, "LoaderExceptions for GetExportedTypes.");
          }
        }
      }
      catch (Exception ex)
      {
        logger?.Error(ex, "GetExportedTypes failed.");
      }
      return null;
    }

    public static IEnumerable<System.Type> GetExportedTypes(IEnumerable<Assembly> assemblies)
    {
      var exportedTypes = new List<Type>();
      // Exceptions from any single assembly are swallowed without logging, and that assembly is
      // skipped.
      foreach (var loadedAssembly in assemblies)
      {
        if (loadedAssembly.IsDynamic) continue;
        if (loadedAssembly.FullName.ToLower().StartsWith("cef")) continue;

        try
        {
          var types = loadedAssembly.GetExportedTypes();
          exportedTypes.AddRange(types);
        }
        catch
        { }
      }
      return exportedTypes;
    }
  }
}
