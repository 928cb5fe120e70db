using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace Program.Tests
{
    /// <summary>
    /// 002 and 004 declare their generic themes with WPF's ThemeInfo, and reading an assembly's
    /// attributes (002's Strings through its ResourceManager, 004's ConfigService) resolves every
    /// attribute's type. WPF's assemblies can't load on Linux, so the tests answer for
    /// PresentationFramework with an assembly holding only that attribute and its enum.
    /// </summary>
    internal static class WpfThemeInfo
    {
        // One assembly for every request, also when tests running in parallel ask at once.
        private static readonly Lazy<Assembly> Framework = new Lazy<Assembly>(Build);

        [ModuleInitializer]
        internal static void Register()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                new AssemblyName(args.Name).Name == "PresentationFramework" ? Framework.Value : null;
        }

        private static Assembly Build()
        {
            var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("PresentationFramework") { Version = new Version(10, 0, 0, 0) }, AssemblyBuilderAccess.Run);
            var module = assembly.DefineDynamicModule("PresentationFramework");
            var location = module.DefineEnum("System.Windows.ResourceDictionaryLocation", TypeAttributes.Public, typeof(int));
            var locationType = location.CreateType();
            var attribute = module.DefineType("System.Windows.ThemeInfoAttribute", TypeAttributes.Public | TypeAttributes.Sealed, typeof(Attribute));
            var constructor = attribute.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { locationType, locationType });
            var il = constructor.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(Attribute).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes));
            il.Emit(OpCodes.Ret);
            attribute.CreateType();
            return assembly;
        }
    }
}
