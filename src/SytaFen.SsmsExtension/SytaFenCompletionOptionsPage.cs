/*
 * Backs the SytaFen options page, a DialogPage whose public properties appear in a property grid
 * with localized categories, names and descriptions. Numeric setters clamp their input, so every
 * assignment, whether from the grid or from loaded settings, lands in range. On Apply, the page
 * turns its values into three groups. Completion-related values go as a SytaFenSettings object to
 * the settings applicator. Formatting values go as SqlFormatterOptions to the formatting store.
 * The navigation and tab-recovery switches go to their own stores. Then the grid's cached
 * descriptors are refreshed.
 */
using System;
using System.ComponentModel;
using SytaFen.Core.Alteration;
using SytaFen.Core.Completion;
using SytaFen.Core.Formatting;
using SytaFen.Core.Localization;
using SytaFen.Core.Procedures;
using SytaFen.Core.Settings;
using SytaFen.SsmsExtension.Formatting;
using SytaFen.SsmsExtension.Localization;
using SytaFen.SsmsExtension.Navigation;
using SytaFen.SsmsExtension.Settings;
using SytaFen.SsmsExtension.SessionRecovery;
using Microsoft.VisualStudio.Shell;

namespace SytaFen.SsmsExtension
{
    internal sealed class SytaFenCompletionOptionsPage : DialogPage
    {
        /// <summary>
        /// Runs once before the type is first used. It wraps the type's existing TypeDescriptor
        /// provider in LocalizedSettingsProvider, so property metadata for this page is requested
        /// through that wrapper.
        /// </summary>
        static SytaFenCompletionOptionsPage()
        {
            TypeDescriptor.AddProvider(
                new LocalizedSettingsProvider(TypeDescriptor.GetProvider(typeof(SytaFenCompletionOptionsPage))),
                typeof(SytaFenCompletionOptionsPage));
        }

        /// <summary>
        /// Language has no backing field or constructor default, so a new page starts at the enum's
        /// zero value.
        /// </summary>
        [LocalizedCategory("Settings.General")]
        [LocalizedDisplayName("Settings.Language")]
        [LocalizedDescription("Settings.LanguageHelp")]
        [TypeConverter(typeof(LanguageChoiceConverter))]
        public SytaFenLanguage Language { get; set; }
        /// <summary>
        /// Fields not set in the constructor start at their zero value: the keyword casing,
        /// procedure parameter mode, matching mode and the formatting layout and comma choices.
        /// </summary>
        private int minimumPrefixLength;
        private int triggerDelayMilliseconds;
        private KeywordCaseStyle keywordCaseStyle;
        private bool commitOnEnter;
        private ProcedureParameterMode procedureParameterMode;
        private SqlFormattingScope formattingScope;
        private SqlFormattingKeywordCasing formattingKeywordCasing;
        private int formattingIndentSize;
        private SqlFormattingListLayout formattingSelectItems;
        private SqlFormattingPredicateLayout formattingPredicateLayout;
        private SqlFormattingCommaStyle formattingCommaStyle;
        private bool enableCtrlClickObjectDefinition;
        private bool enableSmartJoin;
        private bool enableSmartTemplates;
        private CompletionMatchingMode completionMatching;
        private bool automaticallySaveOpenSqlTabs;

        /// <summary>
        /// Sets the defaults for a fresh page. Stored settings loaded later replace these values
        /// through the property setters.
        /// </summary>
        public SytaFenCompletionOptionsPage()
        {
            minimumPrefixLength = CompletionOptions.DefaultMinimumPrefixLength;
            // TotalMilliseconds is a double, and the cast drops any fractional millisecond, so a
            // default of 250.7 ms would become 250.
            triggerDelayMilliseconds = (int)CompletionOptions.DefaultTriggerDelay.TotalMilliseconds;
            commitOnEnter = true;
            formattingScope = SqlFormattingScope.Document;
            formattingIndentSize = 4;
            enableCtrlClickObjectDefinition = true;
            enableSmartJoin = true;
            enableSmartTemplates = true;
            automaticallySaveOpenSqlTabs = true;
        }

        [LocalizedCategory("Settings.General")]
        [LocalizedDisplayName("Settings.MinimumPrefix")]
        [LocalizedDescription("Settings.MinimumPrefixHelp")]
        public int MinimumPrefixLength
        {
            get { return minimumPrefixLength; }
            // Clamps to the range that CompletionOptions allows: values above the maximum drop to
            // it, and values below the minimum rise to it.
            set { minimumPrefixLength = Math.Max(CompletionOptions.MinimumAllowedPrefixLength, Math.Min(CompletionOptions.MaximumAllowedPrefixLength, value)); }
        }

