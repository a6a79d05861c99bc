using Newtonsoft.Json;

namespace Pelbedex.TM1.Pulse.Utilities
{
    /// <summary>
    /// The JSON names are given explicitly so renaming a property does not change the serialized
    /// field.
    /// </summary>
    public class PulseState
    {
        [JsonProperty("ClientLogState")]
        public int ClientLogState { get; set; }

        [JsonProperty("NoHashcode")]
        public int NoHashcode { get; set; }

        [JsonProperty("ClientLogInterval")]
        public int ClientLogInterval { get; set; }

        [JsonProperty("LoggingApiVersion")]
        public int LoggingApiVersion { get; set; }
    }
}
