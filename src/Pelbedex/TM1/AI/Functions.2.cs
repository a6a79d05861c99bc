/*
 * Excel worksheet functions send a text prompt, optionally with a range converted to CSV, through
 * the request method of the first entry in Instances.Current and return the reply text. Successful
 * replies are cached for the life of the process in a concurrent dictionary. The key is a SHA-256
 * hex digest of prompt, max tokens and temperature, so recalculating with the same inputs reuses
 * the reply. Failures return #VALUE! and are not cached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Pelbedex.TM1.API;
using ExcelDna.Integration;

namespace Pelbedex.TM1.AI
{
    public static class Functions
    {
        /// <summary>
        /// Only TryGetValue and TryAdd touch it, so entries are never removed.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> Cache = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        [ExcelFunction(Name = "ArcAssistant", Description = "Makes a request to Arc Assistant")]
        public static object ArcAssistant(
            [ExcelArgument(Name = "Message", Description = "Text message to Arc Assistant")] object message,
            [ExcelArgument(Name = "Max Tokens", Description = "Optional. Max tokens for generating response. Value between 1 and 2048")] object maxTokens,
            [ExcelArgument(Name = "Temperature", Description = "Optional. Temperature. Value between 0 and 2")] object temperature)
        {
            // Returns a message instead of sending when AddIn.ali.IsValid is false. It returns
            // early while the Function Arguments wizard is open, so editing arguments sends no
            // requests.
            if (!AddIn.ali.IsValid) return Localization.Messages.Lm();
            if (ExcelDnaUtil.IsInFunctionWizard()) return Localization.Messages.y();
            // A range argument arrives as an array and is sent as CSV after a fixed prefix; any
            // other value is sent as its text.
            var prompt = message is System.Array ? Localization.Messages.LN() + FunctionHelper.ConvertExcelArrayToCSV(message, 0) : message?.ToString() ?? Localization.Messages.y();
            return CreateRequest(Localization.Messages.Ln(), prompt, maxTokens, temperature);
        }

        [ExcelFunction(Name = "ArcAssistant.Data", Description = "Makes a request to Arc Assistant and provide data array")]
        public static object ArcAssistantData(
            [ExcelArgument(Name = "Message", Description = "Text message to Arc Assistant")] string message,
            [ExcelArgument(Name = "Data Array", Description = "Data array")] object data,
            [ExcelArgument(Name = "Max Tokens", Description = "Optional. Max tokens for generating response. Value between 1 and 2048")] object maxTokens,
            [ExcelArgument(Name = "Temperature", Description = "Optional. Temperature. Value between 0 and 2")] object temperature)
        {
            if (!AddIn.ali.IsValid) return Localization.Messages.Lm();
            if (ExcelDnaUtil.IsInFunctionWizard()) return Localization.Messages.y();
            // Message and data are joined with Localization.Messages.Fk(), and a null message adds
            // nothing to the concatenation.
            var prompt = message + Localization.Messages.Fk() + (data is System.Array ? FunctionHelper.ConvertExcelArrayToCSV(data, 0) : data?.ToString() ?? Localization.Messages.y());
            return CreateRequest(Localization.Messages.LO(), prompt, maxTokens, temperature);
        }

        private static object CreateRequest(string functionName, string prompt, object maxTokens, object temperature)
        {
            float actualTemp = ParseTemperature(temperature);
            int actualMaxTokens = ParseMaxTokens(maxTokens);

            try
            {
                var cacheKey = BuildCacheKey(prompt, actualMaxTokens, actualTemp);
                // A cache hit returns without any request; functionName serves only for tracing.
                if (Cache.TryGetValue(cacheKey, out var cachedValue))
                {
                    AddIn.Trace(functionName + Localization.Messages.Lo());
                    return cachedValue;
                }

                AddIn.Trace(functionName + Localization.Messages.LP());

                var aiKey = AddIn.Settings.AIAPIKey;
                // First() throws when Instances.Current is empty, which reaches the catch and
                // yields #VALUE!.
                string response = Instances.Current.First().Value.ArcAssistantRequest(aiKey, prompt, actualMaxTokens, actualTemp);
                // If two calculations with the same key race, TryAdd keeps the first reply, but
                // each caller still gets its own.
                Cache.TryAdd(cacheKey, response);

                return response;
            }
            catch (Exception ex)
            {
                AddIn.Error(ex, Localization.Messages.Lp());
                return ExcelError.ExcelErrorValue;
            }
        }

        private static float ParseTemperature(object value, float defaultValue = 1f)
        {
            // An omitted argument, or text that does not parse in the current culture, gives 1. No
            // range check is applied, so 5 passes through as 5.
            if (value is ExcelMissing) return defaultValue;
            return float.TryParse(value?.ToString() ?? Localization.Messages.y(), out var temp) ? temp : defaultValue;
        }

        private static int ParseMaxTokens(object value, int defaultValue = 0)
        {
            // Excel passes numbers as doubles: 256 becomes the text "256" and parses, while 256.5
            // fails and gives the default 0.
            if (value is ExcelMissing) return defaultValue;
            return int.TryParse(value?.ToString() ?? Localization.Messages.y(), out var tokens) ? tokens : defaultValue;
        }

        private static string BuildCacheKey(string prompt, int maxTokens, float temperature)
        {
            // Max tokens and temperature are in the key, so the same prompt with other settings
            // gets its own entry.
            var rawKey = string.Concat(prompt, Localization.Messages.LQ(), maxTokens, Localization.Messages.LQ(), temperature.ToString(Localization.Messages.Lq()));
            using (SHA256 sha256 = SHA256.Create())
            {
                var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawKey));
                // SHA-256 yields 32 bytes, so the capacity is 64 characters, two per byte.
                var sb = new StringBuilder(hashBytes.Length * 2);
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    sb.Append(hashBytes[i].ToString(Localization.Messages.LR()));
                }
                return sb.ToString();
            }
        }
    }
}
