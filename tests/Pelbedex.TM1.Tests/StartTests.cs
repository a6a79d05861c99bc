using System.IO;
using ExcelHost;
using Pelbedex.TM1.API;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelbedex.TM1.Tests
{
    [Collection("TM1 server")]
    public class StartTests
    {
        [Fact]
        public void TheHostStartsTheAddInWhichConnectsItsServersAndFollowsTheSelectionUntilItCloses()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            Assert.True(Instances.Current["Sample"].IsLoggedIn);
            Assert.Contains("Sales", Instances.Current["Sample"].Cubes.Keys);
            host.Run("new");
            host.Run("select B2:C3");
            Assert.Equal("$B$2:$C$3", (string)AddIn._selectedCell.Address);
            Assert.False(host.Run("quit"));
            host.Run("select A1");
            Assert.Equal("$B$2:$C$3", (string)AddIn._selectedCell.Address);
        }
    }
}
