// Stand-in for the Java.Lang interop types of Xamarin.Android (objects, boxed booleans, reflection, runtime).
using System;
using System.Reflection;
using Android.Testing;

namespace Java.Lang
{
    public class Object
    {
        public static explicit operator bool(Object value)
        {
            return ((Boolean)value).Value;
        }
    }

    public sealed class Boolean : Object
    {
        internal readonly bool Value;

        public Boolean(bool value)
        {
            Value = value;
        }
    }

    public sealed class Class : Object
    {
        private readonly Type _type;

        private Class(Type type)
        {
            _type = type;
        }

        public static Class FromType(Type type)
        {
            return new Class(type);
        }

        /// <summary>
        /// Finds the method by its Java name, hidden ones too; throws as Java does when there is none.
        /// </summary>
        public Reflect.Method GetMethod(string name, params Class[] parameterTypes)
        {
            foreach (MethodInfo method in _type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                // Unlike Java, the name is compared without regard to case and only the count of
                // parameters is checked, not their types; Java's lookup would throw
                // NoSuchMethodException rather than MissingMethodException.
                if (string.Equals(method.Name, name, StringComparison.OrdinalIgnoreCase) && method.GetParameters().Length == parameterTypes.Length)
                {
                    return new Reflect.Method(method);
                }
            }
            throw new MissingMethodException(_type.Name, name);
        }
    }

    public sealed class Runtime : Object
    {
        public static Runtime GetRuntime()
        {
            return new Runtime();
        }

        public void Exit(int status)
        {
            Phone.EndProcess("exit(" + status + ")");
        }
    }
}

namespace Java.Lang.Reflect
{
    public sealed class Method : Java.Lang.Object
    {
        private readonly MethodInfo _method;

        internal Method(MethodInfo method)
        {
            _method = method;
        }

        public Java.Lang.Object Invoke(Java.Lang.Object obj, params Java.Lang.Object[] args)
        {
            object result = _method.Invoke(obj, args);
            return result is bool b ? new Java.Lang.Boolean(b) : (Java.Lang.Object)result;
        }
    }
}
