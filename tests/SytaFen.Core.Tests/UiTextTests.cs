using SytaFen.Core.Localization;
using Xunit;

namespace SytaFen.Core.Tests
{
    public sealed class UiTextTests
    {
        [Fact]
        public void FormatCommandTitleFollowsSelectedLanguage()
        {
            var previous = UiText.Language;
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
