using System;
using System.Collections.Generic;
using System.Reflection;
using Humanizer;

namespace Common.Extensions
{
    public static class ObjectExtensions
    {
        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// A deep copy: the object, the lists it holds and the objects in them are copied, so
        /// changing the copy leaves the original as it was. Objects met twice are copied once.
        /// Event subscribers are not copied, and WPF objects such as brushes and images are
        /// shared rather than copied.
        /// </summary>
        public static T Clone<T>(this T source)
        {
            return (T)DeepCopy(source, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
        }

        private static object DeepCopy(object source, Dictionary<object, object> copies)
        {
            if (source == null)
            {
                return null;
            }

            Type type = source.GetType();
            if (type.IsPrimitive || type.IsEnum || source is string || source is decimal || source is DateTime || source is Type || IsDispatcherObject(type) || source is Pointer)
            {
                return source;
            }

            if (source is Delegate)
            {
                return null;
            }

            if (copies.TryGetValue(source, out object copy))
            {
                return copy;
            }

            if (source is Array array)
            {
                var arrayCopy = (Array)array.Clone();
                copies[source] = arrayCopy;
                if (!type.GetElementType()!.IsPrimitive && array.Rank == 1)
                {
                    for (int i = 0; i < array.Length; i++)
                    {
                        arrayCopy.SetValue(DeepCopy(array.GetValue(i), copies), i);
                    }
                }

                return arrayCopy;
            }

            copy = MemberwiseCloneMethod.Invoke(source, null);
            copies[source] = copy;
            for (Type t = type; t != null; t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.FieldType.IsPrimitive)
                    {
                        field.SetValue(copy, DeepCopy(field.GetValue(source), copies));
                    }
                }
            }

            return copy;
        }

        /// <summary>
        /// Found by name, so that a process without WPF (the tests) never loads WindowsBase.
        /// </summary>
        private static bool IsDispatcherObject(Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                if (t.FullName == "System.Windows.Threading.DispatcherObject")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Zero for no value.
        /// </summary>
        public static int ToInt(this int? value) => value ?? 0;

        /// <summary>
        /// False for no value.
        /// </summary>
        public static bool ToBoolean(this bool? value) => value ?? false;

        /// <summary>
        /// "Yes" or "No".
        /// </summary>
        public static string ToYesNo(this bool value) => value ? "Yes" : "No";

        /// <summary>
        /// A byte count in readable units, as "7.82 GB".
        /// </summary>
        public static string ToHumanizedMemory(this ulong bytes) => ((long)bytes).Bytes().Humanize("0.##");
    }
}
