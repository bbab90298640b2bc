using System.Globalization;
using Avalonia.Data.Converters;

namespace VallaDor.Desktop.Gui.Converters;

/// <summary>True when the bound string equals the converter parameter (ordinal).</summary>
public sealed class StringEqualsConverter : IValueConverter
{
    public static readonly StringEqualsConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string s && parameter is string p && string.Equals(s, p, StringComparison.Ordinal);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// values[0] is an item's key, values[1] a collection of keys: true when the collection holds the
/// key. Unresolved inputs give false.
/// </summary>
public sealed class ContainsConverter : IMultiValueConverter
{
    public static readonly ContainsConverter Instance = new();

    internal static bool? Contains(IList<object?> values) =>
        values.Count >= 2 && values[0] is string key && values[1] is IEnumerable<string> keys ? keys.Contains(key) : null;

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        Contains(values) == true;
}

/// <summary>The opposite of <see cref="ContainsConverter"/>; unresolved inputs still give false.</summary>
public sealed class NotContainsConverter : IMultiValueConverter
{
    public static readonly NotContainsConverter Instance = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        ContainsConverter.Contains(values) == false;
}
