// The string table of aic and the accessors its callers use; the table's data is not in this repository, so ejs decodes nothing and each returns null.
namespace abo
{
    internal partial class aic
    {
        private static readonly string[] ejr = new string[0x0c61];

        private static string ejs(int index, int offset, int length)
        {
            return null;
        }

        public static string @do()
        {
            return ejr[0x0b48] ?? ejs(0x0b48, 0, 0);
        }

        public static string Bi()
        {
            return ejr[0x0b49] ?? ejs(0x0b49, 0, 0);
        }

        public static string Bk()
        {
            return ejr[0x0b4a] ?? ejs(0x0b4a, 0, 0);
        }

        public static string Bt()
        {
            return ejr[0x0b4b] ?? ejs(0x0b4b, 0, 0);
        }

        public static string CP()
        {
            return ejr[0x0b4c] ?? ejs(0x0b4c, 0, 0);
        }

        public static string CV()
        {
            return ejr[0x0b4d] ?? ejs(0x0b4d, 0, 0);
        }

        public static string DN()
        {
            return ejr[0x0b4e] ?? ejs(0x0b4e, 0, 0);
        }

        public static string DV()
        {
            return ejr[0x0b4f] ?? ejs(0x0b4f, 0, 0);
        }

        public static string Dz()
        {
            return ejr[0x0b50] ?? ejs(0x0b50, 0, 0);
        }

        public static string FN()
        {
            return ejr[0x0b51] ?? ejs(0x0b51, 0, 0);
        }

        public static string Fp()
        {
            return ejr[0x0b52] ?? ejs(0x0b52, 0, 0);
        }

        public static string Fr()
        {
            return ejr[0x0b53] ?? ejs(0x0b53, 0, 0);
        }

        public static string Gs()
        {
            return ejr[0x0b54] ?? ejs(0x0b54, 0, 0);
        }

        public static string Hg()
        {
            return ejr[0x0b55] ?? ejs(0x0b55, 0, 0);
        }

        public static string Ih()
        {
            return ejr[0x0b56] ?? ejs(0x0b56, 0, 0);
        }

        public static string JR()
        {
            return ejr[0x0b57] ?? ejs(0x0b57, 0, 0);
        }

        public static string Jr()
        {
            return ejr[0x0b58] ?? ejs(0x0b58, 0, 0);
        }

        public static string KA()
        {
            return ejr[0x0b59] ?? ejs(0x0b59, 0, 0);
        }

        public static string KB()
        {
            return ejr[0x0b5a] ?? ejs(0x0b5a, 0, 0);
        }

        public static string KC()
        {
            return ejr[0x0b5b] ?? ejs(0x0b5b, 0, 0);
        }

        public static string KD()
        {
            return ejr[0x0b5c] ?? ejs(0x0b5c, 0, 0);
        }

        public static string KE()
        {
            return ejr[0x0b5d] ?? ejs(0x0b5d, 0, 0);
        }

        public static string KF()
        {
            return ejr[0x0b5e] ?? ejs(0x0b5e, 0, 0);
        }

        public static string KG()
        {
            return ejr[0x0b5f] ?? ejs(0x0b5f, 0, 0);
        }

        public static string KH()
        {
            return ejr[0x0b60] ?? ejs(0x0b60, 0, 0);
        }

        public static string KI()
        {
            return ejr[0x0b61] ?? ejs(0x0b61, 0, 0);
        }

        public static string KJ()
        {
            return ejr[0x0b62] ?? ejs(0x0b62, 0, 0);
        }

        public static string KK()
        {
            return ejr[0x0b63] ?? ejs(0x0b63, 0, 0);
        }

        public static string KL()
        {
            return ejr[0x0b64] ?? ejs(0x0b64, 0, 0);
        }

        public static string KM()
        {
            return ejr[0x0b65] ?? ejs(0x0b65, 0, 0);
        }

        public static string KN()
        {
            return ejr[0x0b66] ?? ejs(0x0b66, 0, 0);
        }

        public static string KO()
        {
            return ejr[0x0b67] ?? ejs(0x0b67, 0, 0);
        }

        public static string Ka()
        {
            return ejr[0x0b68] ?? ejs(0x0b68, 0, 0);
        }

