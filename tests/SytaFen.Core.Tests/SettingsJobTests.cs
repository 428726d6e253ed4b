using SytaFen.Core.Completion;
using SytaFen.Core.Localization;
using SytaFen.Core.Settings;
using Xunit;

namespace SytaFen.Core.Tests
{
    public sealed class SettingsJobTests
    {
        private sealed class TextStore : ILocalSettingsStore
        {
            internal string Value;
            public string Read() => Value;
            public void Write(string value) => Value = value;
        }

        [Theory]
        [InlineData(1, true, CompletionMatchingMode.PrefixOnly, true)]
        [InlineData(2, false, CompletionMatchingMode.PrefixOnly, true)]
        [InlineData(3, false, CompletionMatchingMode.Smart, true)]
        [InlineData(4, false, CompletionMatchingMode.Smart, false)]
        public void OlderPayloadsMigrateAndSavedSettingsRoundTrip(int version, bool smartJoin, CompletionMatchingMode matching, bool autoSave)
        {
            var store = new TextStore { Value = "{\"version\":" + version + ",\"minimumPrefixLength\":3,\"keywordCaseStyle\":1,\"language\":1}" };
            var repository = new SytaFenSettingsRepository(store);

            var loaded = repository.Load();

            Assert.Equal(3, loaded.MinimumPrefixLength);
            Assert.Equal(KeywordCaseStyle.Lowercase, loaded.KeywordCaseStyle);
            Assert.Equal(smartJoin, loaded.EnableSmartJoin);
            Assert.Equal(matching, loaded.CompletionMatching);
            Assert.Equal(autoSave, loaded.AutomaticallySaveOpenSqlTabs);
            Assert.True(repository.TrySave(loaded));
            var again = repository.Load();
            Assert.Equal((SytaFenLanguage.Turkish, matching, autoSave), (again.Language, again.CompletionMatching, again.AutomaticallySaveOpenSqlTabs));
        }

        [Theory]
        [InlineData("{\"version\":5,\"minimumPrefixLength\":2}")]
        [InlineData("{\"version\":4,\"minimumPrefixLength\":9}")]
        [InlineData("not json")]
        public void UnreadableSettingsFallBackToDefault(string text)
        {
            Assert.Same(SytaFenSettings.Default, new SytaFenSettingsRepository(new TextStore { Value = text }).Load());
        }
    }
}
