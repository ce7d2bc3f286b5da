/*
 * Returns the calling method as Type.Method, or only the method name when no reflected type
 * exists.
 */
using System.Diagnostics;
using System.Reflection;

namespace Callevan.Pos.Bridge.Utility
{
    static class MethodInfo
    {
        public static string GetClassAndMethod()
        {
            var m = new StackTrace().GetFrame(1).GetMethod();
            var c = m.ReflectedType;
            return c != null ? $"{c.Name}.{m.Name}" : m.Name;
        }
    }
}
