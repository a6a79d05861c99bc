/*
 * Exposes DefineCalc as an Excel worksheet function that checks its member name and expression,
 * records the definition in DefineCalcRegistry, and shows the member name in the cell. Invalid
 * input gives #VALUE! and returns before anything is registered.
 */
using ExcelDna.Integration;

namespace Pelbedex.TM1.DB
{
    /// <summary>
    /// Excel function implementation for DefineCalc.
    /// This function intercepts member expressions in cube cells and registers them
    /// in a global registry so that RS can generate calculated members.
    /// 
    /// Syntax: =DefineCalc(datasource, servername, calcmun, expression)
    ///   datasource   - Cube name, or * for global
    ///   servername   - Server name, or * for global
    ///   calcmun      - Member Unique Name in bracket notation
    ///   expression   - MDX expression, e.g. [Branch].[200]+[Branch].[300]
    /// </summary>
    public static class DefineCalcFunctions
    {
        /// <summary>
        /// IsThreadSafe false makes Excel-DNA register the function as not thread-safe, so Excel
        /// calls it only on the main calculation thread.
        /// </summary>
        [ExcelFunction(Name = "DefineCalc", Description = "Defines a calculated member for use in MDX queries", IsThreadSafe = false)]
        public static object DefineCalc(
            [ExcelArgument(Name = "Datasource", Description = "Cube name. Use * for global.")] string sDatasource,
            [ExcelArgument(Name = "ServerName", Description = "Server name. Use * for global.")] string sServerName,
            [ExcelArgument(Name = "CalcMUN", Description = "Member Unique Name in bracket notation, e.g. [Branch].[Central Region]")] string sCalcMun,
            [ExcelArgument(Name = "Expression", Description = "MDX expression, e.g. [Branch].[200]+[Branch].[300]")] string sExpression)
        {
            // =DefineCalc("*","*","[Branch].[Central Region]","[Branch].[200]+[Branch].[300]")
            // registers a global entry and displays Central Region.
            if (string.IsNullOrEmpty(sCalcMun))
            {
                AddIn.Debug("DefineCalc: CalcMUN is empty");
                return ExcelError.ExcelErrorValue;
            }

            if (string.IsNullOrEmpty(sExpression))
            {
                AddIn.Debug("DefineCalc: Expression is empty for {0}", sCalcMun);
                return ExcelError.ExcelErrorValue;
            }

            // Parse the MUN to extract dimension/hierarchy/member
            var entry = DefineCalcRegistry.ParseMun(sCalcMun);
            // Parsed here only for the member name and the log line; Register parses the same text
            // again for storage, so both see the same result.
            if (entry == null)
            {
                AddIn.Debug("DefineCalc: Invalid CalcMUN format '{0}'. Expected [Dim].[Hier].[Member]", sCalcMun);
                return ExcelError.ExcelErrorValue;
            }

            // Register the definition for RS to pick up
            DefineCalcRegistry.Register(sDatasource, sServerName, sCalcMun, sExpression);

            // Datasource and server are not checked here, and Register turns an empty value or *
            // into the wildcard. The logged total is taken after registration, which may have
            // cleared entries from an earlier calculation.
            AddIn.Debug("DefineCalc registered: MUN={0}, Expression={1}, Dimension={2}, Hierarchy={3}, Member={4}, TotalDefs={5}",
                sCalcMun, sExpression, entry.Dimension, entry.Hierarchy, entry.MemberName, DefineCalcRegistry.GetAllDefinitions().Count);

            // Return the member name so the cell displays it clearly
            return entry.MemberName;
        }
    }
}
