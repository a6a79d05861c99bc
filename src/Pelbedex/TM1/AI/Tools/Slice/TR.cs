// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.TR; the resource is not in this repository, so each member returns null.

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class TR
    {
        static readonly Localization.ResourceText resources = new Localization.ResourceText("Pelbedex.TM1.AI.Tools.Slice.TR");

        static string Read(string name) => resources.Read(name);

        public static string prot_pei => Read(nameof(prot_pei));
        public static string prot_neu => Read(nameof(prot_neu));
        public static string prot_lep => Read(nameof(prot_lep));
        public static string prot_yai => Read(nameof(prot_yai));
        public static string prot_wbe => Read(nameof(prot_wbe));
        public static string prot_hln => Read(nameof(prot_hln));
        public static string prot_uqg => Read(nameof(prot_uqg));
        public static string prot_prx => Read(nameof(prot_prx));
        public static string prot_vax => Read(nameof(prot_vax));
        public static string prot_why => Read(nameof(prot_why));
        public static string prot_xxd => Read(nameof(prot_xxd));
        public static string prot_vcs => Read(nameof(prot_vcs));
        public static string prot_eiu => Read(nameof(prot_eiu));
        public static string prot_lph => Read(nameof(prot_lph));
        public static string prot_nxy => Read(nameof(prot_nxy));
        public static string prot_jkj => Read(nameof(prot_jkj));
        public static string prot_dly => Read(nameof(prot_dly));
        public static string prot_fxw => Read(nameof(prot_fxw));
        public static string prot_boi => Read(nameof(prot_boi));
        public static string prot_cmt => Read(nameof(prot_cmt));
        public static string prot_olm => Read(nameof(prot_olm));
        public static string prot_apm => Read(nameof(prot_apm));
        public static string prot_nec => Read(nameof(prot_nec));
        public static string prot_xnv => Read(nameof(prot_xnv));
        public static string prot_toy => Read(nameof(prot_toy));
        public static string prot_zwb => Read(nameof(prot_zwb));
        public static string prot_bnc => Read(nameof(prot_bnc));
        public static string prot_wub => Read(nameof(prot_wub));
    }
}
