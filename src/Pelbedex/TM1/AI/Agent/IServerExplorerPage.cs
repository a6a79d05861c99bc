/*
 * The Server Explorer page as the explorer tools reach it: runs a function in the page and gives
 * back the data it answers.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Agent
{
    public interface IServerExplorerPage
    {
        Task<JToken> RunAsync(string function, bool bringToFront, TimeSpan timeout);
    }
}
