// Stand-in for the support engine's utilities: JSON text for objects, and calls by reflection
// into assemblies that are loaded by name (beside the exe) or from a file path.
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace HP.SupportAssistant.Engine.Utils
{
    public static class SerializeUtil
    {
        public static string Serialize<T>(T value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }

        public static T Deserialize<T>(string json)
        {
            return new JavaScriptSerializer().Deserialize<T>(json);
        }
    }

    public static class DynamicInvoke
    {
        /// <summary>
        /// Reads a property, or with isMethod calls a method, of the instance or, when it is null,
        /// of the type itself.
        /// </summary>
        public static object Invoke(string assembly, string type, string member, object[] args, object instance, bool isMethod, bool nonPublic)
        {
            Type target = LoadType(assembly, type);
            BindingFlags flags = BindingFlags.Public | (instance == null ? BindingFlags.Static : BindingFlags.Instance);
            if (nonPublic)
                flags |= BindingFlags.NonPublic;
            if (isMethod)
                return target.GetMethod(member, flags).Invoke(instance, args);
            return target.GetProperty(member, flags).GetValue(instance, args);
        }

        /// <summary>
        /// Makes an instance with these constructor arguments; the callers pass no member.
        /// </summary>
        public static object Invoke(string assembly, string type, string member, params object[] args)
        {
            return Activator.CreateInstance(LoadType(assembly, type), args);
        }

        /// <summary>
        /// Without a member, makes an instance (taking the value as its one constructor argument);
        /// otherwise sets the property of that name to the value, or calls the method of that name
        /// with it, on the thread pool when isAsync.
        /// </summary>
        public static object Invoke(string assembly, string type, string member, object value, object instance, bool isAsync)
        {
            Type target = LoadType(assembly, type);
            if (member == null)
                return value == null ? Activator.CreateInstance(target) : Activator.CreateInstance(target, value);
            PropertyInfo property = target.GetProperty(member);
            if (property != null)
            {
                property.SetValue(instance, value);
                return null;
            }
            MethodInfo method = target.GetMethod(member);
            if (!isAsync)
                return method.Invoke(instance, new[] { value });
            Task.Run(() => method.Invoke(instance, new[] { value }));
            return null;
        }

        private static Type LoadType(string assembly, string type)
        {
            Assembly loaded = assembly.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? Assembly.LoadFrom(assembly) : Assembly.Load(assembly);
            return loaded.GetType(type, true);
        }
    }
}
