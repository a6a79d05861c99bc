/*
 * Provides Excel worksheet functions that send a prompt, optionally followed by a range as CSV, to
 * the assistant through the first server instance in Instances.Current, and return its reply. Both
 * functions run the same guards, build the prompt text and pass it to ArcAssistantRequest. That
 * method parses the optional arguments and checks a process-wide cache keyed by a SHA-256 hash of
 * prompt, token count and temperature. Only successful replies are cached and entries are never
 * removed, so an identical call returns the stored reply for the rest of the session. Failures
 * return #VALUE!.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Concurrent;
using ExcelDna.Integration;
using Pelbedex.TM1.API;

namespace Pelbedex.TM1.AI
{
    public static class Functions
    {
        // Concurrent cache for request results to avoid repeated identical requests
        private static readonly ConcurrentDictionary<string, string> _requestResultCache = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        public const string AI_DISABLED = "AI Disabled";

        /// <summary>
        /// A range argument arrives as an array and is sent as the array prefix plus its CSV. A
        /// null message becomes the default text.
        /// </summary>
        [ExcelFunction(Name = "ArcAssistant", Description = "Makes a request to Arc Assistant")]
        public static object ArcAssistant(
            [ExcelArgument(Name = "Message", Description = "Text message to Arc Assistant")] object message,
            [ExcelArgument(Name = "Max Tokens", Description = "Optional. Max tokens for generating response. Value between 1 and 2048")] object maxTokens,
            [ExcelArgument(Name = "Temperature", Description = "Optional. Temperature. Value between 0 and 2")] object temperature)
        {

            // Return value if AddinInfo.IsValid = False
            if (!AddIn.AddinInfo.IsValid)
            {
                return Localization.Messages.AddInInvalidText();
            }

            // Excel evaluates the formula while the Function Arguments dialog is open. In that
            // case the default text is returned instead of sending a request.
            if (((ExcelDna.Integration.ExcelDnaUtil.IsInFunctionWizard())))
            {
                return Localization.Messages.DefaultText();
            }

            if (!Available())
            {
                return Localization.Messages.AssistantUnavailableText();
            }

            string messageString;
            if (message is Array)
            {
                messageString = Localization.Messages.ArrayMessagePrefix() + FunctionHelper.ConvertExcelArrayToCSV(message);
            }
            else
            {
                messageString = message?.ToString() ?? Localization.Messages.DefaultText();
            }

            return ArcAssistantRequest(Localization.Messages.AssistantLogDescription(), messageString, maxTokens, temperature);
        }

        /// <summary>
        /// Joins the message and the data with the data separator. A range is converted to CSV, and
        /// a single value is sent as its text.
        /// </summary>
        [ExcelFunction(Name = "ArcAssistant.Data", Description = "Makes a request to Arc Assistant and provide data array")]
        public static object ArcAssistantData(
            [ExcelArgument(Name = "Message", Description = "Text message to Arc Assistant")] string message,
            [ExcelArgument(Name = "Data Array", Description = "Data array")] object data,
            [ExcelArgument(Name = "Max Tokens", Description = "Optional. Max tokens for generating response. Value between 1 and 2048")] object maxTokens,
            [ExcelArgument(Name = "Temperature", Description = "Optional. Temperature. Value between 0 and 2")] object temperature)
        {

            // Return value if AddinInfo.IsValid = False
            if (!AddIn.AddinInfo.IsValid)
            {
                return Localization.Messages.AddInInvalidText();
            }

            if (((ExcelDna.Integration.ExcelDnaUtil.IsInFunctionWizard())))
            {
                return Localization.Messages.DefaultText();
            }

            if (!Available())
            {
                return Localization.Messages.AssistantUnavailableText();
            }

            string messageString;
            if (data is Array)
            {
                messageString = $"{message}{Localization.Messages.DataSeparator()}{FunctionHelper.ConvertExcelArrayToCSV(data)}";
            }
            else
            {
                messageString = $"{message}{Localization.Messages.DataSeparator()}{data?.ToString() ?? Localization.Messages.DefaultText()}";
            }

            return ArcAssistantRequest(Localization.Messages.AssistantDataLogDescription(), messageString, maxTokens, temperature);
        }

        /// <summary>
        /// False when options have not been loaded, so the functions report the assistant as
        /// unavailable instead of reading AIAPIKey from null options.
        /// </summary>
        private static bool Available()
        {
            return AddIn.AddinOptions != null && AddIn.AddinOptions.EnableArcAssistant;
        }

        private static object ArcAssistantRequest(string logDescription, string data, object maxTokens, object temperature)
        {
            // A missing or unparsable temperature becomes 1, and a missing or unparsable token
            // count becomes 0.
            float tempValue = GetFloatParameter(temperature, 1f);
            int tokensValue = GetIntParameter(maxTokens, 0);

            try
            {
                // Use a stable, collision-resistant cache key
                string cacheKey = BuildRequestCacheKey(data, tokensValue, tempValue);

                // Return cached result when available
                if (_requestResultCache.TryGetValue(cacheKey, out string cachedResult))
                {
                    AddIn.Trace(Localization.Messages.CachedRequestTrace(), logDescription);
                    return cachedResult;
                }

                AddIn.Trace(Localization.Messages.RequestTrace(), logDescription);

                string apiKey = AddIn.AddinOptions.AIAPIKey;

                // First throws when no instance is registered. The catch below turns that into
                // #VALUE!, and nothing is cached.
                var instance = Instances.Current.First().Value;

                string result = instance.ArcAssistantRequest(apiKey, data, tokensValue, tempValue);

                // If two identical calls miss the cache at the same time, both send a request and
                // TryAdd keeps the first reply.
                _requestResultCache.TryAdd(cacheKey, result);

                return result;
            }
            catch (Exception e)
            {
                AddIn.Error(e, Localization.Messages.RequestErrorText(), logDescription);
                return ExcelError.ExcelErrorValue;
            }
        }

        /// <summary>
        /// Parses the argument's text with the current culture. A number 0.7 parses back to 0.7,
        /// while text such as abc or an omitted argument gives the default.
        /// </summary>
        private static float GetFloatParameter(object value, float defaultValue)
        {
            if (value is ExcelMissing)
            {
                return defaultValue;
            }

            if (!float.TryParse(value?.ToString() ?? Localization.Messages.DefaultText(), out float result))
            {
                return defaultValue;
            }

            return result;
        }

        /// <summary>
        /// Excel passes numbers as doubles. So 100 parses to 100, but 100.5 fails int parsing and
        /// gives the default, and TRUE fails as well.
        /// </summary>
        private static int GetIntParameter(object value, int defaultValue)
        {
            if (value is ExcelMissing)
            {
                return defaultValue;
            }

            if (!int.TryParse(value?.ToString() ?? Localization.Messages.DefaultText(), out var result))
            {
                return defaultValue;
            }

            return result;
        }

        /// <summary>
        /// Joins the prompt, the token count and the formatted temperature with the key separator,
        /// then hashes the UTF-8 bytes with SHA-256. Each of the 32 hash bytes is appended in the
        /// hex byte format, so the key length does not grow with the prompt.
        /// </summary>
        private static string BuildRequestCacheKey(string data, int maxTokens, float temperature)
        {
            // Combine deterministic parts and hash them
            string combined = data + Localization.Messages.CacheKeySeparator() + maxTokens.ToString() + Localization.Messages.CacheKeySeparator() + temperature.ToString(Localization.Messages.TemperatureFormat());
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(combined));
                var sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString(Localization.Messages.HexByteFormat()));
                }
                return sb.ToString();
            }
        }
    }
}