        public static string Kb()
        {
            return ejr[0x0b69] ?? ejs(0x0b69, 0, 0);
        }

        public static string Kc()
        {
            return ejr[0x0b6a] ?? ejs(0x0b6a, 0, 0);
        }

        public static string Kd()
        {
            return ejr[0x0b6b] ?? ejs(0x0b6b, 0, 0);
        }

        public static string Ke()
        {
            return ejr[0x0b6c] ?? ejs(0x0b6c, 0, 0);
        }

        public static string Kf()
        {
            return ejr[0x0b6d] ?? ejs(0x0b6d, 0, 0);
        }

        public static string Kg()
        {
            return ejr[0x0b6e] ?? ejs(0x0b6e, 0, 0);
        }

        public static string Kh()
        {
            return ejr[0x0b6f] ?? ejs(0x0b6f, 0, 0);
        }

        public static string Ki()
        {
            return ejr[0x0b70] ?? ejs(0x0b70, 0, 0);
        }

        public static string Kj()
        {
            return ejr[0x0b71] ?? ejs(0x0b71, 0, 0);
        }

        public static string Kk()
        {
            return ejr[0x0b72] ?? ejs(0x0b72, 0, 0);
        }

        public static string Kl()
        {
            return ejr[0x0b73] ?? ejs(0x0b73, 0, 0);
        }

        public static string Km()
        {
            return ejr[0x0b74] ?? ejs(0x0b74, 0, 0);
        }

        public static string Kn()
        {
            return ejr[0x0b75] ?? ejs(0x0b75, 0, 0);
        }

        public static string Kz()
        {
            return ejr[0x0b76] ?? ejs(0x0b76, 0, 0);
        }

        public static string ME()
        {
            return ejr[0x0b77] ?? ejs(0x0b77, 0, 0);
        }

        public static string MF()
        {
            return ejr[0x0b78] ?? ejs(0x0b78, 0, 0);
        }

        public static string ML()
        {
            return ejr[0x0b79] ?? ejs(0x0b79, 0, 0);
        }

        public static string MM()
        {
            return ejr[0x0b7a] ?? ejs(0x0b7a, 0, 0);
        }

        public static string MN()
        {
            return ejr[0x0b7b] ?? ejs(0x0b7b, 0, 0);
        }

        public static string MO()
        {
            return ejr[0x0b7c] ?? ejs(0x0b7c, 0, 0);
        }

        public static string MP()
        {
            return ejr[0x0b7d] ?? ejs(0x0b7d, 0, 0);
        }

        public static string MQ()
        {
            return ejr[0x0b7e] ?? ejs(0x0b7e, 0, 0);
        }

        public static string Md()
        {
            return ejr[0x0b7f] ?? ejs(0x0b7f, 0, 0);
        }

        public static string Mj()
        {
            return ejr[0x0b80] ?? ejs(0x0b80, 0, 0);
        }

        public static string Ml()
        {
            return ejr[0x0b81] ?? ejs(0x0b81, 0, 0);
        }

        public static string Mm()
        {
            return ejr[0x0b82] ?? ejs(0x0b82, 0, 0);
        }

        public static string Mn()
        {
            return ejr[0x0b83] ?? ejs(0x0b83, 0, 0);
        }

        public static string Mo()
        {
            return ejr[0x0b84] ?? ejs(0x0b84, 0, 0);
        }

        public static string Mp()
        {
            return ejr[0x0b85] ?? ejs(0x0b85, 0, 0);
        }

        public static string Mq()
        {
            return ejr[0x0b86] ?? ejs(0x0b86, 0, 0);
        }

        public static string NB()
        {
            return ejr[0x0b87] ?? ejs(0x0b87, 0, 0);
        }

        public static string OP()
        {
            return ejr[0x0b88] ?? ejs(0x0b88, 0, 0);
        }

        public static string OV()
        {
            return ejr[0x0b89] ?? ejs(0x0b89, 0, 0);
        }

        public static string OX()
        {
            return ejr[0x0b8a] ?? ejs(0x0b8a, 0, 0);
        }

        public static string Ov()
        {
            return ejr[0x0b8b] ?? ejs(0x0b8b, 0, 0);
        }

