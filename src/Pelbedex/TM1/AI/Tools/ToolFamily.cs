/*
 * Runs one tool family's registration for an executor's constructor: a family that stops (a tool
 * name or schema that is a hidden text) is logged and the executor goes on with the next family.
 */
using System;

namespace Pelbedex.TM1.AI.Tools
{
    internal static class ToolFamily
    {
        internal static void Register<T>(T executor, Action<T> register)
        {
            try { register(executor); }
            catch (Exception ex) { AddIn.Error(ex, "Tool family {0} did not register", register.Method.DeclaringType.Name); }
        }
    }
}
