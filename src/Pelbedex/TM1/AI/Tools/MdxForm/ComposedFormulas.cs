// The anchor call of a form and the flag values its write-back argument takes (MdxFormLocator reads "0" as off).
namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    public static class ComposedFormulas
    {
        public const string DynamicCallName = "MDXFORM";
        public const string True = "1";
        public const string False = "0";
    }
}