        public static string Ox()
        {
            return ejr[0x0b8c] ?? ejs(0x0b8c, 0, 0);
        }

        public static string PB()
        {
            return ejr[0x0b8d] ?? ejs(0x0b8d, 0, 0);
        }

        public static string PC()
        {
            return ejr[0x0b8e] ?? ejs(0x0b8e, 0, 0);
        }

        public static string PD()
        {
            return ejr[0x0b8f] ?? ejs(0x0b8f, 0, 0);
        }

        public static string PE()
        {
            return ejr[0x0b90] ?? ejs(0x0b90, 0, 0);
        }

        public static string PF()
        {
            return ejr[0x0b91] ?? ejs(0x0b91, 0, 0);
        }

        public static string PG()
        {
            return ejr[0x0b92] ?? ejs(0x0b92, 0, 0);
        }

        public static string PH()
        {
            return ejr[0x0b93] ?? ejs(0x0b93, 0, 0);
        }

        public static string PI()
        {
            return ejr[0x0b94] ?? ejs(0x0b94, 0, 0);
        }

        public static string PJ()
        {
            return ejr[0x0b95] ?? ejs(0x0b95, 0, 0);
        }

        public static string PK()
        {
            return ejr[0x0b96] ?? ejs(0x0b96, 0, 0);
        }

        public static string PL()
        {
            return ejr[0x0b97] ?? ejs(0x0b97, 0, 0);
        }

        public static string PM()
        {
            return ejr[0x0b98] ?? ejs(0x0b98, 0, 0);
        }

        public static string PN()
        {
            return ejr[0x0b99] ?? ejs(0x0b99, 0, 0);
        }

        public static string PO()
        {
            return ejr[0x0b9a] ?? ejs(0x0b9a, 0, 0);
        }

        public static string PP()
        {
            return ejr[0x0b9b] ?? ejs(0x0b9b, 0, 0);
        }

        public static string PR()
        {
            return ejr[0x0b9c] ?? ejs(0x0b9c, 0, 0);
        }

        public static string PS()
        {
            return ejr[0x0b9d] ?? ejs(0x0b9d, 0, 0);
        }

        public static string PT()
        {
            return ejr[0x0b9e] ?? ejs(0x0b9e, 0, 0);
        }

        public static string Pc()
        {
            return ejr[0x0b9f] ?? ejs(0x0b9f, 0, 0);
        }

        public static string Pd()
        {
            return ejr[0x0ba0] ?? ejs(0x0ba0, 0, 0);
        }

        public static string Pe()
        {
            return ejr[0x0ba1] ?? ejs(0x0ba1, 0, 0);
        }

        public static string Pf()
        {
            return ejr[0x0ba2] ?? ejs(0x0ba2, 0, 0);
        }

        public static string Pg()
        {
            return ejr[0x0ba3] ?? ejs(0x0ba3, 0, 0);
        }

        public static string Ph()
        {
            return ejr[0x0ba4] ?? ejs(0x0ba4, 0, 0);
        }

        public static string Pi()
        {
            return ejr[0x0ba5] ?? ejs(0x0ba5, 0, 0);
        }

        public static string Pj()
        {
            return ejr[0x0ba6] ?? ejs(0x0ba6, 0, 0);
        }

        public static string Pk()
        {
            return ejr[0x0ba7] ?? ejs(0x0ba7, 0, 0);
        }

        public static string Pl()
        {
            return ejr[0x0ba8] ?? ejs(0x0ba8, 0, 0);
        }

        public static string Pm()
        {
            return ejr[0x0ba9] ?? ejs(0x0ba9, 0, 0);
        }

        public static string Pn()
        {
            return ejr[0x0baa] ?? ejs(0x0baa, 0, 0);
        }

        public static string Po()
        {
            return ejr[0x0bab] ?? ejs(0x0bab, 0, 0);
        }

        public static string Pr()
        {
            return ejr[0x0bac] ?? ejs(0x0bac, 0, 0);
        }

        public static string Ps()
        {
            return ejr[0x0bad] ?? ejs(0x0bad, 0, 0);
        }

        public static string Pt()
        {
            return ejr[0x0bae] ?? ejs(0x0bae, 0, 0);
        }

        public static string QK()
        {
            return ejr[0x0baf] ?? ejs(0x0baf, 0, 0);
        }

