using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Pelbedex.TM1
{
    /// <summary>
    /// The add-in's settings, read at AutoOpen from the JSON file beside the add-in. The code reaches
    /// them as AddIn.B() and under the other names that point here.
    /// </summary>
    public class Settings
    {
        public const string FileName = "Pelbedex.TM1.settings.json";

        /// <summary>The TM1 servers the add-in connects to at the start.</summary>
        public List<InstanceSettings> Instances { get; set; } = new List<InstanceSettings>();

        /// <summary>The Arc URL (assistant, usage logs, Pulse).</summary>
        public string UrlInUse { get; set; }

        public bool DebugLogging { get; set; }

        public bool EnablePulseLogging { get; set; }

        public bool EnableSheetActivateEvent { get; set; }

        public bool EnableSheetCalculateEvent { get; set; }

        /// <summary>What a write-back recalculates (WriteBackRefreshType): 0 the sheet as the code decides, 1 the active sheet, 2 all sheets.</summary>
        public int RefreshOnWriteback { get; set; }

        /// <summary>Debug logging: LoggingSetup writes from Debug upward when true.</summary>
        public bool G() => DebugLogging;

        public static Settings Load(string folder)
        {
            return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(Path.Combine(folder, FileName)));
        }
    }

    public class InstanceSettings
    {
        public string Name { get; set; }

        /// <summary>The server's REST root, e.g. http://host:port/api/v1.</summary>
        public string BaseUrl { get; set; }

        public string User { get; set; }

        public string Password { get; set; }
    }
}
