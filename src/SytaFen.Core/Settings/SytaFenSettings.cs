/*
 * Holds validated completion and application preferences, and converts them to and from runtime
 * CompletionOptions and a versioned persisted payload. The constructor rejects out-of-range
 * numbers and undefined enum values, so no invalid instance exists. FromPayload accepts versions 1
 * to 4 and fills settings that older versions lacked. ToPayload always writes the current version.
 */
using System;
using System.Runtime.Serialization;

using SytaFen.Core.Completion;
using SytaFen.Core.Localization;
using SytaFen.Core.Procedures;

namespace SytaFen.Core.Settings
{
    /// <summary>Immutable user-configurable SytaFen preferences.</summary>
    public sealed class SytaFenSettings
    {
        /// <summary>Current persisted settings schema version.</summary>
        public const int CurrentVersion = 4;

        /// <summary>Default settings used when local state is absent or unreadable.</summary>
        public static readonly SytaFenSettings Default = new SytaFenSettings(2, (int)CompletionOptions.DefaultTriggerDelay.TotalMilliseconds, KeywordCaseStyle.Uppercase, true, ProcedureParameterMode.All, enableSmartJoin: true, enableSmartTemplates: true, completionMatching: CompletionMatchingMode.Smart, automaticallySaveOpenSqlTabs: true, language: SytaFenLanguage.English);

        /// <summary>Creates validated preferences.</summary>
        public SytaFenSettings(
            int minimumPrefixLength,
            int triggerDelayMilliseconds,
            KeywordCaseStyle keywordCaseStyle,
            bool commitOnEnter,
            ProcedureParameterMode procedureParameterMode,
            bool enableSmartJoin = true,
            bool enableSmartTemplates = true,
            CompletionMatchingMode completionMatching = CompletionMatchingMode.Smart,
            bool automaticallySaveOpenSqlTabs = true,
            SytaFenLanguage language = SytaFenLanguage.English)
        {
            // Validation runs before any assignment, and Language is checked separately below.
            Validate(minimumPrefixLength, triggerDelayMilliseconds, keywordCaseStyle, procedureParameterMode, completionMatching);
            MinimumPrefixLength = minimumPrefixLength;
            TriggerDelayMilliseconds = triggerDelayMilliseconds;
            KeywordCaseStyle = keywordCaseStyle;
            CommitOnEnter = commitOnEnter;
            ProcedureParameterMode = procedureParameterMode;
            EnableSmartJoin = enableSmartJoin;
            EnableSmartTemplates = enableSmartTemplates;
            CompletionMatching = completionMatching;
            AutomaticallySaveOpenSqlTabs = automaticallySaveOpenSqlTabs;
            // An int cast to the enum, for example from a payload, is rejected unless it names a
            // defined member.
            if (!Enum.IsDefined(typeof(SytaFenLanguage), language)) throw new ArgumentOutOfRangeException(nameof(language));
            Language = language;
        }

        /// <summary>Minimum prefix required before automatic suggestions appear.</summary>
        public int MinimumPrefixLength { get; }

        /// <summary>Quiet period before automatic suggestions open.</summary>
        public int TriggerDelayMilliseconds { get; }

        /// <summary>Keyword capitalization policy.</summary>
        public KeywordCaseStyle KeywordCaseStyle { get; }

        /// <summary>Whether Enter may insert the selected item during active completion.</summary>
        public bool CommitOnEnter { get; }

        /// <summary>Procedure parameter-name policy applied after successful procedure completion.</summary>
        public ProcedureParameterMode ProcedureParameterMode { get; }

        /// <summary>Whether schema-aware JOIN suggestions and ON conjunctions are available.</summary>
        public bool EnableSmartJoin { get; }

        /// <summary>Whether JOIN, CASE, and supported function guided templates are available.</summary>
        public bool EnableSmartTemplates { get; }

        /// <summary>Typed completion matching policy.</summary>
        public CompletionMatchingMode CompletionMatching { get; }

        /// <summary>
        /// This flag and Language have no counterpart in CompletionOptions; they travel only
        /// through the constructor and the payload.
        /// </summary>
        public bool AutomaticallySaveOpenSqlTabs { get; }
        public SytaFenLanguage Language { get; }

