/*
 * Finds properties and fields by name, including private ones declared on base types, and reads
 * their values through reflection.
 */
using System.Reflection;

namespace BelsaTra.Utils
{
    public class ReflectionHelper
    {
        /// <summary>
        /// The name must exist somewhere in the type chain; otherwise GetProperty returns null and
        /// the GetValue call throws NullReferenceException.
        /// </summary>
        public static object GetPropertyValue(object obj, string name)
        {
            var prop = GetProperty(obj, name);
            return prop.GetValue(obj);
        }

        public static PropertyInfo GetProperty(object obj, string name)
        {
            // Walks up through BaseType because private members of a base class are not returned
            // when looking them up on a derived type; the most derived match wins.
            for (var t = obj.GetType(); t != null; t = t.BaseType)
            {
                var pi = t.GetProperty(name, BINDING_FLAGS_ALL);
                if (pi != null)
                    return pi;
            }

            return null;
        }

        public static object GetFieldValue(object obj, string name)
        {
            var field = GetField(obj, name);
            return field.GetValue(obj);
        }

        public static FieldInfo GetField(object obj, string name)
        {
            for (var t = obj.GetType(); t != null; t = t.BaseType)
            {
                var fi = t.GetField(name, BINDING_FLAGS_ALL);
                if (fi != null)
                    return fi;
            }

            return null;
        }
        private static readonly System.Reflection.BindingFlags BINDING_FLAGS_ALL =
                                    System.Reflection.BindingFlags.Public |
                                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static |
                                    System.Reflection.BindingFlags.NonPublic |
                                    System.Reflection.BindingFlags.FlattenHierarchy;
    }
}