        public static string QO()
        {
            return ejr[0x0bb0] ?? ejs(0x0bb0, 0, 0);
        }

        public static string QP()
        {
            return ejr[0x0bb1] ?? ejs(0x0bb1, 0, 0);
        }

        public static string QQ()
        {
            return ejr[0x0bb2] ?? ejs(0x0bb2, 0, 0);
        }

        public static string QR()
        {
            return ejr[0x0bb3] ?? ejs(0x0bb3, 0, 0);
        }

        public static string QS()
        {
            return ejr[0x0bb4] ?? ejs(0x0bb4, 0, 0);
        }

        public static string QT()
        {
            return ejr[0x0bb5] ?? ejs(0x0bb5, 0, 0);
        }

        public static string QU()
        {
            return ejr[0x0bb6] ?? ejs(0x0bb6, 0, 0);
        }

        public static string QV()
        {
            return ejr[0x0bb7] ?? ejs(0x0bb7, 0, 0);
        }

        public static string QW()
        {
            return ejr[0x0bb8] ?? ejs(0x0bb8, 0, 0);
        }

        public static string QX()
        {
            return ejr[0x0bb9] ?? ejs(0x0bb9, 0, 0);
        }

        public static string QY()
        {
            return ejr[0x0bba] ?? ejs(0x0bba, 0, 0);
        }

        public static string QZ()
        {
            return ejr[0x0bbb] ?? ejs(0x0bbb, 0, 0);
        }

        public static string Qk()
        {
            return ejr[0x0bbc] ?? ejs(0x0bbc, 0, 0);
        }

        public static string Qn()
        {
            return ejr[0x0bbd] ?? ejs(0x0bbd, 0, 0);
        }

        public static string Qo()
        {
            return ejr[0x0bbe] ?? ejs(0x0bbe, 0, 0);
        }

        public static string Qp()
        {
            return ejr[0x0bbf] ?? ejs(0x0bbf, 0, 0);
        }

        public static string Qq()
        {
            return ejr[0x0bc0] ?? ejs(0x0bc0, 0, 0);
        }

        public static string Qr()
        {
            return ejr[0x0bc1] ?? ejs(0x0bc1, 0, 0);
        }

        public static string Qs()
        {
            return ejr[0x0bc2] ?? ejs(0x0bc2, 0, 0);
        }

        public static string Qt()
        {
            return ejr[0x0bc3] ?? ejs(0x0bc3, 0, 0);
        }

        public static string Qu()
        {
            return ejr[0x0bc4] ?? ejs(0x0bc4, 0, 0);
        }

        public static string Qv()
        {
            return ejr[0x0bc5] ?? ejs(0x0bc5, 0, 0);
        }

        public static string Qw()
        {
            return ejr[0x0bc6] ?? ejs(0x0bc6, 0, 0);
        }

        public static string Qx()
        {
            return ejr[0x0bc7] ?? ejs(0x0bc7, 0, 0);
        }

        public static string Qy()
        {
            return ejr[0x0bc8] ?? ejs(0x0bc8, 0, 0);
        }

        public static string Qz()
        {
            return ejr[0x0bc9] ?? ejs(0x0bc9, 0, 0);
        }

        public static string RA()
        {
            return ejr[0x0bca] ?? ejs(0x0bca, 0, 0);
        }

        public static string RB()
        {
            return ejr[0x0bcb] ?? ejs(0x0bcb, 0, 0);
        }

        public static string RC()
        {
            return ejr[0x0bcc] ?? ejs(0x0bcc, 0, 0);
        }

        public static string RD()
        {
            return ejr[0x0bcd] ?? ejs(0x0bcd, 0, 0);
        }

        public static string RE()
        {
            return ejr[0x0bce] ?? ejs(0x0bce, 0, 0);
        }

        public static string Ra()
        {
            return ejr[0x0bcf] ?? ejs(0x0bcf, 0, 0);
        }

        public static string Rb()
        {
            return ejr[0x0bd0] ?? ejs(0x0bd0, 0, 0);
        }

        public static string Rc()
        {
            return ejr[0x0bd1] ?? ejs(0x0bd1, 0, 0);
        }

