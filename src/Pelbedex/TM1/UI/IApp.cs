/*
 * The TM1 application window that hosts the Server Explorer: runs a script in its page and answers
 * the JSON envelope {"success":..,"data":..,"error":..}.
 */
using System;
using System.Threading.Tasks;

namespace Pelbedex.TM1.UI
{
    public interface IApp
    {
        Task<string> RunInServerExplorerAsync(string script, bool bringToFront, TimeSpan timeout);
    }
}
