/*
 * One entry of the add-in's in-memory log queue (LogsQueue).
 */
namespace Pelbedex.TM1
{
    public class ApplicationLog
    {
        public long Index { get; set; }
        public string Message { get; set; }
    }
}
