/*
 * Reads a property or calls a method by name through reflection. Null results come back as
 * default(T), and other results are cast to T, which throws on a type mismatch.
 */
using System.Reflection;

internal class ReflectionHelper
{
    public static T GetPropertyValue<T>(object obj, string propName)
    {
        BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        object val = obj.GetType().GetProperty(propName, bf).GetValue(obj, null);

        if (val != null)
        {
            return (T)val;
        }

        return default(T);
    }

    public static void InvokeMethod(object obj, string methodName, object[] methodArgs)
    {
        // GetMethod by name alone finds only public methods and throws AmbiguousMatchException if
        // the name is overloaded.
        obj.GetType().GetMethod(methodName).Invoke(obj, methodArgs);
    }

    public static T InvokeMethodResult<T>(object obj, string methodName, object[] methodArgs)
    {
        object val = obj.GetType().GetMethod(methodName).Invoke(obj, methodArgs);

        if (val != null)
        {
            return (T)val;
        }

        return default(T);
    }
}
