/*
 * Reads a tool call's arguments to decide whether the call must wait for the user, and builds the
 * key the approval UI deduplicates on. Write, script and unit-refresh calls are judged by their
 * own arguments, and every other tool falls back to its definition's RequiresConfirmation flag.
 * Keys normalise case and spacing, so calls that differ only in those coincide.
 */
using System;
using Pelbedex.TM1.AI.Tools;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.AI.Chat
{
	/// <summary>
	/// Whether a tool call needs the user's word before it runs (UX-1.2).
	///
	/// Mutates decides from the call: a write asks unless it only checks, a script asks unless
	/// it only exports, and the unit refresh asks when it would stop threads.
	/// </summary>
	public static class ToolConfirmation
	{
		public static bool Mutates(Tools.ToolCall call, ToolDefinition def)
		{
			if (call != null && call.Name == TM1WriteTools.Name)
			{
				// A missing operation counts as the check operation, so a write without one does
				// not ask; the comparison ignores case.
				return !((string)call.Arguments?[AiTools.OperationParam] ?? TM1WriteTools.OperationCheck)
					.Equals(TM1WriteTools.OperationCheck, StringComparison.OrdinalIgnoreCase);
			}

			if (call != null && call.Name == TM1ScriptTools.Name)
			{
				return Mode(call) != TM1ScriptTools.ModeExport;
			}

			if (call != null && call.Name == TM1UnitRefreshTools.Name)
			{
				// Only a JSON true asks for confirmation; the string "true" or a missing value
				// runs without asking.
				return StopsThreads(call);
			}

			return def != null && def.RequiresConfirmation;
		}

		/// <summary>
		/// The public-subsets setting and the given side setting, without spaces and in lower
		/// case, joined into one key part.
		/// </summary>
		private static string Selection(Tools.ToolCall call, string sideParam)
		{
			string all = ((string)call.Arguments?[TM1SubsetTools.DeletePublicParam] ?? string.Empty).Replace(UI.Strings.LiteralSpace, string.Empty).ToLowerInvariant();
			string side = ((string)call.Arguments?[sideParam] ?? string.Empty).Replace(UI.Strings.LiteralSpace, string.Empty).ToLowerInvariant();

			// For example, a public setting of "Yes" and a side setting of " True" give "yes", the
			// delimiter, then "true".
			return all + TermsShared.Delimiter + side;
		}

		/// <summary>True when the call asks to stop threads, given as a JSON boolean.</summary>
		private static bool StopsThreads(Tools.ToolCall call)
		{
			JToken stop = call.Arguments?[TM1UnitRefreshTools.StopThreadsParam];

			return stop != null && stop.Type == JTokenType.Boolean && (bool)stop;
		}

		private static string Mode(Tools.ToolCall call)
		{
			string mode = ((string)call.Arguments?[TM1ScriptTools.ModeParam] ?? string.Empty).Trim().ToLowerInvariant();

			// Blank or missing modes become the default mode, so an omitted mode is judged as if
			// the default had been given.
			return mode.Length == 0 ? TM1ScriptTools.DefaultMode : mode;
		}

		/// <summary>The approval UI's dedup key.</summary>
		public static string Key(Tools.ToolCall call)
		{
			if (call == null)
			{
				return string.Empty;
			}

			if (call.Name == TM1WriteTools.Name)
			{
				// The operation is upper-cased but the target is kept as given, so "replace" and
				// "REPLACE" on one target share a key, while targets differing only in case do
				// not.
				string operation = ((string)call.Arguments?[AiTools.OperationParam] ?? TM1WriteTools.OperationCheck).ToUpperInvariant();
				string target = (string)call.Arguments?[AiTools.TargetParam] ?? string.Empty;

				return TM1WriteTools.KeyPrefix + operation + TermsShared.Delimiter + target;
			}

			if (call.Name == TM1ScriptTools.Name)
			{
				return TM1ScriptTools.KeyPrefix + Mode(call);
			}

			if (call.Name == TM1SubsetTools.Name)
			{
				return TM1SubsetTools.KeyPrefix + Selection(call, TM1SubsetTools.DeleteHiddenParam);
			}

			if (call.Name == TM1ViewTools.Name)
			{
				return TM1ViewTools.KeyPrefix + Selection(call, TM1ViewTools.ResetDefaultsParam);
			}

			// Any other tool keys on its name alone, so all of its calls share one key.
			return call.Name;
		}
	}
}
