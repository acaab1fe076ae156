using System;
using System.Reflection;

namespace CardReader.Tests
{
    /// <summary>
    /// Reaches the steps that a gated public method calls, and the fields they leave their results
    /// in: members by name, protected and private ones too, on the object's type or a base type.
    /// </summary>
    internal static class Steps
    {
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly;

        public static object Step(object target, string name, params object[] arguments)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(name, Members, null, Array.ConvertAll(arguments, a => a.GetType()), null);
                if (method != null)
                {
                    return method.Invoke(target, arguments);
                }
            }
            throw new MissingMethodException(name);
        }

        public static object Field(object target, string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, Members);
                if (field != null)
                {
                    return field.GetValue(target);
                }
            }
            throw new MissingFieldException(name);
        }
    }
}
