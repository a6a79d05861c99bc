/*
 * Extends the schema of every tool whose call may need confirmation with a free-text
 * action_summary parameter. Once the model answers, it strips that parameter from each call and
 * keeps the cleaned sentence on the call. The confirmation window then asks Sentence, Action and
 * Arguments for its text. The sentence falls back to the tool's label or name, the action spells
 * out a write's operation and target, and the argument list leaves out what the action already
 * shows. Attach must run before the tools are invoked, or they receive the extra parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Pelbedex.TM1.AI.Tools;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Chat
{
	/// <summary>
	/// The action sentence the assistant writes about its own call, shown in the confirmation
	/// window instead of the raw argument dump (UX-3.3).
	///
	/// The sentence is filled in by the model: every tool that can ask for confirmation is
	/// advertised with an extra parameter, action_summary, carrying a one-sentence
	/// "what this call will change, in plain words". Take strips the parameter off the call
	/// before the tool is invoked, and Attach keeps the sentence on ToolCall.Summary.
	/// </summary>
	public static class ToolSummaries
	{
		public const string ArgumentName = "action_summary";

		// A sentence, not a page.
		public const int MaxLength = 300;

		// A raw JSON value is good enough as an example of what the model passed.
		public const int MaxValueLength = 120;

		private const string Instruction =
			"One short sentence in English, whatever language the conversation is in, telling "
			+ "the user in plain words what this call will change, e.g. 'Replace the DBRW "
			+ "formulas in columns C to F with DBR formulas'. It is shown in the confirmation "
			+ "window, which is in English: no tool names, parameter names or JSON.";

		// Tools whose call can stop for confirmation, so must be able to carry a sentence.
		private static readonly HashSet<string> Targets = new HashSet<string>(StringComparer.Ordinal)
		{
			TM1WriteTools.Name,
			TM1ScriptTools.Name,
			TM1UnitRefreshTools.Name
		};

		// Runs of whitespace, collapsed to a single space.
		private static readonly Regex Newlines = new Regex(@"\s+");

		/// <summary>
		/// True when a call of this tool may stop for confirmation, so it must be able to carry
		/// a sentence.
		/// </summary>
		public static bool MayAskConfirmation(Tools.ToolDefinition tool)
		{
			// The three named tools count even when their definition does not set
			// RequiresConfirmation, because ToolConfirmation.Mutates decides their confirmation
			// per call from their arguments.
			return tool != null && (tool.RequiresConfirmation || Targets.Contains(tool.Name));
		}

		/// <summary>
		/// The tools advertised to the model. Only the confirming tools carry the extra
		/// parameter, so the contract grows by exactly the calls that grow the window.
		/// </summary>
		public static List<Tools.ToolDefinition> Advertise(IEnumerable<Tools.ToolDefinition> tools)
		{
			List<Tools.ToolDefinition> advertised = new List<Tools.ToolDefinition>();

			foreach (Tools.ToolDefinition tool in tools ?? Enumerable.Empty<Tools.ToolDefinition>())
			{
				// Tools that never confirm are passed through as the same instance, unchanged.
				if (!MayAskConfirmation(tool))
				{
					advertised.Add(tool);

					continue;
				}

				// The deep clone keeps the shared definition's schema from ever being changed; a
				// tool without parameters gets a fresh object schema instead.
				JObject parameters = tool.Parameters != null ? (JObject)tool.Parameters.DeepClone() : new JObject();

				if (parameters[SchemaKeys.Type] == null)
				{
					parameters[SchemaKeys.Type] = JsonHelper.TypeObject;
				}

				JObject properties = parameters[SchemaKeys.Properties] as JObject;

				if (properties == null)
				{
					properties = new JObject();
					parameters[SchemaKeys.Properties] = properties;
				}

				// A property already named action_summary is kept as declared rather than
				// overwritten.
				if (properties[ArgumentName] == null)
				{
					properties[ArgumentName] = new JObject
					{
						{ SchemaKeys.Type, JsonHelper.TypeString },
						{ SchemaKeys.Description, Instruction }
					};
				}

				// The new definition copies only these six properties, so the caller's definition
				// keeps its own schema.
				advertised.Add(new Tools.ToolDefinition
				{
					Name = tool.Name,
					Description = tool.Description,
					Parameters = parameters,
					RequiresConfirmation = tool.RequiresConfirmation,
					Category = tool.Category,
					HumanLabel = tool.HumanLabel
				});
			}

			return advertised;
		}

		/// <summary>
		/// Removes the sentence from the call's own arguments (so the tool never sees a
		/// parameter it did not advertise), cleans it and returns it. Null when the model did
		/// not write one.
		/// </summary>
		public static string Take(Tools.ToolCall call)
		{
			if (call == null || call.Arguments == null)
			{
				return null;
			}

			JToken value = call.Arguments[ArgumentName];

			if (value == null)
			{
				return null;
			}

			// The argument is removed before the type check, so even a non-string value never
			// reaches the tool; it just yields no sentence.
			call.Arguments.Remove(ArgumentName);

			if (value.Type != JTokenType.String)
			{
				return null;
			}

			return CleanSentence((string)value);
		}

		// Takes the sentence off every call of a round and keeps it on the call.
		public static void Attach(IList<Tools.ToolCall> calls)
		{
			if (calls == null)
			{
				return;
			}

			foreach (Tools.ToolCall call in calls)
			{
				// Take runs for every call, so the parameter is stripped even when no usable
				// sentence comes back, and Summary is then left as it was.
				string sentence = Take(call);

				if (!string.IsNullOrEmpty(sentence))
				{
					call.Summary = sentence;
				}
			}
		}

		/// <summary>
		/// The sentence the window leads with. The model's one wins; otherwise the tool's
		/// label, otherwise the call's name.
		/// </summary>
		public static string Sentence(Tools.ToolCall call, Tools.ToolDefinition tool)
		{
			if (call != null && !string.IsNullOrWhiteSpace(call.Summary))
			{
				return call.Summary;
			}

			if (tool != null && !string.IsNullOrWhiteSpace(tool.HumanLabel))
			{
				return tool.HumanLabel;
			}

			return call == null ? string.Empty : call.Name;
		}

		/// <summary>
		/// What the call does: for a write, its operation and target; otherwise the tool's
		/// label or name.
		/// </summary>
		public static string Action(Tools.ToolCall call, Tools.ToolDefinition tool)
		{
			if (call != null && call.Name == TM1WriteTools.Name)
			{
				JToken operation = call.Arguments?[AiTools.OperationParam];
				JToken target = call.Arguments?[AiTools.TargetParam];

				// For example, operation "replace" with target "Sheet1!C1:F20" gives "REPLACE
				// Sheet1!C1:F20"; with no target the trailing space is trimmed away.
				return Truncate(
					((IsMissing(operation) ? TM1WriteTools.OperationCheck : ValueText(operation).ToUpperInvariant())
						+ UI.Strings.LiteralSpace
						+ (IsMissing(target) ? string.Empty : ValueText(target))).Trim(),
					MaxLength);
			}

			// For other tools this is the label, else the tool's name, else the call's name.
			return tool?.HumanLabel ?? tool?.Name ?? call?.Name ?? string.Empty;
		}

		/// <summary>The arguments worth showing, without the write's operation and target that
		/// the action above already spells out. Long values are cut.</summary>
		public static List<KeyValuePair<string, string>> Arguments(Tools.ToolCall call)
		{
			List<KeyValuePair<string, string>> shown = new List<KeyValuePair<string, string>>();

			if (call == null || call.Arguments == null)
			{
				return shown;
			}

			foreach (KeyValuePair<string, JToken> argument in call.Arguments)
			{
				if (call.Name == TM1WriteTools.Name
					&& (argument.Key == AiTools.OperationParam || argument.Key == AiTools.TargetParam))
				{
					continue;
				}

				shown.Add(new KeyValuePair<string, string>(
					argument.Key, Truncate(ValueText(argument.Value), MaxValueLength)));
			}

			return shown;
		}

		private static bool IsMissing(JToken value)
		{
			return value == null || value.Type == JTokenType.Null;
		}

		private static string ValueText(JToken value)
		{
			if (IsMissing(value))
			{
				return ChatStrings.ValueEmpty;
			}

			// Numbers, booleans, objects and arrays are serialised compactly, and whitespace
			// inside them is collapsed too.
			if (value.Type != JTokenType.String)
			{
				return Newlines.Replace(value.ToString(Newtonsoft.Json.Formatting.None), UI.Strings.LiteralSpace).Trim();
			}

			string text = Newlines.Replace((string)value, UI.Strings.LiteralSpace).Trim();

			// A string of only whitespace shows the blank marker, which is distinct from the empty
			// marker used for null or missing values.
			return text.Length == 0 ? ChatStrings.ValueBlank : text;
		}

		private static string CleanSentence(string sentence)
		{
			string text = Newlines.Replace(sentence ?? string.Empty, UI.Strings.LiteralSpace).Trim();

			// An all-whitespace sentence gives null, so Attach leaves Summary unset and Sentence
			// falls back to the label or name.
			return text.Length == 0 ? null : Truncate(text, MaxLength);
		}

		private static string Truncate(string text, int maxLength)
		{
			if (text.Length > maxLength)
			{
				// For example, 310 characters with a limit of 300 keep the first 297, with
				// trailing whitespace trimmed, followed by the ellipsis marker.
				return text.Substring(0, maxLength - 3).TrimEnd() + ChatStrings.EllipsisMarker;
			}

			return text;
		}
	}
}
