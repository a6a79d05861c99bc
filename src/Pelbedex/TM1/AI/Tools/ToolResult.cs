/*
 * Carries a tool run's outcome: Ok fills Content and Fail fills Error, and Success tells which one
 * applies.
 */
namespace Pelbedex.TM1.AI.Tools
{
    public class ToolResult
    {
        public bool Success { get; set; }
        public string Content { get; set; }
        public string Error { get; set; }

        public static ToolResult Ok(string content) => new ToolResult { Success = true, Content = content };
        public static ToolResult Fail(string error) => new ToolResult { Success = false, Error = error };
    }
}
