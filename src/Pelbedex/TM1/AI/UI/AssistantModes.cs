/*
 * The user roles and automation modes that the chat pane's pills cycle through. An automation
 * mode is named after the permission mode it sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pelbedex.TM1.AI.Chat;

namespace Pelbedex.TM1.AI.UI
{
    public static class AssistantModes
    {
        public class Mode
        {
            public string Key { get; set; }
            public string Label { get; set; }
            public string Icon { get; set; }
            public string Next { get; set; }
        }

        public const string DefaultPermissionMode = Prefs.ModeAsk;

        public const string DefaultUserMode = "user";

        public const string DefaultAutomationMode = Prefs.ModeAsk;

        public static readonly List<Mode> UserRoles = new List<Mode>
        {
            new Mode { Key = DefaultUserMode, Label = DefaultUserMode, Icon = "", Next = DefaultUserMode },
        };

        public static readonly List<Mode> AutomationModes = new List<Mode>
        {
            new Mode { Key = Prefs.ModeAsk, Label = Prefs.ModeAsk, Icon = "", Next = Prefs.ModeAcceptEdits },
            new Mode { Key = Prefs.ModeAcceptEdits, Label = Prefs.ModeAcceptEdits, Icon = "", Next = Prefs.ModeAsk },
        };

        public static Mode Lookup(IEnumerable<Mode> modes, string key)
        {
            return modes.FirstOrDefault(m => string.Equals(m.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public static string PermissionModeFor(string automationMode)
        {
            return Lookup(AutomationModes, automationMode)?.Key ?? DefaultPermissionMode;
        }
    }
}
