using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ExcelHost;
using Newtonsoft.Json.Linq;
using Pelbedex.TM1.AI;
using Pelbedex.TM1.AI.Chat;
using Pelbedex.TM1.AI.Tools;
using Pelbedex.TM1.AI.Tools.Mcp;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    [Collection("Arc server")]
    public class AiMcpTests
    {
        private readonly ArcServerFixture arc;

        public AiMcpTests(ArcServerFixture arc)
        {
            this.arc = arc;
        }

        private static ToolCall Call(string name, string arguments)
        {
            return new ToolCall { Id = "t", Name = name, Arguments = JObject.Parse(arguments) };
        }

        [Fact]
        public async Task TheGatewayToolsRegisteredAtTheStartRunInAChatTurnAndThroughTheRegistry()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            var history = new ChatHistory();
            await Assistant.CreateOrchestrator().SendAsync("call mcp_tools__echo text=hello", history, null);

            Assert.Equal("mcp_tools__echo returned: hello", history.Messages.Last().Content);
            Assert.False(Assistant.Tools.GetDefinition("mcp_tools__echo").RequiresConfirmation);
            ToolDefinition add = Assistant.Tools.GetDefinition("mcp_tools__add");
            Assert.True(add.RequiresConfirmation);
            Assert.Equal("Arc tools · add", add.HumanLabel);
            Assert.Equal("5.5", (await Assistant.Tools.ExecuteAsync(Call("mcp_tools__add", "{numbers:[2,3.5]}"))).Content);
            Assert.Equal("numbers must be an array of numbers", (await Assistant.Tools.ExecuteAsync(Call("mcp_tools__add", "{numbers:'x'}"))).Error);
            host.Run("quit");
        }

        [Fact]
        public async Task AToolTheGatewayRefusesNoArcUrlAndAnUnreachableGatewayGiveFailures()
        {
            Assert.Equal("Unknown tool mcp_tools__nothing", (await new McpToolExecutor(() => arc.Url, () => null).ExecuteAsync(Call("mcp_tools__nothing", "{}"))).Error);
            Assert.Equal("No ARC session is connected.", (await new McpToolExecutor(() => "", () => null).ExecuteAsync(Call("mcp_tools__echo", "{}"))).Error);

            var offline = new McpToolExecutor(() => "http://127.0.0.1:9/", () => null);
            await offline.RefreshAsync();
            Assert.Empty(offline.GetTools());
            Assert.Contains("unavailable", (await offline.ExecuteAsync(Call("mcp_tools__echo", "{}"))).Error);
        }

        [Fact]
        public void TheResultOfAToolIsItsTextBlocksOrTheRawReply()
        {
            Assert.Equal("plain", McpToolExecutor.ToToolResult("plain").Content);
            Assert.Equal("{\"a\":1}", McpToolExecutor.ToToolResult("{\"a\":1}").Content);
            Assert.Equal("a\nr\nfile:x\n[image content]\n{\"type\":\"link\"}", McpToolExecutor.ToToolResult(
                "{content:[{type:'text',text:'a'},{type:'resource',resource:{text:'r'}},{type:'resource',resource:{uri:'file:x'}},{type:'image'},{type:'link'}]}").Content);
            Assert.Equal("{\"n\":2}", McpToolExecutor.ToToolResult("{content:[],structuredContent:{n:2}}").Content);

            ToolResult failed = McpToolExecutor.ToToolResult("{content:[{type:'text',text:'bad'}],isError:true}");
            Assert.False(failed.Success);
            Assert.Equal("bad", failed.Error);
            Assert.Equal("The ARC MCP server reported an error.", McpToolExecutor.ToToolResult("{content:[],isError:true}").Error);
        }
    }
}