        public static string Rd()
        {
            return ejr[0x0bd2] ?? ejs(0x0bd2, 0, 0);
        }

        public static string Re()
        {
            return ejr[0x0bd3] ?? ejs(0x0bd3, 0, 0);
        }

        public static string XH()
        {
            return ejr[0x0bd4] ?? ejs(0x0bd4, 0, 0);
        }

        public static string XI()
        {
            return ejr[0x0bd5] ?? ejs(0x0bd5, 0, 0);
        }

        public static string XR()
        {
            return ejr[0x0bd6] ?? ejs(0x0bd6, 0, 0);
        }

        public static string Xh()
        {
            return ejr[0x0bd7] ?? ejs(0x0bd7, 0, 0);
        }

        public static string aAE()
        {
            return ejr[0x0bd8] ?? ejs(0x0bd8, 0, 0);
        }

        public static string aAF()
        {
            return ejr[0x0bd9] ?? ejs(0x0bd9, 0, 0);
        }

        public static string aAG()
        {
            return ejr[0x0bda] ?? ejs(0x0bda, 0, 0);
        }

        public static string aAH()
        {
            return ejr[0x0bdb] ?? ejs(0x0bdb, 0, 0);
        }

        public static string aAI()
        {
            return ejr[0x0bdc] ?? ejs(0x0bdc, 0, 0);
        }

        public static string aAe()
        {
            return ejr[0x0bdd] ?? ejs(0x0bdd, 0, 0);
        }

        public static string aAf()
        {
            return ejr[0x0bde] ?? ejs(0x0bde, 0, 0);
        }

        public static string aAg()
        {
            return ejr[0x0bdf] ?? ejs(0x0bdf, 0, 0);
        }

        public static string aAh()
        {
            return ejr[0x0be0] ?? ejs(0x0be0, 0, 0);
        }

        public static string aBX()
        {
            return ejr[0x0be1] ?? ejs(0x0be1, 0, 0);
        }

        public static string aBx()
        {
            return ejr[0x0be2] ?? ejs(0x0be2, 0, 0);
        }

        public static string abH()
        {
            return ejr[0x0be3] ?? ejs(0x0be3, 0, 0);
        }

        public static string abI()
        {
            return ejr[0x0be4] ?? ejs(0x0be4, 0, 0);
        }

        public static string abJ()
        {
            return ejr[0x0be5] ?? ejs(0x0be5, 0, 0);
        }

        public static string abK()
        {
            return ejr[0x0be6] ?? ejs(0x0be6, 0, 0);
        }

        public static string abL()
        {
            return ejr[0x0be7] ?? ejs(0x0be7, 0, 0);
        }

        public static string abh()
        {
            return ejr[0x0be8] ?? ejs(0x0be8, 0, 0);
        }

        public static string abi()
        {
            return ejr[0x0be9] ?? ejs(0x0be9, 0, 0);
        }

        public static string abj()
        {
            return ejr[0x0bea] ?? ejs(0x0bea, 0, 0);
        }

        public static string abk()
        {
            return ejr[0x0beb] ?? ejs(0x0beb, 0, 0);
        }

        public static string abl()
        {
            return ejr[0x0bec] ?? ejs(0x0bec, 0, 0);
        }

        public static string b()
        {
            return ejr[0x0bed] ?? ejs(0x0bed, 0, 0);
        }

        public static string bT()
        {
            return ejr[0x0bee] ?? ejs(0x0bee, 0, 0);
        }

        public static string bw()
        {
            return ejr[0x0bef] ?? ejs(0x0bef, 0, 0);
        }

        public static string cK()
        {
            return ejr[0x0bf0] ?? ejs(0x0bf0, 0, 0);
        }

        public static string ci()
        {
            return ejr[0x0bf1] ?? ejs(0x0bf1, 0, 0);
        }

        public static string cj()
        {
            return ejr[0x0bf2] ?? ejs(0x0bf2, 0, 0);
        }

        public static string ck()
        {
            return ejr[0x0bf3] ?? ejs(0x0bf3, 0, 0);
        }

        public static string cr()
        {
            return ejr[0x0bf4] ?? ejs(0x0bf4, 0, 0);
        }

        public static string dA()
        {
            return ejr[0x0bf5] ?? ejs(0x0bf5, 0, 0);
        }