        [LocalizedCategory("Settings.General")]
        [LocalizedDisplayName("Settings.Delay")]
        [LocalizedDescription("Settings.DelayHelp")]
        public int TriggerDelayMilliseconds
        {
            get { return triggerDelayMilliseconds; }
            // Only negative delays are corrected, becoming 0; there is no upper bound, so very
            // large values pass through unchanged.
            set { triggerDelayMilliseconds = Math.Max(0, value); }
        }

        [LocalizedCategory("Settings.General")]
        [LocalizedDisplayName("Settings.Casing")]
        [LocalizedDescription("Settings.CasingHelp")]
        [TypeConverter(typeof(SettingChoiceConverter))]
        public KeywordCaseStyle KeywordCaseStyle
        {
            get { return keywordCaseStyle; }
            set { keywordCaseStyle = value; }
        }

        [LocalizedCategory("Settings.General")]
        [LocalizedDisplayName("Settings.Enter")]
        [LocalizedDescription("Settings.EnterHelp")]
        [TypeConverter(typeof(SettingChoiceConverter))]
        public bool CommitOnEnter
        {
            get { return commitOnEnter; }
            set { commitOnEnter = value; }
        }

        [LocalizedCategory("Settings.Procedure")]
        [LocalizedDisplayName("Settings.Parameters")]
        [LocalizedDescription("Settings.ParametersHelp")]
        [TypeConverter(typeof(SettingChoiceConverter))]
        public ProcedureParameterMode ProcedureParameterMode
        {
            get { return procedureParameterMode; }
            set { procedureParameterMode = value; }
        }

        [LocalizedCategory("Settings.General")]
        [LocalizedDisplayName("Settings.SmartJoin")]
        [LocalizedDescription("Settings.SmartJoinHelp")]
        [TypeConverter(typeof(SettingChoiceConverter))]
        public bool EnableSmartJoin
        {
            get { return enableSmartJoin; }
            set { enableSmartJoin = value; }
        }

        [LocalizedCategory("Settings.General")]
        [LocalizedDisplayName("Settings.Templates")]
        [LocalizedDescription("Settings.TemplatesHelp")]
        [TypeConverter(typeof(SettingChoiceConverter))]
        public bool EnableSmartTemplates
        {
            get { return enableSmartTemplates; }
            set { enableSmartTemplates = value; }
        }

        [LocalizedCategory("Settings.General")]
        [LocalizedDisplayName("Settings.Matching")]
        [LocalizedDescription("Settings.MatchingHelp")]
        [TypeConverter(typeof(SettingChoiceConverter))]
        public CompletionMatchingMode CompletionMatching
        {
            get { return completionMatching; }
            set { completionMatching = value; }
        }

        [LocalizedCategory("Settings.Formatting")]
        [LocalizedDisplayName("Settings.Scope")]
        [LocalizedDescription("Settings.ScopeHelp")]
        [TypeConverter(typeof(SettingChoiceConverter))]
        public SqlFormattingScope FormattingScope
        {
            get { return formattingScope; }
            set { formattingScope = value; }
        }

        [LocalizedCategory("Settings.Formatting")]
        [LocalizedDisplayName("Settings.Casing")]
        [LocalizedDescription("Settings.FormatCasingHelp")]
        [TypeConverter(typeof(SettingChoiceConverter))]
        public SqlFormattingKeywordCasing FormattingKeywordCasing
        {
            get { return formattingKeywordCasing; }
            set { formattingKeywordCasing = value; }
        }

        [LocalizedCategory("Settings.Formatting")]
        [LocalizedDisplayName("Settings.Indent")]
        [LocalizedDescription("Settings.IndentHelp")]
        public int FormattingIndentSize
        {
            get { return formattingIndentSize; }
            // Keeps the indent between 2 and 8: 1 becomes 2, 12 becomes 8, and 4 stays 4.
            set { formattingIndentSize = Math.Max(2, Math.Min(8, value)); }
        }

        [LocalizedCategory("Settings.Formatting")]
        [LocalizedDisplayName("Settings.SelectItems")]
        [LocalizedDescription("Settings.SelectItemsHelp")]
        [TypeConverter(typeof(SettingChoiceConverter))]
        public SqlFormattingListLayout FormattingSelectItems
        {
            get { return formattingSelectItems; }
            set { formattingSelectItems = value; }
        }

