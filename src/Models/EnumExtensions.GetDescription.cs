/*
 * Looks up the DescriptionAttribute text on an enum member, falling back to the member's ToString
 * text.
 */
using System.ComponentModel;

namespace LantaRa.Models;

public static partial class EnumExtensions
{
    public static string GetDescription(this Enum value)
    {
        var field = value.GetType().GetField(value.ToString());
        // There is no field for a value that matches no named member, such as an out-of-range
        // number, so its ToString text is returned.
        if (field == null) return value.ToString();

        var attributes = (DescriptionAttribute[])field.GetCustomAttributes(typeof(DescriptionAttribute), false);
        return attributes.Length > 0 ? attributes[0].Description : value.ToString();
    }
}