        public static string dB()
        {
            return ejr[0x0bf6] ?? ejs(0x0bf6, 0, 0);
        }

        public static string dC()
        {
            return ejr[0x0bf7] ?? ejs(0x0bf7, 0, 0);
        }

        public static string dD()
        {
            return ejr[0x0bf8] ?? ejs(0x0bf8, 0, 0);
        }

        public static string dE()
        {
            return ejr[0x0bf9] ?? ejs(0x0bf9, 0, 0);
        }

        public static string dF()
        {
            return ejr[0x0bfa] ?? ejs(0x0bfa, 0, 0);
        }

        public static string dG()
        {
            return ejr[0x0bfb] ?? ejs(0x0bfb, 0, 0);
        }

        public static string dH()
        {
            return ejr[0x0bfc] ?? ejs(0x0bfc, 0, 0);
        }

        public static string da()
        {
            return ejr[0x0bfd] ?? ejs(0x0bfd, 0, 0);
        }

        public static string db()
        {
            return ejr[0x0bfe] ?? ejs(0x0bfe, 0, 0);
        }

        public static string dc()
        {
            return ejr[0x0bff] ?? ejs(0x0bff, 0, 0);
        }

        public static string dd()
        {
            return ejr[0x0c00] ?? ejs(0x0c00, 0, 0);
        }

        public static string de()
        {
            return ejr[0x0c01] ?? ejs(0x0c01, 0, 0);
        }

        public static string df()
        {
            return ejr[0x0c02] ?? ejs(0x0c02, 0, 0);
        }

        public static string dg()
        {
            return ejr[0x0c03] ?? ejs(0x0c03, 0, 0);
        }

        public static string dh()
        {
            return ejr[0x0c04] ?? ejs(0x0c04, 0, 0);
        }

        public static string eB()
        {
            return ejr[0x0c05] ?? ejs(0x0c05, 0, 0);
        }

        public static string ff()
        {
            return ejr[0x0c06] ?? ejs(0x0c06, 0, 0);
        }

        public static string fo()
        {
            return ejr[0x0c07] ?? ejs(0x0c07, 0, 0);
        }

        public static string hD()
        {
            return ejr[0x0c08] ?? ejs(0x0c08, 0, 0);
        }

        public static string hE()
        {
            return ejr[0x0c09] ?? ejs(0x0c09, 0, 0);
        }

        public static string hP()
        {
            return ejr[0x0c0a] ?? ejs(0x0c0a, 0, 0);
        }

        public static string hd()
        {
            return ejr[0x0c0b] ?? ejs(0x0c0b, 0, 0);
        }

        public static string he()
        {
            return ejr[0x0c0c] ?? ejs(0x0c0c, 0, 0);
        }

        public static string jA()
        {
            return ejr[0x0c0d] ?? ejs(0x0c0d, 0, 0);
        }

        public static string jS()
        {
            return ejr[0x0c0e] ?? ejs(0x0c0e, 0, 0);
        }

        public static string jT()
        {
            return ejr[0x0c0f] ?? ejs(0x0c0f, 0, 0);
        }

        public static string jU()
        {
            return ejr[0x0c10] ?? ejs(0x0c10, 0, 0);
        }

        public static string jV()
        {
            return ejr[0x0c11] ?? ejs(0x0c11, 0, 0);
        }

        public static string jW()
        {
            return ejr[0x0c12] ?? ejs(0x0c12, 0, 0);
        }

        public static string jX()
        {
            return ejr[0x0c13] ?? ejs(0x0c13, 0, 0);
        }

        public static string jY()
        {
            return ejr[0x0c14] ?? ejs(0x0c14, 0, 0);
        }

        public static string jZ()
        {
            return ejr[0x0c15] ?? ejs(0x0c15, 0, 0);
        }

        public static string jn()
        {
            return ejr[0x0c16] ?? ejs(0x0c16, 0, 0);
        }

        public static string jr()
        {
            return ejr[0x0c17] ?? ejs(0x0c17, 0, 0);
        }

        public static string js()
        {
            return ejr[0x0c18] ?? ejs(0x0c18, 0, 0);
        }

        public static string jt()
        {
            return ejr[0x0c19] ?? ejs(0x0c19, 0, 0);
        }

