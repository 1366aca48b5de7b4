/*
 * Supplies WPF assemblies that are built in memory at run time whenever the default load context
 * cannot find them. Install hooks Resolve onto Default.Resolving, and Resolve caches one assembly
 * per simple name under a lock. Make emits the types with PersistedAssemblyBuilder, saves the
 * image to a stream and loads it into the private Context. Context sends its own lookups back
 * through Resolve, so the generated PresentationCore gets the generated WindowsBase, which Make
 * builds first by calling Resolve again. Any other name gives null and is cached as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Loader;

namespace GalroLin.Tests
{
    /// <summary>
    /// The tests' host has no WPF. The matching rows (SimsMatchingPerson) hold a GridLength and a
    /// brush, the summary charts a Brush, and the processes colour their loading messages with
    /// frozen brushes, so when the host asks for PresentationFramework, PresentationCore or
    /// WindowsBase this gives it small assemblies made here with just those types (GridLength and
    /// its constructor, GridUnitType, Brush, SolidColorBrush, Color, ColorConverter.ConvertFromString,
    /// Freezable.Freeze), doing nothing. No test reads them.
    /// </summary>
    public static class WpfTypes
    {
        public static void Install()
        {
            // Removing before adding keeps repeated Install calls from subscribing Resolve twice,
            // since removing a handler that is absent does nothing.
            AssemblyLoadContext.Default.Resolving -= Resolve;
            AssemblyLoadContext.Default.Resolving += Resolve;
        }

        /// <summary>
        /// Keyed by simple name only, so every later request gets the assembly made with the first
        /// request's version; a null entry remembers a name this class does not supply.
        /// </summary>
        private static readonly Dictionary<string, Assembly> Made = new Dictionary<string, Assembly>();

        /// <summary>
        /// The runtime has a WindowsBase of its own, so the assemblies made here live apart and
        /// refer to each other through this context.
        /// </summary>
        private sealed class Context : AssemblyLoadContext
        {
            /// <summary>
            /// One shared context, so the generated assemblies resolve each other's types.
            /// </summary>
            public static readonly Context Instance = new Context();

            /// <summary>
            /// For names Resolve does not supply it returns null, which makes this context fall
            /// back to the default one, and that is how references to the core library are found.
            /// </summary>
            protected override Assembly Load(AssemblyName name) => Resolve(this, name);
        }

        private static Assembly Resolve(AssemblyLoadContext context, AssemblyName name)
        {
            // The lock also covers Make, so a name is never built twice. C# locks are reentrant,
            // and the nested WindowsBase request from PresentationCore relies on that.
            lock (Made)
            {
                if (!Made.TryGetValue(name.Name, out var made))
                {
                    made = Make(context, name);
                    Made[name.Name] = made;
                }

                return made;
            }
        }

        private static Assembly Make(AssemblyLoadContext context, AssemblyName name)
        {
            // Keeps the requested name and version so the result satisfies the reference that
            // asked for it; the core library is the one object comes from.
            var assembly = new PersistedAssemblyBuilder(new AssemblyName(name.Name) { Version = name.Version }, typeof(object).Assembly);
            var module = assembly.DefineDynamicModule(name.Name);
            switch (name.Name)
            {
                case "WindowsBase":
                    var freezable = module.DefineType("System.Windows.Freezable", TypeAttributes.Public);
                    freezable.DefineDefaultConstructor(MethodAttributes.Public);
                    Return(freezable.DefineMethod("Freeze", MethodAttributes.Public, typeof(void), Type.EmptyTypes));
                    freezable.CreateType();
                    break;
                case "PresentationCore":
                    // A struct with one private int, enough for it to exist as a parameter and
                    // return type.
                    var color = module.DefineType("System.Windows.Media.Color", TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.SequentialLayout, typeof(ValueType));
                    color.DefineField("_value", typeof(int), FieldAttributes.Private);
                    var colorType = color.CreateType();
                    var converter = module.DefineType("System.Windows.Media.ColorConverter", TypeAttributes.Public);
                    // ConvertFromString ignores its string and returns a boxed, zero-initialised
                    // Color read from an unset local.
                    var convert = converter.DefineMethod("ConvertFromString", MethodAttributes.Public | MethodAttributes.Static, typeof(object), new[] { typeof(string) }).GetILGenerator();
                    var value = convert.DeclareLocal(colorType);
                    convert.Emit(OpCodes.Ldloc, value);
                    convert.Emit(OpCodes.Box, colorType);
                    convert.Emit(OpCodes.Ret);
                    converter.CreateType();
                    // Brush derives from the generated Freezable, so WindowsBase is resolved, and
                    // built if needed, before the brush types are defined.
                    var freezableType = Resolve(context, new AssemblyName("WindowsBase") { Version = name.Version }).GetType("System.Windows.Freezable");
                    var baseBrush = module.DefineType("System.Windows.Media.Brush", TypeAttributes.Public | TypeAttributes.Abstract, freezableType);
                    // A protected default constructor that SolidColorBrush's constructor chains
                    // to.
                    var baseConstructor = baseBrush.DefineDefaultConstructor(MethodAttributes.Family);
                    baseBrush.CreateType();
                    var brush = module.DefineType("System.Windows.Media.SolidColorBrush", TypeAttributes.Public, baseBrush);
                    // The Color argument is accepted and dropped, because the constructor only
                    // calls the base constructor.
                    var constructor = brush.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { colorType }).GetILGenerator();
                    constructor.Emit(OpCodes.Ldarg_0);
                    constructor.Emit(OpCodes.Call, baseConstructor);
                    constructor.Emit(OpCodes.Ret);
                    brush.CreateType();
                    break;
                case "PresentationFramework":
                    // GridUnitType is defined with no named values, only an int underlying type.
                    var unit = module.DefineEnum("System.Windows.GridUnitType", TypeAttributes.Public, typeof(int)).CreateType();
                    var gridLength = module.DefineType("System.Windows.GridLength", TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.SequentialLayout, typeof(ValueType));
                    gridLength.DefineField("_value", typeof(double), FieldAttributes.Private);
                    gridLength.DefineField("_unitType", unit, FieldAttributes.Private);
                    // The (double, GridUnitType) constructor stores nothing and returns at once.
                    gridLength.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, new[] { typeof(double), unit }).GetILGenerator().Emit(OpCodes.Ret);
                    gridLength.CreateType();
                    break;
                default:
                    // Null tells the Resolving event that this name was not found here.
                    return null;
            }

            // PersistedAssemblyBuilder yields a saved image rather than a runnable assembly, so
            // the image is written to memory and rewound before LoadFromStream reads it.
            var image = new MemoryStream();
            assembly.Save(image);
            image.Position = 0;
            return Context.Instance.LoadFromStream(image);
        }

        /// <summary>
        /// Gives a method a body that only returns.
        /// </summary>
        private static void Return(MethodBuilder method) => method.GetILGenerator().Emit(OpCodes.Ret);
    }
}