        [LocalizedCategory("Settings.Formatting")]
        [LocalizedDisplayName("Settings.PredicateLayout")]
        [LocalizedDescription("Settings.PredicateHelp")]
        [TypeConverter(typeof(SettingChoiceConverter))]
        public SqlFormattingPredicateLayout FormattingPredicateLayout
        {
            get { return formattingPredicateLayout; }
            set { formattingPredicateLayout = value; }
        }

        [LocalizedCategory("Settings.Formatting")]
        [LocalizedDisplayName("Settings.Comma")]
        [LocalizedDescription("Settings.CommaHelp")]
        [TypeConverter(typeof(SettingChoiceConverter))]
        public SqlFormattingCommaStyle FormattingCommaStyle
        {
            get { return formattingCommaStyle; }
            set { formattingCommaStyle = value; }
        }

        /// <summary>
        /// Has no setter and is marked read-only, so the grid shows it for information only. Its
        /// text is looked up again on every read and follows the current UI text.
        /// </summary>
        [LocalizedCategory("Settings.Formatting")]
        [LocalizedDisplayName("Settings.Shortcut")]
        [LocalizedDescription("Settings.ShortcutHelp")]
        [ReadOnly(true)]
        public string FormatSqlShortcut => UiText.Get("Settings.ShortcutValue");

        [LocalizedCategory("Settings.Navigation")]
        [LocalizedDisplayName("Settings.CtrlClick")]
        [LocalizedDescription("Settings.CtrlClickHelp")]
        [TypeConverter(typeof(SettingChoiceConverter))]
        public bool EnableCtrlClickObjectDefinition
        {
            get { return enableCtrlClickObjectDefinition; }
            set { enableCtrlClickObjectDefinition = value; }
        }

        [LocalizedCategory("Settings.Recovery")]
        [LocalizedDisplayName("Settings.AutoSave")]
        [LocalizedDescription("Settings.AutoSaveHelp")]
        [TypeConverter(typeof(SettingChoiceConverter))]
        public bool AutomaticallySaveOpenSqlTabs
        {
            get { return automaticallySaveOpenSqlTabs; }
            set { automaticallySaveOpenSqlTabs = value; }
        }

        /// <summary>
        /// Builds completion options through CreateSettings, so they always match the values the
        /// applicator receives on Apply.
        /// </summary>
        internal CompletionOptions CreateSnapshot()
        {
            return CreateSettings().ToCompletionOptions();
        }

        /// <summary>
        /// Carries the completion, procedure, smart-feature, tab-recovery and language values. The
        /// formatting values and the Ctrl+click switch are not included; they travel through
        /// CreateFormattingOptions and the navigation store.
        /// </summary>
        internal SytaFenSettings CreateSettings()
        {
            return new SytaFenSettings(
                MinimumPrefixLength,
                TriggerDelayMilliseconds,
                KeywordCaseStyle,
                CommitOnEnter,
                ProcedureParameterMode,
                EnableSmartJoin,
                EnableSmartTemplates,
                CompletionMatching,
                AutomaticallySaveOpenSqlTabs,
                Language);
        }

        /// <summary>
        /// Gathers the six formatting properties in the order the SqlFormatterOptions constructor
        /// takes them. The indent is already clamped to between 2 and 8.
        /// </summary>
        internal SqlFormatterOptions CreateFormattingOptions()
        {
            return new SqlFormatterOptions(
                FormattingScope,
                FormattingKeywordCasing,
                FormattingIndentSize,
                FormattingSelectItems,
                FormattingPredicateLayout,
                FormattingCommaStyle);
        }

        /// <summary>
        /// Publishes the page's values to every consumer before the base class finishes the apply.
        /// AutomaticallySaveOpenSqlTabs reaches consumers twice: inside the settings and again
        /// through the session-recovery store.
        /// </summary>
        protected override void OnApply(PageApplyEventArgs e)
        {
            SytaFenSettingsApplicator.Default.Apply(CreateSettings());
            SqlFormattingOptionsStore.Update(CreateFormattingOptions());
            ObjectNavigationOptionsStore.Update(EnableCtrlClickObjectDefinition);
            SessionRecoveryOptionsStore.Update(AutomaticallySaveOpenSqlTabs);
            // Clears cached property descriptors for this page, so the grid rebuilds them through
            // the localized provider rather than reusing earlier text.
            TypeDescriptor.Refresh(this);
            base.OnApply(e);
        }
    }
}
