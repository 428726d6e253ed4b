using SytaFen.Core.Localization;
using Xunit;

// Tests here switch the shared UI language; run the assembly's tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SytaFen.Core.Tests
{
    public sealed class UiTextTests
    {
        [Fact]
        public void FormatCommandTitleFollowsSelectedLanguage()
        {
            var previous = UiText.Language;
            // Language is shared static state. Restoring it in finally keeps a failed assert from
            // leaking the language into other tests.
            try
            {
                UiText.Language = SytaFenLanguage.English;
                Assert.Equal("Format SQL", UiText.Get("Menu.Format"));
                UiText.Language = SytaFenLanguage.Turkish;
                Assert.Equal("SQL'i Biçimlendir", UiText.Get("Menu.Format"));
            }
            finally
            {
                UiText.Language = previous;
            }
        }
    }
}
