/*
 * Carries one parsed query together with its server check result, or RawReason when parsing
 * failed.
 */
namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    /// <summary>
    /// A parsed Query with the Check captured for it, or the reason it could not be parsed.
    /// </summary>
    public sealed class ParsedForm
    {
        public MdxQuery Query { get; set; }
        public string RawReason { get; set; }
        public MdxCheckResult Check { get; set; }
    }
}
