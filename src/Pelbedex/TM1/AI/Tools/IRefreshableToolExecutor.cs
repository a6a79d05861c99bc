using System.Threading.Tasks;

namespace Pelbedex.TM1.AI.Tools
{
    /// <summary>
    /// An executor whose tool list changes: ToolRegistry.RefreshAsync reloads it once per chat turn
    /// and registers its tools again.
    /// </summary>
    public interface IRefreshableToolExecutor : IToolExecutor
    {
        Task RefreshAsync();
    }
}
