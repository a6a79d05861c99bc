using System;

namespace Pelbedex.TM1.Button
{
    public static class Button
    {
        /// <summary>A new id for an action button: its key, and the suffix of its shape and macro names.</summary>
        public static string GenerateButtonID()
        {
            return Guid.NewGuid().ToString("N");
        }
    }
}
