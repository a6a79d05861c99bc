using System.IO;
using ExcelHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelbedex.TM1.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheHostStartsTheAddInWhichFollowsTheSelectionUntilItCloses()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            Assert.NotNull(AddIn.Settings);
            host.Run("new");
            host.Run("select B2:C3");
            Assert.Equal("$B$2:$C$3", (string)AddIn._selectedCell.Address);
            Assert.False(host.Run("quit"));
            host.Run("select A1");
            Assert.Equal("$B$2:$C$3", (string)AddIn._selectedCell.Address);
        }
    }
}
