/*
 * Carries four integer settings for pulse logging. JsonProperty attributes tie them to fixed JSON
 * names for Newtonsoft.Json. Any property absent from the JSON keeps its default of 0.
 */
using Newtonsoft.Json;

namespace Pelbedex.TM1.Pulse.Utilities
{
    public class PulseState
    {
        private int clientLogState;
        private int noHashcode;
        private int clientLogInterval;
        private int loggingApiVersion;

        /// <summary>
        /// The attribute pins the JSON name, so renaming the C# property leaves the serialized form
        /// unchanged.
        /// </summary>
        [JsonProperty("ClientLogState")]
        public int ClientLogState
        {
            get { return clientLogState; }
            set { clientLogState = value; }
        }

        [JsonProperty("NoHashcode")]
        public int NoHashcode
        {
            get { return noHashcode; }
            set { noHashcode = value; }
        }

        [JsonProperty("ClientLogInterval")]
        public int ClientLogInterval
        {
            get { return clientLogInterval; }
            set { clientLogInterval = value; }
        }

        [JsonProperty("LoggingApiVersion")]
        public int LoggingApiVersion
        {
            get { return loggingApiVersion; }
            set { loggingApiVersion = value; }
        }
    }
}
