namespace Pelbedex.TM1.UDF
{
    /// <summary>
    /// The worksheet functions whose cells a paste writes back through, by the text their
    /// formulas start with.
    /// </summary>
    public static class Excel
    {
        public static class DBR
        {
            public static string Name() => "=DBR";
        }

        public static class DBRW
        {
            public static string Name() => "=DBRW";
        }
    }
}
