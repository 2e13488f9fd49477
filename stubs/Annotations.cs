// A stand-in of the EM2S platform: marker attributes and the localizable string of display names.
using System.Globalization;

namespace FendaVia.Em2s.Annotations;

/// <summary>
/// Marks a setting that is kept with the execution state.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ExecutionPersistableAttribute : Attribute
{
}

/// <summary>
/// Marks an entity reference that has to be set.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class EntityReferenceRequiredAttribute : Attribute
{
}

/// <summary>
/// A text that is looked up, or formatted, when it is shown.
/// </summary>
public sealed class LocalizableString
{
    private readonly Func<string> text;

    private LocalizableString(Func<string> text)
    {
        this.text = text;
    }

    public static LocalizableString Empty { get; } = FromString(string.Empty);

    public static LocalizableString FromString(string value) => new LocalizableString(() => value);

    public static LocalizableString FromResource(Func<string> resource) => new LocalizableString(resource);

    public static LocalizableString FromFormat(CultureInfo culture, LocalizableString format, params object[] args) =>
        new LocalizableString(() => string.Format(culture, format.ToString(), args));

    public static LocalizableString FromFormat(CultureInfo culture, string format, params object[] args) => FromFormat(culture, FromString(format), args);

    public override string ToString() => text();
}
