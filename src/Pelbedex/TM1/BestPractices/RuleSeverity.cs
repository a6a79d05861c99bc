namespace Pelbedex.TM1.BestPractices
{
    public enum RuleSeverity
    {
        Info,
        Warning,
        Error
    }
}
