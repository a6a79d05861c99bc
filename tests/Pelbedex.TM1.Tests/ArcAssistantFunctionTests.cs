using System.IO;
using ExcelHost;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    [Collection("Arc server")]
    public class ArcAssistantFunctionTests
    {
        [Fact]
        public void ArcAssistantIsRefusedWhileTheLicenceIsInvalid()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("new");
            host.Run("type A1 x");
            host.Run("type B1 1");
            host.Run("type C1 =ArcAssistant(\"Hello\")");
            host.Run("type C2 =ArcAssistant.Data(\"Sum\", A1:B1)");
            host.Run("calc");
            // Refused: the refusal is a hidden text, so nothing reaches the cells.
            Assert.Null(host.Excel.ActiveSheet.Range["C1"].Value2);
            Assert.Null(host.Excel.ActiveSheet.Range["C2"].Value2);
            host.Run("quit");
        }
    }
}
