namespace SytaFen.Core.Localization
{
    /// <summary>
    /// The numeric values are explicit, so reordering members does not change them.
    /// </summary>
    public enum SytaFenLanguage
    {
        English = 0,
        Turkish = 1
    }
}
