namespace SytaFen.SsmsExtension.Localization;

using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using SytaFen.Core.Localization;

/// <summary>
/// Reports <see cref="LocalizedCategoryAttribute"/> at call time. <see cref="CategoryAttribute"/>
/// caches its localized string on first read, which pinned section headers to whichever language
/// was active at type-resolution; wrapping at <c>GetProperties</c> drops that cache for this path.
/// </summary>
internal sealed class LocalizedSettingsProvider : TypeDescriptionProvider
{
    internal LocalizedSettingsProvider(TypeDescriptionProvider parent) : base(parent)
    {
    }

    /// <summary>
    /// Every descriptor request is wrapped, so categories are always resolved through
    /// Property.Category.
    /// </summary>
    public override ICustomTypeDescriptor GetTypeDescriptor(Type? type, object? instance)
        => new Descriptor(base.GetTypeDescriptor(type, instance));

    private sealed class Descriptor : CustomTypeDescriptor
    {
        internal Descriptor(ICustomTypeDescriptor parent) : base(parent)
        {
        }

        public override PropertyDescriptorCollection GetProperties() => Wrap(base.GetProperties());

        public override PropertyDescriptorCollection GetProperties(Attribute?[]? attributes)
            => Wrap(base.GetProperties(attributes));

        /// <summary>
        /// A new collection of wrappers is built on every call; the wrapped descriptors are not
        /// modified.
        /// </summary>
        private static PropertyDescriptorCollection Wrap(PropertyDescriptorCollection properties)
            => new(
                properties.Cast<PropertyDescriptor>()
                    .Select(p => (PropertyDescriptor)new Property(p))
                    .ToArray());
    }

    private sealed class Property : PropertyDescriptor
    {
        private readonly PropertyDescriptor inner;

        /// <summary>
        /// base(inner) copies the inner descriptor's name and attributes, which Category reads
        /// below.
        /// </summary>
        internal Property(PropertyDescriptor inner) : base(inner)
        {
            this.inner = inner;
        }

        /// <summary>
        /// A LocalizedCategoryAttribute is resolved from its key at read time. Any other category
        /// comes from the inner descriptor unchanged.
        /// </summary>
        public override string Category =>
            inner.Attributes[typeof(LocalizedCategoryAttribute)] is LocalizedCategoryAttribute localized
                ? UiText.Get(localized.ResourceKey)
                : inner.Category;

        // Everything except the category is delegated to the wrapped descriptor.
        public override string DisplayName => inner.DisplayName;

        public override string Description => inner.Description;

        public override Type ComponentType => inner.ComponentType;

        public override Type PropertyType => inner.PropertyType;

        public override bool IsReadOnly => inner.IsReadOnly;

        public override bool CanResetValue(object component) => inner.CanResetValue(component);

        public override object? GetValue(object? component) => inner.GetValue(component);

        public override void ResetValue(object component) => inner.ResetValue(component);

        public override void SetValue(object? component, object? value) => inner.SetValue(component, value);

        public override bool ShouldSerializeValue(object component) => inner.ShouldSerializeValue(component);
    }
}

/// <summary>
/// Labels the two languages by their own names, independent of the active UI language.
/// </summary>
internal sealed class LanguageChoiceConverter : EnumConverter
{
    public LanguageChoiceConverter() : base(typeof(SytaFenLanguage))
    {
    }

    public override object? ConvertTo(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value, Type destinationType)
    {
        if (destinationType == typeof(string) && value is SytaFenLanguage choice)
        {
            // Any value other than Turkish is shown as "English".
            return choice == SytaFenLanguage.Turkish ? "Türkçe" : "English";
        }

        return base.ConvertTo(context, culture, value, destinationType);
    }

    public override object? ConvertFrom(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value)
    {
        // Only the Turkish label needs mapping; "English" and other text go through the enum's own
        // name parsing.
        return value is "Türkçe"
            ? SytaFenLanguage.Turkish
            : base.ConvertFrom(context, culture, value);
    }
}

/// <summary>
/// Lets the grid edit inline: the standard values (the enum's members, or true/false for a
/// boolean) are sourced here, shown as localized text, and still written back as the value.
/// Reads accept the invariant, English or Turkish text of any value, so an option file saved
/// under a different language still loads.
/// </summary>
internal sealed class SettingChoiceConverter : TypeConverter
{
    private readonly Type propertyType;

    public SettingChoiceConverter(Type propertyType)
    {
        this.propertyType = propertyType;
    }

    /// <summary>
    /// Exclusive standard values limit the grid to picking from this list.
    /// </summary>
    public override bool GetStandardValuesSupported(ITypeDescriptorContext? context) => true;

    public override bool GetStandardValuesExclusive(ITypeDescriptorContext? context) => true;

    public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext? context)
        => new(propertyType == typeof(bool) ? (ICollection)new object[] { true, false } : Enum.GetValues(propertyType));

    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
        => sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

    public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType)
        => destinationType == typeof(string) || base.CanConvertTo(context, destinationType);

    public override object? ConvertTo(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value, Type destinationType)
    {
        if (destinationType != typeof(string) || value is null)
        {
            return base.ConvertTo(context, culture, value, destinationType);
        }

        // Invariant text is the raw value, so persisted options stay language-neutral. Other
        // cultures look up "Value." plus the value, e.g. true → "Value.True".
        return Equals(culture, System.Globalization.CultureInfo.InvariantCulture)
            ? value.ToString()
            : UiText.Get("Value." + value);
    }

    public override object? ConvertFrom(ITypeDescriptorContext? context, System.Globalization.CultureInfo? culture, object? value)
    {
        if (value is string text)
        {
            // Every language is tried whatever the current UI language; the first standard value
            // with a matching text wins.
            foreach (var candidate in GetStandardValues(context))
            {
                if (text == candidate!.ToString()
                    || text == UiText.Get("Value." + candidate, SytaFenLanguage.English)
                    || text == UiText.Get("Value." + candidate, SytaFenLanguage.Turkish))
                {
                    return candidate;
                }
            }
        }

        // Unmatched text and non-string input fall to the base converter.
        return base.ConvertFrom(context, culture, value);
    }
}