        public static string ju()
        {
            return ejr[0x0c1a] ?? ejs(0x0c1a, 0, 0);
        }

        public static string jv()
        {
            return ejr[0x0c1b] ?? ejs(0x0c1b, 0, 0);
        }

        public static string jw()
        {
            return ejr[0x0c1c] ?? ejs(0x0c1c, 0, 0);
        }

        public static string jx()
        {
            return ejr[0x0c1d] ?? ejs(0x0c1d, 0, 0);
        }

        public static string jy()
        {
            return ejr[0x0c1e] ?? ejs(0x0c1e, 0, 0);
        }

        public static string jz()
        {
            return ejr[0x0c1f] ?? ejs(0x0c1f, 0, 0);
        }

        public static string nv()
        {
            return ejr[0x0c20] ?? ejs(0x0c20, 0, 0);
        }

        public static string oG()
        {
            return ejr[0x0c21] ?? ejs(0x0c21, 0, 0);
        }

        public static string oH()
        {
            return ejr[0x0c22] ?? ejs(0x0c22, 0, 0);
        }

        public static string oK()
        {
            return ejr[0x0c23] ?? ejs(0x0c23, 0, 0);
        }

        public static string of()
        {
            return ejr[0x0c24] ?? ejs(0x0c24, 0, 0);
        }

        public static string og()
        {
            return ejr[0x0c25] ?? ejs(0x0c25, 0, 0);
        }

        public static string oh()
        {
            return ejr[0x0c26] ?? ejs(0x0c26, 0, 0);
        }

        public static string oj()
        {
            return ejr[0x0c27] ?? ejs(0x0c27, 0, 0);
        }

        public static string ok()
        {
            return ejr[0x0c28] ?? ejs(0x0c28, 0, 0);
        }

        public static string oo()
        {
            return ejr[0x0c29] ?? ejs(0x0c29, 0, 0);
        }

        public static string op()
        {
            return ejr[0x0c2a] ?? ejs(0x0c2a, 0, 0);
        }

        public static string pk()
        {
            return ejr[0x0c2b] ?? ejs(0x0c2b, 0, 0);
        }

        public static string qA()
        {
            return ejr[0x0c2c] ?? ejs(0x0c2c, 0, 0);
        }

        public static string qB()
        {
            return ejr[0x0c2d] ?? ejs(0x0c2d, 0, 0);
        }

        public static string qC()
        {
            return ejr[0x0c2e] ?? ejs(0x0c2e, 0, 0);
        }

        public static string qD()
        {
            return ejr[0x0c2f] ?? ejs(0x0c2f, 0, 0);
        }

        public static string qE()
        {
            return ejr[0x0c30] ?? ejs(0x0c30, 0, 0);
        }

        public static string qF()
        {
            return ejr[0x0c31] ?? ejs(0x0c31, 0, 0);
        }

        public static string qG()
        {
            return ejr[0x0c32] ?? ejs(0x0c32, 0, 0);
        }

        public static string qH()
        {
            return ejr[0x0c33] ?? ejs(0x0c33, 0, 0);
        }

        public static string qI()
        {
            return ejr[0x0c34] ?? ejs(0x0c34, 0, 0);
        }

        public static string qJ()
        {
            return ejr[0x0c35] ?? ejs(0x0c35, 0, 0);
        }

        public static string qK()
        {
            return ejr[0x0c36] ?? ejs(0x0c36, 0, 0);
        }

        public static string qL()
        {
            return ejr[0x0c37] ?? ejs(0x0c37, 0, 0);
        }

        public static string qM()
        {
            return ejr[0x0c38] ?? ejs(0x0c38, 0, 0);
        }

        public static string qN()
        {
            return ejr[0x0c39] ?? ejs(0x0c39, 0, 0);
        }

        public static string qO()
        {
            return ejr[0x0c3a] ?? ejs(0x0c3a, 0, 0);
        }

        public static string qP()
        {
            return ejr[0x0c3b] ?? ejs(0x0c3b, 0, 0);
        }

        public static string qQ()
        {
            return ejr[0x0c3c] ?? ejs(0x0c3c, 0, 0);
        }

