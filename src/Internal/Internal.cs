/*
 * Declares a four-value choice enum and an action delegate whose fourth argument is passed by
 * reference.
 */
namespace Internal
{
    internal enum Choice
    {
        First,
        Second,
        Third,
        Fourth
    }

    internal delegate void RefAction<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, ref T4 arg4);
}
