using System.IO;
using ExcelHost;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    [Collection("Arc server")]
    public class ArcAssistantFunctionTests
    {
        [Fact]
        public void ArcAssistantAsksArcOnlyBehindTheLicenceGate()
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
            License refused = AddIn.License;
            try
            {
                AddIn.License = new License { IsValid = true };
                host.Run("calc");
                Assert.Equal("You said: Hello", host.Excel.ActiveSheet.Range["C1"].Value2);
                Assert.StartsWith("You said: Sum", (string)host.Excel.ActiveSheet.Range["C2"].Value2);
                Assert.EndsWith("x,1", (string)host.Excel.ActiveSheet.Range["C2"].Value2);
            }
            finally
            {
                AddIn.License = refused;
                host.Run("quit");
            }
        }
    }
}
