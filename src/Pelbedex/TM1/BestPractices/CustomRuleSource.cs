namespace Pelbedex.TM1.BestPractices
{
    /// <summary>Where a custom rule set came from: no rule file set up (the default of a set not loaded), the Arc server's rule file, or Arc not reachable.</summary>
    public enum CustomRuleSource
    {
        NotConfigured,
        Arc,
        Unavailable
    }
}
