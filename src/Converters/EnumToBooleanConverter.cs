/*
 * Converts between an enum value and a checked state, using the binding parameter as the member
 * name to compare with or to produce.
 */
using System.Globalization;
using System.Windows.Data;

namespace LantaRa.Converters;

public class EnumToBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is null || parameter is null) return false;
        // The comparison ignores case, so a parameter "hours1" matches the value Hours1.
        return value.ToString()?.Equals(parameter.ToString(), StringComparison.OrdinalIgnoreCase) ?? false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool isChecked && isChecked && parameter is not null)
        {
            // Enum.Parse here is case-sensitive and throws for a parameter that names no member of
            // targetType.
            return Enum.Parse(targetType, parameter.ToString()!);
        }
        // An unchecked state returns DoNothing, so the source keeps its value.
        return System.Windows.Data.Binding.DoNothing;
    }
}
