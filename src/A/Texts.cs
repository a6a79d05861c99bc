namespace A
{
    /// <summary>
    /// Static text values are fetched once, when the class is first used.
    /// </summary>
    internal static class Texts
    {
        public static string Text01 = abo.aic.jr();
        public static string Text02 = abo.aic.jS();
        public static string Text03 = abo.aic.js();
        public static string Text04 = abo.aic.jT();
        public static string Text05 = abo.aic.jt();
        public static string Text06 = abo.aic.jU();
        public static string Text07 = abo.aic.ju();
        public static string Text08 = abo.aic.jV();
        public static string Text09 = abo.aic.jv();
        public static string Text10 = abo.aic.jW();
        /// <summary>
        /// Text11, Text12 and Text13 come from the same call and so hold equal values.
        /// </summary>
        public static string Text11 = abo.aic.Bi();
        public static string Text12 = abo.aic.Bi();
        public static string Text13 = abo.aic.Bi();
        public static string Text14 = abo.aic.jw();
        public static string Text15 = abo.aic.jX();
        public static string Text16 = abo.aic.jx();
        public static string Text17 = abo.aic.jY();
        public static string Text18 = abo.aic.jy();
        public static string Text19 = abo.aic.jZ();
        public static string Text20 = abo.aic.jz();
        public static string Text21 = abo.aic.KA();
        public static string Text22 = abo.aic.Ka();
        public static string Text23 = abo.aic.KB();
        public static string Text24 = abo.aic.Kb();
        public static string Text25 = abo.aic.KC();
        public static string Text26 = abo.aic.Kc();
        public static string Text27 = abo.aic.KD();
        public static string Text28 = abo.aic.jA();
        public static string Text29 = abo.aic.Bt();
        public static string Text30 = abo.aic.he();
        public static string Text31 = abo.aic.hE();
        public static string Text32 = abo.aic.hD();
        public static string Text33 = abo.aic.hP();
        public static string Text34 = abo.aic.hd();
        public static string Text35 = abo.aic.Kd();
        public static string Text36 = abo.aic.KE();
        public static string Text37 = abo.aic.Ke();
        public static string Text38 = abo.aic.KF();
        public static string Text39 = abo.aic.Kf();
        public static string Text40 = abo.aic.KG();
        public static string Text41 = abo.aic.Kg();
        public static string Text42 = abo.aic.KH();

        /// <summary>
        /// The numeric values are what the integer converter compares against its parameter.
        /// </summary>
        public enum PrimaryMode : int
        {
            First = 0,
            Second = 1,
        }

        /// <summary>
        /// SecondaryMode continues the numbering at 2, so its values never overlap with
        /// PrimaryMode's 0 and 1.
        /// </summary>
        public enum SecondaryMode : int
        {
            Third = 2,
            Fourth = 3,
        }
    }
}
