using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Pelbedex.TM1
{
    /// <summary>
    /// The add-in's settings, read at AutoOpen from the JSON file beside the add-in. The code reaches
    /// them as AddIn.Settings and under the other names that point here.
    /// </summary>
    public class Settings
    {
        public const string FileName = "Pelbedex.TM1.settings.json";

        /// <summary>The TM1 servers the add-in connects to at the start.</summary>
        public List<InstanceSettings> Instances { get; set; } = new List<InstanceSettings>();

        /// <summary>The Arc URL (assistant, usage logs, Pulse).</summary>
        public string UrlInUse { get; set; }

        /// <summary>Debug logging: LoggingSetup writes from Debug upward when true.</summary>
        public bool DebugLogging { get; set; }

        public bool EnablePulseLogging { get; set; }

        public bool EnableSheetActivateEvent { get; set; }

        public bool EnableSheetCalculateEvent { get; set; }

        /// <summary>Usage logging: the workbook registry also reads the version name and calculates on open when these are on.</summary>
        public bool VersionCheck { get; set; }

        public bool CalculateOnOpen { get; set; }

        /// <summary>Usage logging: the logging server per workbook caption, looked up from these URLs when on.</summary>
        public bool LogServerLookup { get; set; }

        public string LogServerLookupKey { get; set; }

        public List<string> LogServerLookupUrls { get; set; } = new List<string>();

        public bool LogServerLookupHttps { get; set; }

        /// <summary>Usage logging: how many rows and columns of a sheet are inspected.</summary>
        public int InspectRows { get; set; } = 50;

        public int InspectColumns { get; set; } = 20;

        /// <summary>Pulse: send the add-in's log lines and operations to PulseServer, the URL that takes the log batches.</summary>
        public bool PulseSendLogs { get; set; }

        public bool PulseLogIncludeMdx { get; set; }

        public string PulseServer { get; set; }

        /// <summary>Pulse: the lowest level of the log lines sent.</summary>
        public static NLog.LogLevel UserMinimumLevel { get; set; } = NLog.LogLevel.Info;

        private string saveAsName;

        /// <summary>The worksheet functions ArcAssistant and ArcAssistant.Data answer only when true.</summary>
        public bool EnableArcAssistant { get; set; }

        /// <summary>The key the worksheet functions send to the Arc assistant.</summary>
        public string AIAPIKey { get; set; }

        /// <summary>The chat's permission mode for changing tool calls: ask, acceptEdits or bypassPermissions.</summary>
        public string Chat_PermissionMode { get; set; }

        /// <summary>Names of settings the user may not change.</summary>
        public List<string> Locked { get; set; } = new List<string>();

        public bool IsLocked(string name) => Locked.Contains(name);

        /// <summary>What a write-back recalculates (WriteBackRefreshType): 0 the sheet as the code decides, 1 the active sheet, 2 all sheets.</summary>
        public int RefreshOnWriteback { get; set; }

        public bool IsVersionCheckEnabled() => VersionCheck;

        public bool IsCalculateOnOpenEnabled() => CalculateOnOpen;

        /// <summary>The name of a workbook being saved under another name, kept from before the save to after it.</summary>
        public void SetSaveAsName(string name) => saveAsName = name;

        public string SaveAsName() => saveAsName;

        public static Settings Load(string folder)
        {
            return JsonConvert.DeserializeObject<Settings>(File.ReadAllText(Path.Combine(folder, FileName)));
        }

        /// <summary>Best-practice review: the highlight colours (HTML hex); the two BestPracticeCheck colours, when set, replace the defaults.</summary>
        public string HighlightBackgroundColourDefaultValue { get; set; } = "#FFFF00";

        public string HighlightFontColourDefaultValue { get; set; } = "#FF0000";

        public string BestPracticeCheckBackgroundColour { get; set; }

        public string BestPracticeCheckFontColour { get; set; }

        /// <summary>The name the highlight reads its default colours by (AddIn.TM1().Configurations).</summary>
        [JsonIgnore]
        public Settings Configurations => this;

        /// <summary>Cell audit: a DBRW argument that names a subset is audited as that subset.</summary>
        public bool? SupportSubsetsInDBRW { get; set; }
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
