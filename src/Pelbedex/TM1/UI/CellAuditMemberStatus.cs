namespace Pelbedex.TM1.UI
{
    /// <summary>The check result of one member row of the cell audit.</summary>
    public enum CellAuditMemberStatus
    {
        Valid,
        Warning,
        Invalid
    }
}
