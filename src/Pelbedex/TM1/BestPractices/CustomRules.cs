/*
 * Loads an administrator's YAML rule file from the active connection's server and turns it into a
 * validated rule set that formula checks consult. CustomRuleProvider.Load fetches the text and
 * hands it to CustomRuleSet.Parse, which deserializes it into the nested YAML model. AddBuiltins
 * then records built-in switches and severities, and AddRules builds each CustomRule through Build
 * and Compile. Anything rejected along the way becomes a line in Problems rather than an
 * exception. Each CustomRule then answers IsViolatedBy for a formula and records whether any of
 * its regexes ran past RegexTimeout, which Summary and Details later report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Pelbedex.TM1.UI;
using RestSharp;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Pelbedex.TM1.BestPractices
{
    /// <summary>
    /// A single admin-defined rule (one block of the rule file).
    /// </summary>
    public sealed class CustomRule
    {
        /// <summary>
        /// Every regex compiled in Compile gets this limit, so one match attempt that runs longer
        /// than 250 ms throws RegexMatchTimeoutException instead of blocking the formula check.
        /// </summary>
        internal static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Pattern, Requires and Excludes regexes for a rule produced by CustomRuleSet.Build are
        /// never null, because Build discards a rule as soon as Compile reports any problem.
        /// </summary>
        private Regex patternRegex;
        private List<Regex> requireRegexes = new List<Regex>();
        private List<Regex> excludeRegexes = new List<Regex>();

        /// <summary>Stable identifier, e.g. "NoSkipcheck". Must not collide with a built-in rule.</summary>
        public string Id { get; internal set; }
        /// <summary>Issue Type the rule reports under.</summary>
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        /// <summary>What the developer should do about it.</summary>
        public string Remedy { get; internal set; }
        public RuleSeverity Severity { get; internal set; }
        /// <summary>Match against the formula with string literals replaced, so quoted text can't trigger it.</summary>
        public bool StripStrings { get; internal set; }

        internal Regex GetPatternRegex() { return patternRegex; }
        internal void SetPatternRegex(Regex pattern) { patternRegex = pattern; }
        internal List<Regex> GetRequireRegexes() { return requireRegexes; }
        internal void SetRequireRegexes(List<Regex> regexes) { requireRegexes = regexes; }
        internal List<Regex> GetExcludeRegexes() { return excludeRegexes; }
        internal void SetExcludeRegexes(List<Regex> regexes) { excludeRegexes = regexes; }

        /// <summary>
        /// Once set to true this flag is never cleared, so a rule that timed out stays listed in
        /// TimedOutRules for the life of this instance.
        /// </summary>
        public bool TimedOut { get; private set; }

        /// <summary>True when the formula matches the pattern, every Requires regexp, and no Excludes regexp.</summary>
        public bool IsViolatedBy(string formula, string formulaWithoutStrings)
        {
            // The caller supplies both forms of the formula, and the rule picks one; for example,
            // with StripStrings true, a pattern that matches only inside quoted text finds
            // nothing.
            string text = StripStrings ? formulaWithoutStrings : formula;
            if (string.IsNullOrEmpty(text))
            {
                // A null or empty formula never counts as a violation and never runs any regex.
                return false;
            }

            try
            {
                // The && operators short-circuit: Requires regexes run only after the main pattern
                // matches, and Excludes run only after every Requires regex matches, so a rule
                // with no Requires or Excludes reduces to the pattern alone.
                return GetPatternRegex().IsMatch(text)
                    && GetRequireRegexes().All(r => r.IsMatch(text))
                    && !GetExcludeRegexes().Any(r => r.IsMatch(text));
            }
            catch (RegexMatchTimeoutException)
            {
                // A pattern that doesn't return within RegexTimeout (catastrophic backtracking) is treated
                // as not matching, and flagged so it can be reported.
                TimedOut = true;
                return false;
            }
        }
    }

    /// <summary>
    /// Admin authoring can switch built-in rules off or change their severity, and add new ones. A rule with a
    /// broken regexp, an id that collides with a built-in one, or an Issue Type already in use is skipped and
    /// reported in <see cref="Problems"/>.
    /// </summary>
    public sealed class CustomRuleSet
    {
        /// <summary>The highest YAML schema version this add-in understands.</summary>
        public const int SupportedVersion = 1;

        /// <summary>
        /// Only rules that passed every check in AddRules are kept here, in the order they appear
        /// in the file.
        /// </summary>
        private readonly List<CustomRule> rules = new List<CustomRule>();
        private readonly List<string> problems = new List<string>();
        /// <summary>
        /// Both built-in lookups ignore case, so a built-in listed as "ruleid" and one listed as
        /// "RuleId" in the file affect the same built-in.
        /// </summary>
        private readonly HashSet<string> disabledBuiltins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RuleSeverity> builtinSeverity = new Dictionary<string, RuleSeverity>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Because of the lower-case naming convention, YAML keys must be written as the property
        /// name in lower case, such as stripstrings or casesensitive. Unknown keys are ignored
        /// silently instead of failing the whole file.
        /// </summary>
        private static readonly IDeserializer Deserializer = new DeserializerBuilder()
            .WithNamingConvention(LowerCaseNamingConvention.Instance)
            .IgnoreUnmatchedProperties()
            .Build();

        /// <summary>
        /// A shared instance with no rules, no problems and every built-in enabled at Warning
        /// severity.
        /// </summary>
        public static readonly CustomRuleSet Empty = new CustomRuleSet();

        public List<CustomRule> Rules { get { return rules; } }
        public List<string> Problems { get { return problems; } }

        /// <summary>
        /// Any id the file did not disable counts as enabled, including ids the file never
        /// mentions.
        /// </summary>
        public bool IsBuiltinEnabled(string builtinId) { return !disabledBuiltins.Contains(builtinId); }
        public RuleSeverity BuiltinSeverity(string builtinId)
        {
            RuleSeverity severity;
            // A built-in with no severity in the file falls back to Warning.
            return builtinSeverity.TryGetValue(builtinId, out severity) ? severity : RuleSeverity.Warning;
        }

        public IEnumerable<CustomRule> TimedOutRules { get { return Rules.Where(r => r.TimedOut); } }

        /// <summary>Where the rules came from: Arc, not configured there, or unavailable.</summary>
        public CustomRuleSource Source { get; set; }

        /// <summary>
        /// Why the rules are unavailable.
        /// </summary>
        public string UnavailableReason { get; set; }

        /// <summary>Number of admin rules running, and how many are unusable.</summary>
        public string Summary
        {
            get
            {
                string activity;
                switch (Source)
                {
                    case CustomRuleSource.Arc:
                        // Only rules that were accepted are counted; rejected entries appear in
                        // Problems instead.
                        activity = string.Format(Localization.Messages.CustomRuleSummaryRunning(), Rules.Count);
                        break;
                    case CustomRuleSource.Unavailable:
                        activity = Localization.Messages.CustomRuleSummaryNotUsed();
                        break;
                    // NotConfigured, and any other source, gives no activity text, so the summary
                    // is null unless something is unusable.
                    default:
                        activity = null;
                        break;
                }

                // Both rejected entries and rules that timed out count as unusable. For example, a
                // server-loaded set with 4 rules, 2 problems and 1 timed-out rule reports 3.
                int unusable = Problems.Count + TimedOutRules.Count();
                if (unusable == 0)
                {
                    return activity;
                }

                string warning = unusable == 1
                    ? Localization.Messages.CustomRuleSummaryOneIssue()
                    : string.Format(Localization.Messages.CustomRuleSummaryIssues(), unusable);
                // When there is no activity text, the warning gets its own prefix; otherwise the
                // warning is appended to the activity text after the separator.
                return activity == null ? Localization.Messages.CustomRuleSummaryIssuesPrefix() + warning : activity + Localization.Messages.CustomRuleSummarySeparator() + warning;
            }
        }

        /// <summary>Detail lines: why the rules are unavailable, the problems found and the slow rules.</summary>
        public List<string> Details
        {
            get
            {
                var lines = new List<string>();
                if (!string.IsNullOrEmpty(UnavailableReason))
                {
                    lines.Add(Localization.Messages.CustomRuleDetailReason() + UnavailableReason);
                }
                // Detail lines come in a fixed order: the unavailable reason first, then the
                // problems in the order found, then one line per timed-out rule showing the
                // timeout in milliseconds.
                lines.AddRange(Problems);
                foreach (var rule in TimedOutRules)
                {
                    lines.Add(string.Format(Localization.Messages.CustomRuleDetailSlow(), rule.Id, CustomRule.RegexTimeout.TotalMilliseconds));
                }
                return lines;
            }
        }

        /// <summary>
        /// Parses and validates the file. A file that can't be read yields <see cref="Problems"/> and no rules.
        /// </summary>
        public static CustomRuleSet Parse(string yaml)
        {
            var set = new CustomRuleSet();
            // Empty or whitespace-only text yields an empty set with no problems, so it behaves as
            // if no rules were configured.
            if (string.IsNullOrWhiteSpace(yaml))
            {
                return set;
            }

            RuleFile file;
            try
            {
                file = Deserializer.Deserialize<RuleFile>(yaml);
            }
            catch (Exception e)
            {
                // Any deserialization failure stops the whole file, so none of its built-in
                // changes or rules take effect.
                set.Problems.Add(Localization.Messages.CustomRuleParseError() + FirstLine(e));
                return set;
            }

            // A document that deserializes to nothing, such as one containing only comments, is
            // treated like empty input.
            if (file == null)
            {
                return set;
            }

            // A newer version is reported but not rejected, so the file is still read as far as
            // this schema allows. A missing version deserializes to 0 and passes.
            if (file.Version > SupportedVersion)
            {
                set.Problems.Add(string.Format(Localization.Messages.CustomRuleVersionUnsupported(), file.Version, SupportedVersion));
            }

            // Built-in changes and custom rules are validated independently, so a problem in one
            // section does not block the other.
            set.AddBuiltins(file.Builtins);
            set.AddRules(file.Rules);
            return set;
        }

        private void AddBuiltins(Dictionary<string, BuiltinChange> builtins)
        {
            if (builtins == null)
            {
                return;
            }

            foreach (var item in builtins)
            {
                // An unknown built-in id is reported together with the full list of valid ids and
                // is otherwise ignored.
                if (!BestPracticeAnalyzer.IsBuiltinRuleId(item.Key))
                {
                    problems.Add(Localization.Messages.CustomRuleBuiltin() + item.Key + Localization.Messages.CustomRuleKnownIds() + string.Join(Localization.Messages.CustomRuleIdSeparator(), BestPracticeAnalyzer.BuiltinRuleIds) + Localization.Messages.CustomRuleClose());
                    continue;
                }
                BuiltinChange change = item.Value;
                if (change == null)
                {
                    continue;
                }

                // Only an explicit false disables a built-in; true or an omitted value leaves it
                // as it is, and nothing here re-enables a built-in.
                if (change.Enabled == false)
                {
                    disabledBuiltins.Add(item.Key);
                }

                if (!string.IsNullOrWhiteSpace(change.Severity))
                {
                    RuleSeverity level;
                    if (TryParseSeverity(change.Severity, out level))
                    {
                        // Later keys overwrite earlier ones here, because the dictionary ignores
                        // case.
                        builtinSeverity[item.Key] = level;
                    }
                    else
                    {
                        // A severity that cannot be parsed leaves the built-in at its earlier or
                        // default severity, but any enabled: false in the same block has already
                        // been applied.
                        problems.Add(Localization.Messages.CustomRuleBuiltin() + item.Key + Localization.Messages.CustomRuleUnknownSeverity() + change.Severity + Localization.Messages.CustomRuleValid());
                    }
                }
            }
        }

        private void AddRules(List<RuleEntry> entries)
        {
            if (entries == null)
            {
                return;
            }

            // Ids are unique within one file and ignore case, so "NoSkip" and "noskip" collide,
            // and the first one wins.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The name set starts with the built-in labels, so a custom Name or an Id used as the
            // name that equals a built-in Issue Type is rejected just like a repeated custom one.
            var names = new HashSet<string>(BestPracticeAnalyzer.BuiltinRuleLabels, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < entries.Count; i++)
            {
                RuleEntry entry = entries[i];
                if (entry == null)
                {
                    continue;
                }
                // Entries without an id are named by their 1-based position, so the third entry in
                // the list reads as entry 3.
                string where = string.IsNullOrWhiteSpace(entry.Id) ? string.Format(Localization.Messages.CustomRuleEntryPrefix(), i + 1) : Localization.Messages.CustomRuleQuotePrefix() + entry.Id.Trim() + Localization.Messages.CustomRuleQuoteSuffix();

                string problem;
                CustomRule rule = Build(entry, out problem);
                if (rule == null)
                {
                    // A rule returned as null with no problem is a disabled rule, and it is
                    // skipped without any report.
                    if (problem != null)
                    {
                        problems.Add(where + Localization.Messages.CustomRuleColon() + problem);
                    }
                    continue;
                }
                // The id is checked before the name, so an entry that repeats both is reported
                // only as a duplicate id.
                if (!ids.Add(rule.Id))
                {
                    problems.Add(where + Localization.Messages.CustomRuleDuplicateId());
                    continue;
                }
                if (!names.Add(rule.Name))
                {
                    problems.Add(where + Localization.Messages.CustomRuleDuplicateType() + rule.Name + Localization.Messages.CustomRuleRenameHint());
                    continue;
                }
                rules.Add(rule);
            }
        }

        /// <summary>
        /// Checks run in a fixed order: id, clash with a built-in id, pattern, severity, enabled,
        /// and then the regexes. The first failure returns null with a problem. A disabled entry
        /// returns null with no problem after its id, pattern and severity have been checked, so it
        /// still reports those errors but never reserves its id.
        /// </summary>
        private static CustomRule Build(RuleEntry entry, out string problem)
        {
            problem = null;
            if (string.IsNullOrWhiteSpace(entry.Id))
            {
                problem = Localization.Messages.CustomRuleMissingId();
                return null;
            }
            if (BestPracticeAnalyzer.IsBuiltinRuleId(entry.Id.Trim()))
            {
                problem = Localization.Messages.CustomRuleBuiltinCollision();
                return null;
            }
            if (string.IsNullOrWhiteSpace(entry.Pattern))
            {
                problem = Localization.Messages.CustomRuleMissingPattern();
                return null;
            }

            RuleSeverity severity = RuleSeverity.Warning;
            // An omitted severity keeps the Warning default, while an unrecognized one rejects the
            // whole rule.
            if (!string.IsNullOrWhiteSpace(entry.Severity) && !TryParseSeverity(entry.Severity, out severity))
            {
                problem = Localization.Messages.CustomRuleUnknownSeverityBare() + entry.Severity + Localization.Messages.CustomRuleValid();
                return null;
            }

            if (entry.Enabled == false)
            {
                return null;
            }

            var options = RegexOptions.CultureInvariant;
            // Matching ignores case unless casesensitive is explicitly true.
            if (entry.CaseSensitive != true)
            {
                options |= RegexOptions.IgnoreCase;
            }

            var rule = new CustomRule
            {
                Id = entry.Id.Trim(),
                Name = string.IsNullOrWhiteSpace(entry.Name) ? entry.Id.Trim() : entry.Name.Trim(),
                Description = entry.Description?.Trim(),
                Remedy = entry.Remedy?.Trim(),
                Severity = severity,
                StripStrings = entry.StripStrings != false
            };

            // Every regex is compiled even after an earlier one fails, but the problem argument
            // keeps only the first failure, and any failure discards the rule.
            rule.SetPatternRegex(Compile(Localization.Messages.CustomRulePattern(), entry.Pattern, options, ref problem));
            foreach (string require in entry.Requires ?? new List<string>())
            {
                rule.GetRequireRegexes().Add(Compile(Localization.Messages.CustomRuleRequires(), require, options, ref problem));
            }
            foreach (string exclude in entry.Excludes ?? new List<string>())
            {
                rule.GetExcludeRegexes().Add(Compile(Localization.Messages.CustomRuleExcludes(), exclude, options, ref problem));
            }

            return problem == null ? rule : null;
        }

        private static Regex Compile(string field, string pattern, RegexOptions options, ref string problem)
        {
            // An empty Requires or Excludes entry is reported as blank. The main pattern never
            // reaches this branch empty, because Build has already rejected a blank one.
            if (string.IsNullOrEmpty(pattern))
            {
                // Problem is written only while it is still null, so the message always describes
                // the first bad regex.
                if (problem == null)
                {
                    problem = field + Localization.Messages.CustomRuleBlank();
                }
                return null;
            }
            try
            {
                // An invalid regex syntax makes the constructor throw ArgumentException, which is
                // turned into a problem line that quotes the pattern and the parser's message.
                return new Regex(pattern, options, CustomRule.RegexTimeout);
            }
            catch (ArgumentException e)
            {
                if (problem == null)
                {
                    problem = field + Localization.Messages.CustomRuleInvalidRegex() + pattern + Localization.Messages.CustomRuleInvalidRegexReason() + e.Message;
                }
                return null;
            }
        }

        private static bool TryParseSeverity(string value, out RuleSeverity severity)
        {
            // Matching trims the value and ignores case, so " ERROR " parses as Error. Anything
            // else fails and sets the out value to Warning.
            switch (value.Trim().ToLowerInvariant())
            {
                case "error": severity = RuleSeverity.Error; return true;
                case "warning": severity = RuleSeverity.Warning; return true;
                case "info": severity = RuleSeverity.Info; return true;
                default: severity = RuleSeverity.Warning; return false;
            }
        }

        private static string FirstLine(Exception e)
        {
            // Adds the inner exception's message after a separator when there is one, because YAML
            // errors often carry the useful detail there.
            string message = e.Message;
            if (e.InnerException != null && !string.IsNullOrEmpty(e.InnerException.Message))
            {
                message = message + Localization.Messages.CustomRuleReasonSeparator() + e.InnerException.Message;
            }
            return message;
        }

        #region YAML model

        public sealed class RuleFile
        {
            public int Version { get; set; }
            public Dictionary<string, BuiltinChange> Builtins { get; set; }
            public List<RuleEntry> Rules { get; set; }
        }

        public sealed class BuiltinChange
        {
            /// <summary>
            /// This is nullable so that an omitted key can be told apart from an explicit false.
            /// </summary>
            public bool? Enabled { get; set; }
            public string Severity { get; set; }
        }

        public sealed class RuleEntry
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Remedy { get; set; }
            public string Severity { get; set; }
            /// <summary>
            /// Enabled, StripStrings and CaseSensitive are nullable so that Build can apply its own
            /// default when the key is omitted.
            /// </summary>
            public bool? Enabled { get; set; }
            public string Pattern { get; set; }
            public List<string> Requires { get; set; }
            public List<string> Excludes { get; set; }
            public bool? StripStrings { get; set; }
            public bool? CaseSensitive { get; set; }
        }

        #endregion
    }

    /// <summary>
    /// Fetches the rule file from the Arc best-practices endpoint and validates it.
    /// </summary>
    public static class CustomRuleProvider
    {
        private const string EndpointPath = "_api/slice/best-practices";
        /// <summary>
        /// This value is in milliseconds and covers the whole request.
        /// </summary>
        private const int RequestTimeout = 3000;

        /// <summary>Requests the rule file from Arc, validating what it returns.</summary>
        public static CustomRuleSet Load()
        {
            string problem;
            Exception failure = null;
            // The server URL comes from the active connection, and without one no request is made.
            string url = AddIn.GetActiveConnection()?.UrlInUse;
            if (string.IsNullOrWhiteSpace(url))
            {
                problem = Localization.Messages.CustomRuleNoEndpoint();
            }
            else
            {
                try
                {
                    var client = new RestClient(url);
                    client.Timeout = RequestTimeout;
                    // The request path and the header come from localized messages.
                    var request = new RestRequest(Localization.Messages.CustomRuleEndpointPath(), Method.GET);
                    request.AddHeader(Localization.Messages.CustomRuleRequestHeaderName(), Localization.Messages.CustomRuleRequestHeaderValue());
                    IRestResponse response = client.Execute(request);
                    // Only a 200 response is parsed. Its problems are logged through Report, and
                    // the set is returned even if every rule was rejected.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        CustomRuleSet set = CustomRuleSet.Parse(response.Content);
                        set.Source = CustomRuleSource.Arc;
                        Report(set);
                        return set;
                    }
                    // A 404 response means no rule file is set up on the server, which is logged
                    // as information and not treated as a failure.
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        AddIn.Info(Localization.Messages.CustomRuleFileAbsent(), url);
                        return new CustomRuleSet { Source = CustomRuleSource.NotConfigured };
                    }
                    // A response that did not complete, such as a timeout or a refused connection,
                    // has no meaningful status code, so the transport error message is used
                    // instead.
                    if (response.ResponseStatus != ResponseStatus.Completed)
                    {
                        problem = response.ErrorMessage ?? response.ResponseStatus.ToString();
                    }
                    else
                    {
                        problem = string.Format(Localization.Messages.CustomRuleUnexpectedStatus(), (int)response.StatusCode, response.StatusDescription);
                    }
                }
                catch (Exception e)
                {
                    problem = e.Message;
                    failure = e;
                }
            }

            // A missing connection is logged only at debug level, while a failed request is logged
            // as a warning that includes the reason.
            if (string.IsNullOrWhiteSpace(url))
            {
                AddIn.Debug(Localization.Messages.CustomRuleNoEndpointLog());
            }
            else
            {
                // Surface the underlying exception so an unreachable endpoint is diagnosable from the log file.
                if (failure != null)
                {
                    AddIn.Warn(failure, Localization.Messages.CustomRuleEndpointUnreachable(), problem);
                }
                else
                {
                    AddIn.Warn(Localization.Messages.CustomRuleEndpointUnreachable(), problem);
                }
            }
            // Every failure path ends here, returning a set with no rules whose Details start with
            // the reason.
            return new CustomRuleSet { Source = CustomRuleSource.Unavailable, UnavailableReason = problem };
        }

        /// <summary>
        /// Only parse and validation problems are logged here. Timed-out rules can appear only
        /// after formulas have been checked against the rules.
        /// </summary>
        private static void Report(CustomRuleSet set)
        {
            foreach (string problem in set.Problems)
            {
                AddIn.Warn(Localization.Messages.CustomRuleInvalid(), problem);
            }
        }
    }
}
