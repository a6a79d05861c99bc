using System.IO;
using ExcelHost;
using Newtonsoft.Json.Linq;
using Pelbedex.TM1.AI;
using Pelbedex.TM1.AI.Tools;
using Pelbedex.TM1.AI.Tools.Excel;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    [Collection("TM1 server")]
    public class AiToolsTests
    {
        private static ToolResult Call(string name, string arguments)
        {
            return Assistant.Tools.ExecuteAsync(new ToolCall { Id = "t", Name = name, Arguments = JObject.Parse(arguments) }).Result;
        }

        [Fact]
        public void TheRestAccessToolRegisteredAtTheStartReadsTheTm1ServerAndRefusesABadPath()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            ToolResult cubes = Call("rest_access", "{method:'GET', path:'/api/v1/Cubes', instance:'Sample'}");
            Assert.True(cubes.Success);
            Assert.Contains("\"Sales\"", cubes.Content);
            Assert.False(Call("rest_access", "{method:'GET', path:'Cubes', instance:'Sample'}").Success);
            Assert.Contains("TM1 returned 404", Call("rest_access", "{method:'GET', path:'/Nothing', instance:'Sample'}").Error);
            host.Run("quit");
        }
    }
}
