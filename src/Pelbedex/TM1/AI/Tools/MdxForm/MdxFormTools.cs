/*
 * Holds the shared helpers behind the assistant's report-form tools. ResolveInstance picks the
 * logged-in server connection, and ResolveAxesAsync, FindCubeDimension and ReadAxisMember read a
 * cube's dimensions and the members that a checked form puts on its axes. NormalizeKey and
 * ComputeEditDistance support loose name matching, and the two payload builders turn dimension and
 * element pairs into tool-description JSON. The nested classes carry a form's connection, parsed
 * query, check result, names and tool result between these steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Pelbedex.TM1.API;
using Pelbedex.TM1.AI;
using Pelbedex.TM1.AI.Tools.Slice;
using Newtonsoft.Json.Linq;
using Messages = Localization.Messages;
using Tuple = System.Tuple;

namespace Pelbedex.TM1.AI.Tools.MdxForm
{
    public static partial class MdxFormTools
    {
        /// <summary>
        /// Built once from the localized pattern text and compiled case-insensitive, so every call
        /// shares one instance.
        /// </summary>
        private static readonly Regex ValidNamePattern = new Regex(Messages.ValidNamePatternText(), RegexOptions.IgnoreCase);

        #region Tool schemas

        /// <summary>
        /// Each pair becomes an object with a dimension key (Item1) and an element key (Item2)
        /// under the parameters key; the description embeds both the body name and the required
        /// property name.
        /// </summary>
        private static JObject BuildSetPayload(string body, IEnumerable<Tuple<string, string>> refProperties, string requiredBodyProperty)
        {
            JObject root = new JObject();
            root[Messages.FUNCTION()] = Messages.Function();
            root[Messages.NAME()] = body;
            root[Messages.PARAMETERS()] = new JArray(refProperties.Select(p => new JObject
            {
                [Messages.DIMENSION()] = p.Item1,
                [Messages.ELEMENT()] = p.Item2,
            }));
            root[Messages.DESCRIPTION()] = Messages.Body() + body + Messages.SchemaSelectDescriptionResult() + requiredBodyProperty + Messages.SchemaRequiredDescriptionResult();
            return root;
        }

        /// <summary>
        /// Same shape as BuildSetPayload, but it uses the named function text, puts the pairs under
        /// the items key and uses the named description pieces.
        /// </summary>
        private static JObject BuildNamedPayload(string body, IEnumerable<Tuple<string, string>> refProperties, string requiredBodyProperty)
        {
            JObject root = new JObject();
            root[Messages.FUNCTION()] = Messages.NamedFunction();
            root[Messages.NAME()] = body;
            root[Messages.ITEMS()] = new JArray(refProperties.Select(p => new JObject
            {
                [Messages.DIMENSION()] = p.Item1,
                [Messages.ELEMENT()] = p.Item2,
            }));
            root[Messages.DESCRIPTION()] = Messages.NamedBody() + body + Messages.NamedSelectDescriptionResult() + requiredBodyProperty + Messages.NamedRequiredDescriptionResult();
            return root;
        }

        #endregion

        /// <summary>
        /// Throws when the cube is missing. Otherwise it returns one pair for every cube dimension
        /// that no column already uses, compared case-insensitively. Item2 is the element resolved
        /// from the sliceable axes, with any column-dimension prefix removed. When nothing
        /// resolves, Item2 falls back to the dimension name itself.
        /// </summary>
        private static async Task<List<Tuple<string, string>>> ResolveAxesAsync(Instance instance, IList<MdxFactor> columns, string cubeName)
        {
            Cube cube = instance.Cubes.GetByName(cubeName);
            if (cube == null)
            {
                throw new Exception(Messages.ToolCannotFindCubeInInstanceErrorMessage() + cubeName + Messages.ToolInTM1InstanceNowErrorMessage() + instance.Name);
            }

            AvailableToSliceAxis[] available = AfColumnHelper.GetAvailableToSliceAxis(instance, cube).ToArray();
            return cube.Dimensions.Where(d => columns.All(c => !string.Equals(c.Dimension, d.Name, StringComparison.OrdinalIgnoreCase))).Select(d =>
            {
                string resolved = AfColumnHelper.Resolve(d.Name, available);
                return Tuple.Create(d.Name, resolved != null ? StripDimensionPrefix(columns, resolved) : d.Name);
            }).ToList();
        }

        /// <summary>
        /// The first column whose dimension plus hyphen starts the text wins. The length checks
        /// require the prefix to be longer than one character and some text to remain after it, so
        /// a value equal to the prefix is returned unchanged.
        /// </summary>
        private static string StripDimensionPrefix(IEnumerable<MdxFactor> columns, string resolved)
        {
            foreach (MdxFactor col in columns)
            {
                string dimPrefix = col.Dimension + Messages.Hyphen();
                if (dimPrefix.Length > 1 && resolved.Length > dimPrefix.Length && resolved.StartsWith(dimPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    return resolved.Substring(dimPrefix.Length).Trim();
                }
            }

            return resolved;
        }

        /// <summary>
        /// Normalises a dimension or name for fuzzy matching: keeps letters and digits only,
        /// lower-cased.
        /// </summary>
        private static string NormalizeKey(string text)
        {
            return new string((text ?? Messages.Empty()).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// Levenshtein distance kept in two rolling rows: each cell takes the cheapest of insert,
        /// delete or substitute. For "kitten" and "sitting" this gives 3: two substitutions and one
        /// insertion.
        /// </summary>
        private static int ComputeEditDistance(string a, string b)
        {
            int[] previous = new int[b.Length + 1];
            int[] current = new int[b.Length + 1];

            for (int j = 0; j <= b.Length; j++)
            {
                previous[j] = j;
            }

            for (int i = 1; i <= a.Length; i++)
            {
                current[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
                }

                // Swapping the rows leaves the finished row in previous. Because of this, the
                // result is read from previous and not from current.
                int[] swap = previous;
                previous = current;
                current = swap;
            }

            return previous[b.Length];
        }

        /// <summary>
        /// Uses the name at NewOrder in Ordered only when the index is in range and that entry has
        /// a non-empty name; in every other case it returns Element.
        /// </summary>
        private static string PickAxisElement(AfColumnHelper.AxisTarget target)
        {
            return target.Ordered != null && target.NewOrder >= 0 && target.NewOrder < target.Ordered.Length && target.Ordered[target.NewOrder] != null && !string.IsNullOrEmpty(target.Ordered[target.NewOrder].Name) ? target.Ordered[target.NewOrder].Name : target.Element;
        }

        internal static MdxFactor ToFactor(MdxHeader header)
        {
            // Wraps the member written by MdxWriter.HeaderMember in the localized bracket texts to
            // form a one-member set.
            return new MdxFactor { Dimension = header.Dimension, Hierarchy = header.Hierarchy, Set = Messages.OpenBracket() + MdxWriter.HeaderMember(header) + Messages.CloseBracket() };
        }

        private static string ReadAxisMember(CheckOutcome outcome, MdxAxis axis, int position)
        {
            // A missing parse, check or axis info yields null, as does a position past the first
            // tuple's length.
            MdxCheckResult check = outcome.Parsed == null ? null : outcome.Parsed.Check;
            // Every non-zero axis value reads check axis 1; only zero reads axis 0.
            MdxAxisInfo info = check == null ? null : check.Axis(axis != 0 ? 1 : 0);
            if (info == null || position >= info.FirstTuple.Count)
            {
                return null;
            }

            return info.FirstTuple[position];
        }

        internal static string FindCubeDimension(Instance instance, string cubeName, string dimension)
        {
            try
            {
                // Returns the cube's own spelling of the matching dimension, so callers can pass a
                // name in any case.
                return instance.CubeDimensions(cubeName).FirstOrDefault(d => EqualsIgnoreCase(d, dimension));
            }
            catch
            {
                // Any failure while listing the cube's dimensions is reported the same way as no
                // match.
                return null;
            }
        }

        /// <summary>
        /// The order of checks matters. First there must be a configured instance. A requested name
        /// must then exist and be logged in. With no name given, exactly one logged-in instance is
        /// chosen automatically. If three are configured and two are logged in with no name, the
        /// error lists both names.
        /// </summary>
        internal static Instance ResolveInstance(string requested, out string error)
        {
            error = null;
            Instances all = Instances.Current;
            if (all == null || all.Count == 0)
            {
                error = Messages.NoCredentialsConfigured();
                return null;
            }

            if (!string.IsNullOrWhiteSpace(requested))
            {
                Instance named = all.Values.FirstOrDefault(i => EqualsIgnoreCase(i.Name, requested));
                if (named == null)
                {
                    error = Messages.ToolTM1InstanceNameErrorMessage() + requested + Messages.InConfigurationErrorMessage();
                    return null;
                }

                if (!named.IsLoggedIn)
                {
                    error = Messages.SliceTM1InstanceErrorMessage() + named.Name + Messages.NotLoggedInErrorMessage();
                    return null;
                }

                return named;
            }

            List<Instance> online = all.Values.Where(i => i.IsLoggedIn).ToList();
            if (online.Count == 1)
            {
                return online[0];
            }

            error = online.Count == 0 ? Messages.NoInstancesConnectedMdxForm() : Messages.MultipleInstancesConnected() + String.Join(Messages.Comma(), online.Select(i => i.Name)) + Messages.SpecifyMdxForm();
            return null;
        }

        /// <summary>
        /// Accepts a JSON boolean or a string that parses as a boolean after trimming, so " True "
        /// gives true. Numbers, "yes" and other tokens give null.
        /// </summary>
        internal static bool? ToNullableBool(JToken token)
        {
            if (token == null)
            {
                return null;
            }

            if (token.Type == JTokenType.Boolean)
            {
                return (bool)token;
            }

            if (token.Type == JTokenType.String && bool.TryParse(((string)token).Trim(), out bool parsed))
            {
                return parsed;
            }

            return null;
        }

        /// <summary>
        /// An array keeps its non-blank entries, trimmed. A single non-blank string becomes a
        /// one-item list. Null and every other token type give an empty list.
        /// </summary>
        internal static List<string> ToStringList(JToken token)
        {
            List<string> names = new List<string>();
            if (token == null)
            {
                return names;
            }

            if (token.Type == JTokenType.Array)
            {
                names.AddRange(token.Select(t => (string)t).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()));
            }
            else if (token.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)token))
            {
                names.Add(((string)token).Trim());
            }

            return names;
        }

        /// <summary>
        /// Null or empty gives null. When the element starts with the SliceOf text, the first seven
        /// characters are dropped; otherwise the element comes back unchanged.
        /// </summary>
        private static string StripPrefix(string element)
        {
            if (string.IsNullOrEmpty(element))
            {
                return null;
            }

            return element.StartsWith(Messages.SliceOf()) ? element.Substring(7) : element;
        }

        internal static bool EqualsIgnoreCase(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        internal sealed class FormContext
        {
            public Instance Instance;
            public CheckOutcome Selection;
            public MdxQuery Query;
            public MdxCheckResult CheckResult;
        }

        internal sealed class ActionOutcome
        {
            public ToolResult Result;
            public bool Succeeded;
            public string Message;
        }

        private sealed class FormArguments
        {
            public string CubeName;
            public string ViewName;
            public MdxFormLayout Layout;
            public string Label;
            public string Caption;
            public bool ShowHeaders;
            public bool ShowTitles;
        }

        internal sealed class BuildResult
        {
            public MdxQuery Query;
            private List<string> names;
            public ToolResult Result;

            public BuildResult()
            {
                Names = new List<string>();
            }

            public List<string> Names
            {
                get { return names; }
                private set { names = value; }
            }

            public List<string> Aliases() => Names;
            public List<string> Notes() => Names;
        }

        /// <summary>
        /// Query reads through Parsed, so it is null whenever parsing did not produce a form.
        /// </summary>
        internal sealed class CheckOutcome
        {
            public MdxFormRef FormRef;
            public Instance Instance;
            public ParsedForm Parsed;
            public string Error;

            public MdxQuery Query()
            {
                return Parsed != null ? Parsed.Query : null;
            }
        }

        /// <summary>
        /// As with BuildResult, Names is created in the constructor and only the class itself can
        /// replace it.
        /// </summary>
        internal sealed class DimensionLookupState
        {
            public string DimensionName;
            public string SubsetName;
            private List<string> names;
            public ToolResult Result;

            public DimensionLookupState()
            {
                Names = new List<string>();
            }

            public List<string> Elements() => Names;
            public List<string> ElementNames() => Names;

            public List<string> Names
            {
                get { return names; }
                private set { names = value; }
            }
        }
    }
}
