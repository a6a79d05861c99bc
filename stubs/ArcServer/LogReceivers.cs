// Stands in for the Arc service's log receivers: the usage-log state and uploads (WorkbookLogger) and the Pulse log batches (LogForwarder), recorded to the record file.
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ArcServer
{
    static class LogReceivers
    {
        /// <summary>The logging state this server keeps: log every workbook (3), as JSON (API version 1), every 60 seconds.</summary>
        static readonly JObject State = new JObject { ["ClientLogState"] = 3, ["NoHashcode"] = 0, ["ClientLogInterval"] = 60, ["LoggingApiVersion"] = 1 };

        [Route("GET /usage/state")]
        static void UsageState(Exchange x)
        {
            Program.Record("usage-state", x.Request.Url.PathAndQuery);
            x.Body = State.ToString(Formatting.None);
        }

        /// <summary>A workbook report as delimited text (LoggingApiVersion 0).</summary>
        [Route("POST /usage/text")]
        static void UsageText(Exchange x)
        {
            Program.Record("usage-text", x.Text);
        }

        /// <summary>A workbook report as WorkbookLog JSON; answers the number of sheets taken.</summary>
        [Route("POST /usage/json")]
        static void UsageJson(Exchange x)
        {
            JObject log = JObject.Parse(x.Text);
            Program.Record("usage-json", log.ToString(Formatting.None));
            x.Body = new JObject { ["sheets"] = (log["Sheets"] as JArray)?.Count ?? 0 }.ToString(Formatting.None);
        }

        /// <summary>A batch of Pulse events, gzip JSON; answers the number of events taken.</summary>
        [Route("POST /pulse/logs")]
        static void PulseLogs(Exchange x)
        {
            byte[] body = x.RequestBody;
            if (x.Request.Headers["Content-Encoding"] == "gzip")
                using (var gzip = new GZipStream(new MemoryStream(body), CompressionMode.Decompress))
                using (var plain = new MemoryStream())
                {
                    gzip.CopyTo(plain);
                    body = plain.ToArray();
                }
            JObject batch = JObject.Parse(Encoding.UTF8.GetString(body));
            Program.Record("pulse", batch.ToString(Formatting.None));
            x.Body = new JObject { ["events"] = (batch["Events"] as JArray)?.Count ?? 0 }.ToString(Formatting.None);
        }
    }
}
