namespace SytaFen.SsmsExtension.Localization;

using System.ComponentModel;
using SytaFen.Core.Localization;

/// <summary>
/// Resolves attribute text each time it is read rather than at type-load, so a mid-session
/// language switch re-labels the dialog and reopening it without restarting shows the new text.
/// </summary>
internal sealed class LocalizedDisplayNameAttribute : DisplayNameAttribute
{
    private readonly string key;

    public LocalizedDisplayNameAttribute(string key)
    {
        this.key = key;
    }

    /// <summary>
    /// Read on every access, so the current UI language applies.
    /// </summary>
    public override string DisplayName => UiText.Get(key);
}

/// <summary>
/// Its description text is looked up on every read, in the same way as the display name above.
/// </summary>
internal sealed class LocalizedDescriptionAttribute : DescriptionAttribute
{
    private readonly string key;

    public LocalizedDescriptionAttribute(string key)
    {
        this.key = key;
    }

    public override string Description => UiText.Get(key);
}

internal sealed class LocalizedCategoryAttribute : CategoryAttribute
{
    /// <summary>
    /// The key is stored as the base value, so the base GetLocalizedString receives the key to look
    /// up.
    /// </summary>
    public LocalizedCategoryAttribute(string key) : base(key)
    {
        // Kept separately so LocalizedSettingsProvider can resolve the key directly, bypassing the
        // base class's cached category string.
        ResourceKey = key;
    }

    internal string ResourceKey { get; }

    protected override string GetLocalizedString(string? value) => UiText.Get(value!);
}
