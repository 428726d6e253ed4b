/*
 * Tests cover the settings plumbing. SytaFenSettingsApplicator forwards completion options to a
 * sink and writes the UI language and tab auto-save into the static UiText and
 * SessionRecoveryOptionsStore. The completion-store sink refuses a target other than SytaFenLocal,
 * and SettingChoiceConverter reads option values written in either language. A final check
 * compares menu keys and package command ids against the command table file. Because these tests
 * change process-wide static state, the assembly-level attribute turns off parallel runs, and the
 * first test puts the previous values back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using SytaFen.Core.Completion;
using SytaFen.Core.Localization;
using SytaFen.Core.Procedures;
using SytaFen.Core.Settings;
using SytaFen.SsmsExtension.Localization;
using SytaFen.SsmsExtension.SessionRecovery;
using SytaFen.SsmsExtension.Settings;
using Xunit;

// Tests here switch the shared UI language; run the assembly's tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SytaFen.SsmsExtension.Tests
{
    public sealed class OptionsJobTests
    {
        /// <summary>
        /// Records each Apply call with its target, in call order.
        /// </summary>
        private sealed class RecordingSink : ISettingsMutationSink
        {
            internal readonly List<(SettingsMutationTarget Target, CompletionOptions Options)> Applied = new();
            public void Apply(SettingsMutationTarget target, CompletionOptions options) => Applied.Add((target, options));
        }

        [Fact]
        public void SettingsFromOptionsPageReachCompletionRecoveryAndLanguage()
        {
            var settings = new SytaFenSettings(3, 150, KeywordCaseStyle.Lowercase, true, ProcedureParameterMode.All,
                enableSmartJoin: false, completionMatching: CompletionMatchingMode.PrefixOnly,
                automaticallySaveOpenSqlTabs: false, language: SytaFenLanguage.Turkish);
            var sink = new RecordingSink();
            var language = UiText.Language;
            var autoSave = SessionRecoveryOptionsStore.AutomaticallySaveOpenSqlTabs;
            SytaFenLanguage applied;
            bool appliedAutoSave;
            // The applied values are read inside try, and the original language and auto-save flag
            // are restored in finally, even if Apply throws. The assertions then run on the
            // captured values.
            try
            {
                new SytaFenSettingsApplicator(sink).Apply(settings);
                applied = UiText.Language;
                appliedAutoSave = SessionRecoveryOptionsStore.AutomaticallySaveOpenSqlTabs;
            }
            finally
            {
                UiText.Language = language;
                SessionRecoveryOptionsStore.Update(autoSave);
            }

            // Exactly one Apply call is expected, aimed at SytaFenLocal, with 150 passed through
            // as a 150 ms trigger delay.
            var (target, options) = Assert.Single(sink.Applied);
            Assert.Equal(SettingsMutationTarget.SytaFenLocal, target);
            Assert.Equal(3, options.MinimumPrefixLength);
            Assert.Equal(TimeSpan.FromMilliseconds(150), options.TriggerDelay);
            Assert.Equal(KeywordCaseStyle.Lowercase, options.KeywordCaseStyle);
            Assert.Equal(CompletionMatchingMode.PrefixOnly, options.CompletionMatching);
            Assert.False(options.EnableSmartJoin);
            Assert.True(options.EnableSmartTemplates);
            Assert.Equal(SytaFenLanguage.Turkish, applied);
            Assert.False(appliedAutoSave);
        }

        [Fact]
        public void StoreSinkRefusesHostOwnedTarget()
        {
            var before = CompletionOptionsStore.Current;
            Assert.Throws<InvalidOperationException>(() =>
                CompletionOptionsStoreSettingsSink.Instance.Apply((SettingsMutationTarget)1, new CompletionOptions(3)));
            // Current is the same instance as before the throw, so the refusal happens before
            // anything is written.
            Assert.Same(before, CompletionOptionsStore.Current);
        }

        /// <summary>
        /// Turkish and English display strings load to the same value. ConvertTo returns
        /// expected.ToString(), the enum or bool name, e.g. "Uppercase" or "False".
        /// </summary>
        [Theory]
        [InlineData(typeof(KeywordCaseStyle), "BÜYÜK HARF", KeywordCaseStyle.Uppercase)]
        [InlineData(typeof(KeywordCaseStyle), "lowercase", KeywordCaseStyle.Lowercase)]
        [InlineData(typeof(KeywordCaseStyle), "Preserve", KeywordCaseStyle.Preserve)]
        [InlineData(typeof(bool), "Hayır", false)]
        public void OptionValuesLoadFromEitherLanguage(Type type, string text, object expected)
        {
            Assert.Equal(expected, new SettingChoiceConverter(type).ConvertFrom(null, CultureInfo.InvariantCulture, text));
            Assert.Equal(expected.ToString(), new SettingChoiceConverter(type).ConvertTo(null, CultureInfo.InvariantCulture, expected, typeof(string)));
        }

        [Fact]
        public void EveryMenuTitleKeyExistsAndMenuIdsAreInCommandTable()
        {
            // Every localized menu title key must resolve to UI text.
            Assert.DoesNotContain(LocalizedMenus.Keys.Values, k => !UiText.Contains(k));

            var root = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(root.FullName, "src/SytaFen.SsmsExtension"))) root = root.Parent;
            var vsctIds = XDocument.Load(Path.Combine(root.FullName, "src/SytaFen.SsmsExtension/Resources/SytaFenPackage.vsct"))
                .Descendants().Where(e => e.Name.LocalName == "IDSymbol")
                .Select(e => Convert.ToInt32((string)e.Attribute("value"), 16));
            // Every non-public static int field on PackageIds counts as a command id.
            var commandIds = typeof(PackageIds).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(int)).Select(f => (int)f.GetValue(null));
            // Every menu id and every command id must appear among the command table's symbols,
            // and every command id must have a localized menu entry.
            Assert.Empty(LocalizedMenus.Keys.Keys.Concat(commandIds).Except(vsctIds));
            Assert.Empty(commandIds.Except(LocalizedMenus.Keys.Keys));
        }
    }
}