        public static string qR()
        {
            return ejr[0x0c3d] ?? ejs(0x0c3d, 0, 0);
        }

        public static string qS()
        {
            return ejr[0x0c3e] ?? ejs(0x0c3e, 0, 0);
        }

        public static string qT()
        {
            return ejr[0x0c3f] ?? ejs(0x0c3f, 0, 0);
        }

        public static string qU()
        {
            return ejr[0x0c40] ?? ejs(0x0c40, 0, 0);
        }

        public static string qV()
        {
            return ejr[0x0c41] ?? ejs(0x0c41, 0, 0);
        }

        public static string qW()
        {
            return ejr[0x0c42] ?? ejs(0x0c42, 0, 0);
        }

        public static string qX()
        {
            return ejr[0x0c43] ?? ejs(0x0c43, 0, 0);
        }

        public static string qY()
        {
            return ejr[0x0c44] ?? ejs(0x0c44, 0, 0);
        }

        public static string qZ()
        {
            return ejr[0x0c45] ?? ejs(0x0c45, 0, 0);
        }

        public static string qa()
        {
            return ejr[0x0c46] ?? ejs(0x0c46, 0, 0);
        }

        public static string qb()
        {
            return ejr[0x0c47] ?? ejs(0x0c47, 0, 0);
        }

        public static string qc()
        {
            return ejr[0x0c48] ?? ejs(0x0c48, 0, 0);
        }

        public static string qd()
        {
            return ejr[0x0c49] ?? ejs(0x0c49, 0, 0);
        }

        public static string qe()
        {
            return ejr[0x0c4a] ?? ejs(0x0c4a, 0, 0);
        }

        public static string qf()
        {
            return ejr[0x0c4b] ?? ejs(0x0c4b, 0, 0);
        }

        public static string qg()
        {
            return ejr[0x0c4c] ?? ejs(0x0c4c, 0, 0);
        }

        public static string qh()
        {
            return ejr[0x0c4d] ?? ejs(0x0c4d, 0, 0);
        }

        public static string qi()
        {
            return ejr[0x0c4e] ?? ejs(0x0c4e, 0, 0);
        }

        public static string qj()
        {
            return ejr[0x0c4f] ?? ejs(0x0c4f, 0, 0);
        }

        public static string qk()
        {
            return ejr[0x0c50] ?? ejs(0x0c50, 0, 0);
        }

        public static string ql()
        {
            return ejr[0x0c51] ?? ejs(0x0c51, 0, 0);
        }

        public static string qm()
        {
            return ejr[0x0c52] ?? ejs(0x0c52, 0, 0);
        }

        public static string qn()
        {
            return ejr[0x0c53] ?? ejs(0x0c53, 0, 0);
        }

        public static string qo()
        {
            return ejr[0x0c54] ?? ejs(0x0c54, 0, 0);
        }

        public static string qp()
        {
            return ejr[0x0c55] ?? ejs(0x0c55, 0, 0);
        }

        public static string qq()
        {
            return ejr[0x0c56] ?? ejs(0x0c56, 0, 0);
        }

        public static string qr()
        {
            return ejr[0x0c57] ?? ejs(0x0c57, 0, 0);
        }

        public static string qs()
        {
            return ejr[0x0c58] ?? ejs(0x0c58, 0, 0);
        }

        public static string qt()
        {
            return ejr[0x0c59] ?? ejs(0x0c59, 0, 0);
        }

        public static string qu()
        {
            return ejr[0x0c5a] ?? ejs(0x0c5a, 0, 0);
        }

        public static string qv()
        {
            return ejr[0x0c5b] ?? ejs(0x0c5b, 0, 0);
        }

        public static string qw()
        {
            return ejr[0x0c5c] ?? ejs(0x0c5c, 0, 0);
        }

        public static string qx()
        {
            return ejr[0x0c5d] ?? ejs(0x0c5d, 0, 0);
        }

        public static string qy()
        {
            return ejr[0x0c5e] ?? ejs(0x0c5e, 0, 0);
        }

        public static string qz()
        {
            return ejr[0x0c5f] ?? ejs(0x0c5f, 0, 0);
        }

        public static string y()
        {
            return ejr[0x0c60] ?? ejs(0x0c60, 0, 0);
        }
    }
}