        /// <summary>Converts persisted preferences back into runtime completion options.</summary>
        public CompletionOptions ToCompletionOptions()
        {
            // Only the completion fields are passed on, so the tab-saving flag and Language are
            // not carried into the options.
            return CompletionOptions.FromPersistedValues(MinimumPrefixLength, TriggerDelayMilliseconds, KeywordCaseStyle, CommitOnEnter, ProcedureParameterMode, EnableSmartJoin, EnableSmartTemplates, CompletionMatching);
        }

        /// <summary>Creates settings from runtime completion preferences.</summary>
        public static SytaFenSettings FromCompletionOptions(CompletionOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            // The checked cast throws OverflowException above int.MaxValue milliseconds, and the
            // fraction is truncated, so 250.7 ms becomes 250. Tab saving is forced to true and
            // Language takes its default.
            return new SytaFenSettings(options.MinimumPrefixLength, checked((int)options.TriggerDelay.TotalMilliseconds), options.KeywordCaseStyle, options.CommitOnEnter, options.ProcedureParameterMode, options.EnableSmartJoin, options.EnableSmartTemplates, options.CompletionMatching, true);
        }

        /// <summary>
        /// A null payload or an unknown version throws SerializationException. Undefined enum
        /// numbers then fail in the constructor with ArgumentOutOfRangeException.
        /// </summary>
        internal static SytaFenSettings FromPayload(SettingsPayload payload)
        {
            // Version 1 payloads enable smart JOIN and guided templates, versions 1-2 use the legacy
            // matching mode, and versions 1-3 enable automatic tab saving.
            if (payload == null || (payload.Version != 1 && payload.Version != 2 && payload.Version != 3 && payload.Version != 4)) throw new SerializationException("The SytaFen settings payload version is not supported.");
            // As an example, a version 3 payload with automaticallySaveOpenSqlTabs false still
            // loads as true, because Version < 4, while a version 4 payload with false stays
            // false. A version 2 payload with enableSmartJoin false keeps false, since only
            // version 1 forces it on.
            return new SytaFenSettings(payload.MinimumPrefixLength, payload.TriggerDelayMilliseconds, (KeywordCaseStyle)payload.KeywordCaseStyle, payload.CommitOnEnter, (ProcedureParameterMode)payload.ProcedureParameterMode, payload.Version == 1 || payload.EnableSmartJoin, payload.Version == 1 || payload.EnableSmartTemplates, payload.Version < 3 ? CompletionMatchingMode.PrefixOnly : (CompletionMatchingMode)payload.CompletionMatching, payload.Version < 4 || payload.AutomaticallySaveOpenSqlTabs, (SytaFenLanguage)payload.Language);
        }

        /// <summary>
        /// Enums are written as their int values under CurrentVersion, so a saved payload is always
        /// read back through the version 4 path.
        /// </summary>
        internal SettingsPayload ToPayload() { return new SettingsPayload { Version = CurrentVersion, MinimumPrefixLength = MinimumPrefixLength, TriggerDelayMilliseconds = TriggerDelayMilliseconds, KeywordCaseStyle = (int)KeywordCaseStyle, CommitOnEnter = CommitOnEnter, ProcedureParameterMode = (int)ProcedureParameterMode, EnableSmartJoin = EnableSmartJoin, EnableSmartTemplates = EnableSmartTemplates, CompletionMatching = (int)CompletionMatching, AutomaticallySaveOpenSqlTabs = AutomaticallySaveOpenSqlTabs, Language = (int)Language }; }

        private static void Validate(int minimumPrefixLength, int triggerDelayMilliseconds, KeywordCaseStyle keywordCaseStyle, ProcedureParameterMode procedureParameterMode, CompletionMatchingMode completionMatching)
        {
            // The accepted range is 1 to 3 inclusive, so 0 or 4 throws.
            if (minimumPrefixLength < 1 || minimumPrefixLength > 3) throw new ArgumentOutOfRangeException(nameof(minimumPrefixLength));
            // Zero is allowed, and no upper bound is enforced.
            if (triggerDelayMilliseconds < 0) throw new ArgumentOutOfRangeException(nameof(triggerDelayMilliseconds));
            if (!Enum.IsDefined(typeof(KeywordCaseStyle), keywordCaseStyle)) throw new ArgumentOutOfRangeException(nameof(keywordCaseStyle));
            if (!Enum.IsDefined(typeof(ProcedureParameterMode), procedureParameterMode)) throw new ArgumentOutOfRangeException(nameof(procedureParameterMode));
            if (!Enum.IsDefined(typeof(CompletionMatchingMode), completionMatching)) throw new ArgumentOutOfRangeException(nameof(completionMatching));
        }
    }
}
