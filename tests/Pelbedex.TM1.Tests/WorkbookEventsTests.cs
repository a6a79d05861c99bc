using System.IO;
using ExcelHost;
using NLog;
using NLog.Targets;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    public class WorkbookEventsTests
    {
        /// <summary>Adds a memory target for every logger to the add-in's logging, as set up at the start.</summary>
        internal static MemoryTarget CaptureLog()
        {
            var memory = new MemoryTarget("capture") { Layout = "${message}" };
            var config = LogManager.Configuration;
            config.AddRuleForAllLevels(memory);
            LogManager.Configuration = config;
            return memory;
        }

        [Fact]
        public void OpeningAWorkbookInTheHostHandsItToTheWorkbookRegistry()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            MemoryTarget log = CaptureLog();
            host.Run("open Book1.xlsx");
            host.Run("quit");
            Assert.Contains(log.Logs, l => l.Contains("Storing activities for workbook \"Book1.xlsx\""));
        }

        [Fact]
        public void SavingUnderAnotherNameClosesTheOldNameAndRegistersTheNewOne()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("open Old.xlsx");
            MemoryTarget log = CaptureLog();
            host.Run("save");
            Assert.Contains(log.Logs, l => l.Contains("Storing activities workbook Old.xlsx"));
            Assert.DoesNotContain(log.Logs, l => l.Contains("Updating Workbook Old.xlsx"));
            host.Run("save New.xlsx");
            host.Run("quit");
            Assert.Contains(log.Logs, l => l.Contains("Updating Workbook Old.xlsx"));
            Assert.Contains(log.Logs, l => l.Contains("Storing activities for workbook \"New.xlsx\""));
        }

        [Fact]
        public void ASaveAsUnderTheSameNameIsLoggedAsASaveAndLeavesNoNameForTheNextWorkbooksSave()
        {
            var host = new Host(typeof(AddIn).Assembly.Location, new StringWriter());
            host.Run("open Old.xlsx");
            MemoryTarget log = CaptureLog();
            host.Run("save Old.xlsx");
            Assert.Contains(log.Logs, l => l.Contains("Storing activities workbook Old.xlsx"));
            host.Run("open Other.xlsx");
            host.Run("save");
            host.Run("quit");
            Assert.DoesNotContain(log.Logs, l => l.Contains("Updating Workbook Old.xlsx"));
            Assert.Contains(log.Logs, l => l.Contains("Storing activities workbook Other.xlsx"));
        }
    }
}
